/*
 * Contract that searches artwork for an ArtworkSearchRequest and asynchronously returns an
 * ArtworkSearchResult.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ISearchArtworkService
{
    Task<ArtworkSearchResult> SearchAsync(
        ArtworkSearchRequest request,
        CancellationToken cancellationToken = default);
}
