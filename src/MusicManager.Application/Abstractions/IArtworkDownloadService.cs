using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

/// <summary>
/// Represents the high-level orchestration service for downloading and caching high-fidelity cover art.
/// </summary>
public interface IArtworkDownloadService
{
    /// <summary>
    /// Downloads, resizes, and converts album artwork from a remote URL.
    /// </summary>
    /// <param name="imageUrl">The public URL to query.</param>
    /// <param name="description">A localized description of the image.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>The compiled artwork data result.</returns>
    Task<ArtworkData> DownloadArtworkAsync(
        string imageUrl,
        string? description = null,
        CancellationToken cancellationToken = default);
}
