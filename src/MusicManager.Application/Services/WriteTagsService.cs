/*
 * Writes track metadata and artwork into an existing audio file through IAudioTagWriter and turns
 * the outcome into a WriteTagsResult. Invalid arguments throw, and cancellation is rethrown. A
 * missing file, a writer-reported failure or any other exception becomes a failed result, each
 * logged along the way.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MusicManager.Application.Abstractions;
using MusicManager.Domain.ValueObjects;
using MusicManager.Application.Models;

namespace MusicManager.Application.Services;

/// <summary>
/// Application-service für das Schreiben von Audio-Tags.
/// Validiert die Eingabe (Datei existiert), delegiert dann an <see cref="IAudioTagWriter"/>
/// und mappt die Technik-Antwort (<see cref="AudioTagWriteResult"/>) auf das
/// Anwendungs-Ergebnis (<see cref="WriteTagsResult"/>).
/// </summary>
public sealed class WriteTagsService : IWriteTagsService
{
    private readonly IAudioTagWriter _audioTagWriter;
    private readonly ILogger<WriteTagsService> _logger;

    /// <summary>
    /// The logger is optional; without one, NullLogger is used so the logging calls below never
    /// need a null check.
    /// </summary>
    public WriteTagsService(IAudioTagWriter audioTagWriter, ILogger<WriteTagsService>? logger = null)
    {
        _audioTagWriter = audioTagWriter ?? throw new ArgumentNullException(nameof(audioTagWriter));
        _logger = logger ?? NullLogger<WriteTagsService>.Instance;
    }

    public async Task<WriteTagsResult> WriteTagsAsync(
        string filePath,
        TrackMetadata metadata,
        ArtworkData artwork,
        CancellationToken cancellationToken = default)
    {
        // Bad arguments throw instead of producing a failed result, so programming errors are not
        // mixed with runtime failures.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(metadata);

        // A missing file is rejected before the writer is called. A file removed after this check
        // shows up through the writer's result or the catch below.
        if (!File.Exists(filePath))
        {
            _logger.LogWarning("Die Datei '{FilePath}' wurde nicht gefunden.", filePath);
            return WriteTagsResult.Failure($"Die Datei '{filePath}' wurde nicht gefunden.");
        }

        try
        {
            AudioTagWriteResult techResult = await _audioTagWriter.WriteTagsAsync(filePath, metadata, artwork, cancellationToken);

            if (!techResult.IsSuccess)
            {
                // An Unknown error kind is logged as an error; a classified kind is logged as a
                // warning and its kind is included in the log entry.
                if (techResult.ErrorKind == AudioTagWriteErrorKind.Unknown)
                {
                    _logger.LogError(
                        "Fehler beim Schreiben der Tags für '{FilePath}': {ErrorMessage}",
                        filePath,
                        techResult.ErrorMessage);
                }
                else
                {
                    _logger.LogWarning(
                        "Fehler beim Schreiben der Tags für '{FilePath}' ({ErrorKind}): {ErrorMessage}",
                        filePath,
                        techResult.ErrorKind,
                        techResult.ErrorMessage);
                }
                // Passes the writer's message through, or a generic text when the writer supplies
                // none.
                return WriteTagsResult.Failure(techResult.ErrorMessage ?? "Fehler beim Schreiben der Tags.");
            }

            _logger.LogInformation("Tags erfolgreich geschrieben für '{FilePath}'.", filePath);
            return WriteTagsResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Abbruch ist kein Fehler — propagieren, damit Aufrufer korrekt reagieren können.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including one thrown by the writer, is logged with its stack
            // trace and returned as a failure carrying the exception message, so it does not
            // propagate to the caller.
            _logger.LogError(ex, "Unerwarteter Fehler beim Schreiben der Tags für '{FilePath}'.", filePath);
            return WriteTagsResult.Failure($"Fehler beim Schreiben der Tags: {ex.Message}");
        }
    }
}
