using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;
using MusicManager.Domain.Enums;
using MusicManager.Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MusicManager.Application.Services;

/// <summary>
/// Standard-Implementierung des <see cref="ILoadTrackService"/>.
///
/// Orchestriert die Ladung von Tracks über den Anwendungs-Infrastructure-Vertrag <see cref="IAudioTagReader"/>
/// und konvertiert das Ergebnis in eine konforme <see cref="TrackLoadResult"/>.
/// </summary>
public sealed class LoadTrackService : ILoadTrackService
{
    private readonly IAudioTagReader _audioTagReader;
    private readonly ILogger<LoadTrackService> _logger;

    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="LoadTrackService"/>.
    /// </summary>
    /// <param name="audioTagReader">Der Leser für Audio-Metadaten und Coverbilder.</param>
    /// <param name="logger">Der Logger für strukturierte Protokollierung (optional).</param>
    /// <exception cref="ArgumentNullException">Wird ausgelöst, wenn <paramref name="audioTagReader"/> null ist.</exception>
    public LoadTrackService(
        IAudioTagReader audioTagReader,
        ILogger<LoadTrackService>? logger = null)
    {
        // A null reader is rejected here, so LoadTrackAsync never has to check it.
        _audioTagReader = audioTagReader ?? throw new ArgumentNullException(nameof(audioTagReader));
        // A missing logger is replaced by a no-op logger, so the log calls below need no null
        // checks.
        _logger = logger ?? NullLogger<LoadTrackService>.Instance;
    }

    /// <inheritdoc />
    public async Task<TrackLoadResult> LoadTrackAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only path returns a failure result instead of throwing.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            _logger.LogWarning("LoadTrackAsync wurde ohne Dateipfad aufgerufen.");
            return TrackLoadResult.Failure("Kein Dateipfad angegeben.");
        }

        // This check runs before the reader. The file can still vanish before the read, and the
        // general catch below then turns the reader's exception into a failure result.
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Die Datei '{FilePath}' wurde nicht gefunden.", filePath);
            return TrackLoadResult.Failure($"Die Datei '{filePath}' wurde nicht gefunden.");
        }

        try
        {
            var result = await _audioTagReader.ReadTagsAsync(filePath, cancellationToken);

            if (!result.IsSuccess)
            {
                _logger.LogWarning("Fehler beim Lesen der Metadaten für '{FilePath}': {ErrorMessage}", filePath, result.ErrorMessage);
                // A failed read with no message gets this generic text, so the result always has
                // an error message.
                return TrackLoadResult.Failure(result.ErrorMessage ?? "Fehler beim Lesen der Metadaten.");
            }

            // Erstelle neuen Track mit den gelesenen Metadaten
            var track = new Track(
                id: Guid.NewGuid(),
                filePath: filePath,
                metadata: result.Metadata ?? new TrackMetadata(),
                embeddedArtwork: result.EmbeddedArtwork,
                duration: result.Duration,
                status: ProcessingStatus.Processed);

            _logger.LogInformation("Track erfolgreich geladen: '{FilePath}' (Id: {TrackId}).", filePath, track.Id);
            return TrackLoadResult.Success(track);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller. Without this clause, the general catch below
            // would turn it into an ordinary failure result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failure result carrying its message and is never
            // thrown to the caller.
            _logger.LogError(ex, "Unerwarteter Fehler beim Laden der Audiodatei '{FilePath}'.", filePath);
            return TrackLoadResult.Failure($"Fehler beim Laden der Audiodatei: {ex.Message}");
        }
    }
}
