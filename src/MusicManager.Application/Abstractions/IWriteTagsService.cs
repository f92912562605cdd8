/*
 * Contract that writes track metadata and artwork into the file at a path and returns a
 * WriteTagsResult.
 */
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

public interface IWriteTagsService
{
    Task<WriteTagsResult> WriteTagsAsync(
        string filePath,
        TrackMetadata metadata,
        ArtworkData artwork,
        CancellationToken cancellationToken = default);
}
