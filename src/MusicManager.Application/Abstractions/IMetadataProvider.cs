/*
 * Contract for a named metadata source that asynchronously returns candidates for a search
 * request.
 */
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

public interface IMetadataProvider
{
    string Name { get; }

    Task<IReadOnlyList<MetadataCandidate>> SearchAsync(
        MetadataSearchRequest request,
        CancellationToken cancellationToken = default);
}
