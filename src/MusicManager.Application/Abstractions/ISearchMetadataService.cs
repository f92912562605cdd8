/*
 * Contract that searches metadata for a request and returns a MetadataSearchResult.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ISearchMetadataService
{
    Task<MetadataSearchResult> SearchAsync(
        MetadataSearchRequest request,
        CancellationToken cancellationToken = default);
}
