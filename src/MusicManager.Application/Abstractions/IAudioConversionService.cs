using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

/// <summary>
/// Represents the application service contract for audio conversion operations.
/// </summary>
public interface IAudioConversionService
{
    /// <summary>
    /// Converts a local audio file to another format based on the request.
    /// </summary>
    /// <param name="request">The conversion parameters.</param>
    /// <param name="progress">An optional progress reporter receiving encoding updates.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>The result of the conversion operation.</returns>
    Task<AudioConversionResult> ConvertToMp3Async(
        AudioConversionRequest request,
        IProgress<AudioConversionProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
