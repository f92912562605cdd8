/*
 * Contract for the track library: listing all tracks, filtered search, and lookups by id or file
 * path. Adding or updating, removing and rescanning take a track or id and return a
 * LibraryOperationResult rather than the track.
 */
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;

namespace MusicManager.Application.Abstractions;

public interface ILibraryService
{
    Task<IReadOnlyList<Track>> GetAllTracksAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Track>> SearchTracksAsync(
        TrackSearchFilter filter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable Track lets a lookup report that nothing matched; the file-path lookup works the
    /// same way.
    /// </summary>
    Task<Track?> GetTrackByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<Track?> GetTrackByFilePathAsync(
        string filePath,
        CancellationToken cancellationToken = default);

    Task<LibraryOperationResult> AddOrUpdateTrackAsync(
        Track track,
        CancellationToken cancellationToken = default);

    Task<LibraryOperationResult> RemoveTrackAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<LibraryOperationResult> RescanTrackAsync(
        Guid id,
        CancellationToken cancellationToken = default);
}
