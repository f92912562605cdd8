using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

/// <summary>
/// Represents a service for reading metadata and embedded cover art tags from audio files.
/// </summary>
public interface IAudioTagReader
{
    /// <summary>
    /// Reads audio tags from a local audio file.
    /// </summary>
    /// <param name="filePath">The absolute path to the audio file.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>The audio tag reading result.</returns>
    Task<AudioTagReadResult> ReadTagsAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
