using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

/// <summary>
/// Defines the contract for embedded audio metadata and artwork writer.
/// </summary>
public interface IAudioTagWriter
{
    /// <summary>
    /// Writes metadata and album artwork tags to an MP3 audio file.
    /// </summary>
    /// <param name="filePath">The absolute path to the target MP3 file.</param>
    /// <param name="metadata">The track metadata to write.</param>
    /// <param name="artwork">The album artwork to write. Optional.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>The result of the tag writing operation.</returns>
    Task<AudioTagWriteResult> WriteTagsAsync(
        string filePath,
        TrackMetadata metadata,
        ArtworkData? artwork,
        CancellationToken cancellationToken = default);
}
