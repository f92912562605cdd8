/*
 * Persistence contract for tracks. Lookups by id or file path return a nullable Track, while
 * listing and filtered search return read-only lists. Add, update and delete complete without
 * returning a value.
 */
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;

namespace MusicManager.Application.Abstractions;

public interface ITrackRepository
{
    Task<Track?> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<Track?> GetByFilePathAsync(
        string filePath,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Track>> GetAllAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Track>> SearchAsync(
        TrackSearchFilter filter,
        CancellationToken cancellationToken = default);

    Task AddAsync(
        Track track,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        Track track,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The existence checks by id and by file path return only a bool, not the track.
    /// </summary>
    Task<bool> ExistsAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<bool> ExistsByFilePathAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
