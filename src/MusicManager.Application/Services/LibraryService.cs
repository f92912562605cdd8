/*
 * Application-layer service in front of a track repository. Read calls pass straight through,
 * while add/update, remove and rescan wrap the repository work in try/catch, log each outcome and
 * turn any failure into a LibraryOperationResult carrying the exception message. Cancellation is
 * never converted: OperationCanceledException is rethrown so callers still see it. Rescan reads
 * file tags through an optional tag reader, so a service built without one can still list, search,
 * add and remove tracks, but its rescans never succeed. The service holds no mutable state of its
 * own; all track state lives in the injected repository.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;
using MusicManager.Domain.Enums;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Services;

/// <summary>
/// Implements <see cref="ILibraryService"/> for managing the music track library.
/// </summary>
public sealed class LibraryService : ILibraryService
{
    /// <summary>
    /// Sole store of tracks; every read and write in this class goes through it.
    /// </summary>
    private readonly ITrackRepository _trackRepository;
    /// <summary>
    /// May be null. Only RescanTrackAsync uses it, and it checks for null after the track and file
    /// checks, so a missing track or file is reported ahead of a missing reader.
    /// </summary>
    private readonly IAudioTagReader? _audioTagReader;
    private readonly ILogger<LibraryService> _logger;

    /// <summary>
    /// Initializes a new instance of <see cref="LibraryService"/>.
    /// </summary>
    /// <param name="trackRepository">The repository used to persist and retrieve tracks.</param>
    /// <param name="audioTagReader">Optional tag reader used by rescan operations. When <see langword="null"/>,
    /// rescan requests will fail with a descriptive error.</param>
    /// <param name="logger">Optional logger for diagnostics.</param>
    public LibraryService(
        ITrackRepository trackRepository,
        IAudioTagReader? audioTagReader = null,
        ILogger<LibraryService>? logger = null)
    {
        _trackRepository = trackRepository ?? throw new ArgumentNullException(nameof(trackRepository));
        _audioTagReader = audioTagReader;
        // Falls back to a no-op logger so the log calls below never need a null check.
        _logger = logger ?? NullLogger<LibraryService>.Instance;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Track>> GetAllTracksAsync(CancellationToken cancellationToken = default)
    {
        return await _trackRepository.GetAllAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Track>> SearchTracksAsync(TrackSearchFilter filter, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        return await _trackRepository.SearchAsync(filter, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Track?> GetTrackByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _trackRepository.GetByIdAsync(id, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Track?> GetTrackByFilePathAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace paths return null without a repository call, so "  " behaves like an
        // unknown path.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        return await _trackRepository.GetByFilePathAsync(filePath, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<LibraryOperationResult> AddOrUpdateTrackAsync(Track track, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);

        try
        {
            // Looks up by Id first and falls back to file path. A track with a new Guid but an
            // already stored path, such as a re-imported file, is therefore treated as an update
            // of the stored entry rather than a second add.
            var existing = await _trackRepository.GetByIdAsync(track.Id, cancellationToken)
                           ?? await _trackRepository.GetByFilePathAsync(track.FilePath, cancellationToken);

            if (existing is not null)
            {
                // Preserve the original identifier when the existing track has a different one,
                // so persistence layers performing in-place updates do not silently fail.
                var trackToUpdate = existing.Id != track.Id
                    ? new Track(
                        existing.Id,
                        track.FilePath,
                        track.Metadata,
                        track.EmbeddedArtwork,
                        track.Duration,
                        track.Status,
                        existing.DateAdded,
                        DateTimeOffset.UtcNow,
                        track.ProviderIdentifiers)
                    : track;

                // For a rebuilt copy this overwrites the timestamp passed to the constructor. When
                // the ids match, the caller's object is updated as given, so its DateAdded is kept
                // as passed rather than taken from the stored track.
                trackToUpdate.DateModified = DateTimeOffset.UtcNow;

                await _trackRepository.UpdateAsync(trackToUpdate, cancellationToken);
                _logger.LogInformation(
                    "Track '{FilePath}' (Id: {TrackId}) updated in library.",
                    trackToUpdate.FilePath,
                    trackToUpdate.Id);
            }
            else
            {
                // New tracks are stored as given; no timestamps are set here, so DateAdded and
                // DateModified come from whoever built the Track.
                await _trackRepository.AddAsync(track, cancellationToken);
                _logger.LogInformation(
                    "Track '{FilePath}' (Id: {TrackId}) added to library.",
                    track.FilePath,
                    track.Id);
            }

            return LibraryOperationResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown ahead of the general catch; without this clause it would be
            // logged as an error and returned as an ordinary failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error while adding or updating track '{FilePath}' (Id: {TrackId}).",
                track.FilePath,
                track.Id);
            // Only the exception message reaches the caller; the exception itself goes only to the
            // log.
            return LibraryOperationResult.Failure(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<LibraryOperationResult> RemoveTrackAsync(Guid id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Existence is checked first so an unknown id yields a not-found failure and
            // DeleteAsync is called only for ids the repository reports.
            var exists = await _trackRepository.ExistsAsync(id, cancellationToken);

            if (!exists)
            {
                _logger.LogWarning("Track with ID '{TrackId}' not found for removal.", id);
                return LibraryOperationResult.Failure($"Track with ID '{id}' was not found.");
            }

            await _trackRepository.DeleteAsync(id, cancellationToken);
            _logger.LogInformation("Track with ID '{TrackId}' removed from library.", id);
            return LibraryOperationResult.Success();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while removing track with ID '{TrackId}'.", id);
            return LibraryOperationResult.Failure(ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<LibraryOperationResult> RescanTrackAsync(Guid id, CancellationToken cancellationToken = default)
    {
        try
        {
            var track = await _trackRepository.GetByIdAsync(id, cancellationToken);

            if (track is null)
            {
                _logger.LogWarning("Track with ID '{TrackId}' not found for rescan.", id);
                return LibraryOperationResult.Failure($"Track with ID '{id}' was not found.");
            }

            // File presence is checked on disk at rescan time. A track whose file has gone stays
            // in the library, and this call reports the missing file.
            if (!File.Exists(track.FilePath))
            {
                _logger.LogWarning("File '{FilePath}' for track '{TrackId}' does not exist.", track.FilePath, id);
                return LibraryOperationResult.Failure($"File '{track.FilePath}' does not exist.");
            }

            if (_audioTagReader is null)
            {
                _logger.LogWarning("No audio tag reader available to rescan track '{TrackId}'.", id);
                return LibraryOperationResult.Failure("No audio tag reader configured for rescanning.");
            }

            // Tags are read only after the track, file and reader checks all pass, so a failed
            // check leaves the stored track untouched.
            var readResult = await _audioTagReader.ReadTagsAsync(track.FilePath, cancellationToken);

            if (!readResult.IsSuccess)
            {
                _logger.LogWarning(
                    "Failed to read audio tags for '{FilePath}': {ErrorMessage}",
                    track.FilePath,
                    readResult.ErrorMessage);
                // Passes on the reader's own message when it has one, otherwise a generic text.
                return LibraryOperationResult.Failure(readResult.ErrorMessage ?? "Failed to read audio tags.");
            }

            // Missing metadata becomes an empty TrackMetadata rather than null, while artwork is
            // copied as is and may be null. FilePath, DateAdded and provider identifiers are not
            // touched by a rescan.
            track.Metadata = readResult.Metadata ?? new TrackMetadata();
            track.EmbeddedArtwork = readResult.EmbeddedArtwork;
            track.Duration = readResult.Duration;
            // Status becomes Processed only after a successful tag read.
            track.Status = ProcessingStatus.Processed;
            track.DateModified = DateTimeOffset.UtcNow;

            await _trackRepository.UpdateAsync(track, cancellationToken);
            _logger.LogInformation("Track '{FilePath}' (Id: {TrackId}) rescanned successfully.", track.FilePath, track.Id);
            return LibraryOperationResult.Success();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Exceptions from tag reading or saving end up here and are returned as a failure
            // carrying the message.
            _logger.LogError(ex, "Error while rescanning track with ID '{TrackId}'.", id);
            return LibraryOperationResult.Failure(ex.Message);
        }
    }
}
