/*
 * Implements ITrackRepository over Entity Framework Core, turning domain tracks into TrackEntity
 * rows and back through TrackMapper. Each method creates its own context from the factory and
 * disposes it before returning, so calls share no change tracker and no loaded state. Reads use
 * AsNoTracking and map every row to a new domain Track. Full listings and searches share one sort
 * order: Artist, then Album, then TrackNumber, then Title. Writes map the whole domain track to a
 * fresh entity, and deletes run as one set-based statement.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;
using MusicManager.Infrastructure.Persistence.Entities;
using MusicManager.Infrastructure.Persistence.Mapping;

namespace MusicManager.Infrastructure.Persistence;

/// <summary>
/// Provides persistence services for managing <see cref="Track"/> entities in a SQLite database, including retrieval,
/// search, insertion, update, and deletion operations.
/// </summary>
/// <remarks>All operations on this repository are asynchronous and must be awaited to ensure proper execution.
/// The repository is designed for scenarios where track metadata needs to be stored, queried, or managed in a
/// lightweight embedded database. If a database context cannot be created, operations will fail with an exception.
/// Thread safety depends on the underlying database context factory; consult its documentation for concurrency
/// guarantees. Logging is performed for key actions to aid in troubleshooting and auditing.</remarks>
public sealed class SqliteTrackRepository : ITrackRepository
{
    /// <summary>
    /// Used to create a new, short-lived context for every call instead of holding one long-lived
    /// context.
    /// </summary>
    private readonly IDbContextFactory<MusicManagerDbContext> _contextFactory;
    private readonly ILogger<SqliteTrackRepository> _logger;

    public SqliteTrackRepository(
        IDbContextFactory<MusicManagerDbContext> contextFactory,
        ILogger<SqliteTrackRepository>? logger = null)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        // Falling back to the no-op logger lets the methods below log without checking for null.
        _logger = logger ?? NullLogger<SqliteTrackRepository>.Instance;
    }

    public async Task<Track?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The "await using" disposes the context, and its connection, when the method returns,
        // including when it throws.
        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // No tracking is needed because the entity is only mapped to a domain object and then
        // dropped.
        TrackEntity? entity = await dbContext.Tracks
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == id, cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : TrackMapper.ToDomain(entity);
    }

    public async Task<Track?> GetByFilePathAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A null or blank path returns null without opening a context.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        TrackEntity? entity = await dbContext.Tracks
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.FilePath == filePath, cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : TrackMapper.ToDomain(entity);
    }

    public async Task<IReadOnlyList<Track>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // The ordering runs in the database before rows are mapped, so the mapped list keeps this
        // order.
        List<TrackEntity> entities = await dbContext.Tracks
            .AsNoTracking()
            .OrderBy(t => t.Artist)
            .ThenBy(t => t.Album)
            .ThenBy(t => t.TrackNumber)
            .ThenBy(t => t.Title)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities.Select(TrackMapper.ToDomain).ToList();
    }

    public async Task<IReadOnlyList<Track>> SearchAsync(TrackSearchFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);

        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        IQueryable<TrackEntity> query = dbContext.Tracks.AsNoTracking();

        // Free text is matched as a substring of Title, Artist, Album or Genre. If the trimmed
        // text is a whole integer, it also matches Year exactly, so "1999" finds tracks from 1999
        // as well as titles containing "1999".
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            string searchText = filter.SearchText.Trim();
            string pattern = $"%{searchText}%";
            int? parsedYear = int.TryParse(searchText, out int year) ? year : null;

            query = query.Where(t =>
                (t.Title != null && EF.Functions.Like(t.Title, pattern)) ||
                (t.Artist != null && EF.Functions.Like(t.Artist, pattern)) ||
                (t.Album != null && EF.Functions.Like(t.Album, pattern)) ||
                (t.Genre != null && EF.Functions.Like(t.Genre, pattern)) ||
                (parsedYear.HasValue && t.Year == parsedYear.Value));
        }

        // Each filter that is present narrows the query with AND, so Artist "Bach" with Genre
        // "Baroque" needs both substrings to match.
        if (!string.IsNullOrWhiteSpace(filter.Artist))
        {
            string artistPattern = $"%{filter.Artist.Trim()}%";
            query = query.Where(t => t.Artist != null && EF.Functions.Like(t.Artist, artistPattern));
        }

        if (!string.IsNullOrWhiteSpace(filter.Album))
        {
            string albumPattern = $"%{filter.Album.Trim()}%";
            query = query.Where(t => t.Album != null && EF.Functions.Like(t.Album, albumPattern));
        }

        if (!string.IsNullOrWhiteSpace(filter.Genre))
        {
            string genrePattern = $"%{filter.Genre.Trim()}%";
            query = query.Where(t => t.Genre != null && EF.Functions.Like(t.Genre, genrePattern));
        }

        if (filter.Year.HasValue)
        {
            // The filter's year is cast to int so it can be compared with the nullable int Year
            // column.
            int year = (int)filter.Year.Value;
            query = query.Where(t => t.Year == year);
        }

        if (filter.Status.HasValue)
        {
            int status = (int)filter.Status.Value;
            query = query.Where(t => t.Status == status);
        }

        query = query
            .OrderBy(t => t.Artist)
            .ThenBy(t => t.Album)
            .ThenBy(t => t.TrackNumber)
            .ThenBy(t => t.Title);

        // The query runs in the database here; until this point it was only being composed.
        List<TrackEntity> entities = await query.ToListAsync(cancellationToken).ConfigureAwait(false);
        return entities.Select(TrackMapper.ToDomain).ToList();
    }

    public async Task AddAsync(Track track, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);

        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        TrackEntity entity = TrackMapper.ToEntity(track);
        await dbContext.Tracks.AddAsync(entity, cancellationToken).ConfigureAwait(false);
        // The insert is written by this save; it is not deferred to any later call.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogDebug("Added track {TrackId} with path '{FilePath}' to database.", track.Id, track.FilePath);
    }

    public async Task UpdateAsync(Track track, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);

        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        TrackEntity entity = TrackMapper.ToEntity(track);
        // Update attaches the fresh entity as modified, so every column is overwritten with the
        // mapped values, such as ProviderIdentifiersJson becoming null when the map is empty. If
        // no row has this Id, the save affects zero rows, which EF Core reports as a concurrency
        // exception.
        dbContext.Tracks.Update(entity);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogDebug("Updated track {TrackId} in database.", track.Id);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // ExecuteDeleteAsync sends one DELETE straight to the database without loading the row and
        // returns the number of rows removed; an unknown id removes nothing and does not throw.
        int deleted = await dbContext.Tracks
            .Where(t => t.Id == id)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        // The message is logged only when a row was actually removed.
        if (deleted > 0)
        {
            _logger.LogDebug("Deleted track {TrackId} from database.", id);
        }
    }

    public async Task<bool> ExistsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // AnyAsync asks only whether a match exists, so no row is loaded or mapped.
        return await dbContext.Tracks.AnyAsync(t => t.Id == id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ExistsByFilePathAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A null or blank path reports false without touching the database.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        await using MusicManagerDbContext dbContext = await _contextFactory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        return await dbContext.Tracks.AnyAsync(t => t.FilePath == filePath, cancellationToken).ConfigureAwait(false);
    }
}
