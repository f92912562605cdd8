/*
 * Contract that loads a track from a file path into a TrackLoadResult.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ILoadTrackService
{
    Task<TrackLoadResult> LoadTrackAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
