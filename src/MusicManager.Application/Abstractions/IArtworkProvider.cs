using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

/// <summary>
/// Defines the contract for an asynchronous cover art metadata provider.
/// </summary>
public interface IArtworkProvider
{
    /// <summary>
    /// Gets the friendly, unique name identifying this artwork provider (e.g., "Cover Art Archive").
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Searches the provider's database for cover art matching the search request parameters.
    /// </summary>
    /// <param name="request">The structured artwork search parameters.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>A read-only list of lightweight artwork candidates.</returns>
    Task<IReadOnlyList<ArtworkCandidate>> SearchAsync(
        ArtworkSearchRequest request,
        CancellationToken cancellationToken = default);
}
