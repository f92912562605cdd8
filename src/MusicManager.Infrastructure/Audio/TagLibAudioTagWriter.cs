/*
 * Writes track metadata and artwork into an audio file through the injected safe-write strategy.
 * The strategy gets two callbacks that work on a temporary path: one changes the tags with TagLib
 * and saves them, and the other reopens the file and checks that it still has a positive duration.
 * The strategy's result is then mapped to an AudioTagWriteResult. Cancellation is rethrown
 * everywhere, and any other unexpected exception becomes an Unknown failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;
using TagLib;
using TagLib.Id3v2;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// TagLibSharp-basierte Implementierung des <see cref="IAudioTagWriter"/>-Contracts.
/// </summary>
public sealed class TagLibAudioTagWriter : IAudioTagWriter
{
    private readonly ISafeFileWriteStrategy _safeFileWriteStrategy;
    private readonly ILogger<TagLibAudioTagWriter> _logger;

    public TagLibAudioTagWriter(
        ISafeFileWriteStrategy safeFileWriteStrategy,
        ILogger<TagLibAudioTagWriter>? logger = null)
    {
        // The strategy is required because all writes go through it; a missing logger is replaced
        // by the no-op NullLogger.
        _safeFileWriteStrategy = safeFileWriteStrategy ?? throw new ArgumentNullException(nameof(safeFileWriteStrategy));
        _logger = logger ?? NullLogger<TagLibAudioTagWriter>.Instance;
    }

    /// <inheritdoc />
    public async Task<AudioTagWriteResult> WriteTagsAsync(
        string filePath,
        TrackMetadata metadata,
        ArtworkData? artwork,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null metadata object is a caller error and throws, while an empty path is reported as
        // an InvalidInput result.
        ArgumentNullException.ThrowIfNull(metadata);

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return AudioTagWriteResult.Failure(
                "Kein Dateipfad angegeben.",
                AudioTagWriteErrorKind.InvalidInput);
        }

        try
        {
            // The original file is never passed to TagLib here. Both callbacks get the strategy's
            // temporary path, and mutation is paired with validation before the result is known.
            var safeResult = await _safeFileWriteStrategy.ExecuteAsync(
                filePath,
                (tempPath, ct) => MutateTagsCoreAsync(tempPath, metadata, artwork, ct),
                (tempPath, ct) => ValidateTagsCoreAsync(tempPath, ct),
                cancellationToken).ConfigureAwait(false);

            return MapSafeResult(safeResult);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged so callers see it as an exception and not as a
            // failure result.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unerwarteter Fehler beim Schreiben der Tags für '{FilePath}'.", filePath);
            return AudioTagWriteResult.Failure(
                $"Unerwarteter Fehler beim Schreiben der Tags: {ex.Message}",
                AudioTagWriteErrorKind.Unknown);
        }
    }

    /// <summary>
    /// Overwrites every common field from metadata, so a null or empty value clears the field in
    /// the file. Corrupt and unsupported files are rethrown as InvalidOperationException with
    /// German messages that MapSafeResult can recognize.
    /// </summary>
    private static async Task MutateTagsCoreAsync(
        string tempPath,
        TrackMetadata metadata,
        ArtworkData? artwork,
        CancellationToken ct)
    {
        await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // Globale Standardeinstellungen für WMP-Kompatibilität (ID3v2.3.0)
                TagLib.Id3v2.Tag.DefaultVersion = 3;
                // These are static TagLib settings, so they apply to every ID3v2 tag saved in the
                // process afterwards, not just this file.
                TagLib.Id3v2.Tag.ForceDefaultVersion = true;

                using var file = TagLib.File.Create(tempPath);
                ct.ThrowIfCancellationRequested();

                // 1. Allgemeine Tags (TagLib verwaltet alle unterstützten Container-Typen dynamisch)
                file.Tag.Title = metadata.Title;
                // An empty array clears existing performers; otherwise the single artist string
                // replaces any earlier list.
                file.Tag.Performers = string.IsNullOrWhiteSpace(metadata.Artist) ? Array.Empty<string>() : new[] { metadata.Artist };
                file.Tag.AlbumArtists = string.IsNullOrWhiteSpace(metadata.AlbumArtist) ? Array.Empty<string>() : new[] { metadata.AlbumArtist };
                file.Tag.Album = metadata.Album;
                file.Tag.Composers = string.IsNullOrWhiteSpace(metadata.Composer) ? Array.Empty<string>() : new[] { metadata.Composer };
                file.Tag.Genres = string.IsNullOrWhiteSpace(metadata.Genre) ? Array.Empty<string>() : new[] { metadata.Genre };
                // A null number is written as 0, which TagLib treats as unset and the reader maps
                // back to null.
                file.Tag.Year = metadata.Year ?? 0;
                file.Tag.Track = metadata.TrackNumber ?? 0;
                file.Tag.TrackCount = metadata.TotalTracks ?? 0;
                file.Tag.Disc = metadata.DiscNumber ?? 0;
                file.Tag.DiscCount = metadata.TotalDiscs ?? 0;
                file.Tag.Comment = metadata.Comment;

                // With create set to true, an ID3v2 tag is added where the format supports one;
                // formats without ID3v2 return no tag, and this block is skipped.
                if (file.GetTag(TagLib.TagTypes.Id3v2, true) is TagLib.Id3v2.Tag id3v2Tag)
                {
                    // ISRC setzen
                    id3v2Tag.ISRC = metadata.Isrc;

                    // TCMP Frame setzen
                    var tcmpFrame = TagLib.Id3v2.TextInformationFrame.Get(id3v2Tag, "TCMP", true);
                    // The frame is always written, "1" or "0", matching the reader, which treats
                    // only "1" as a compilation.
                    tcmpFrame.Text = new[] { metadata.IsCompilation ? "1" : "0" };
                }

                // 3. Artwork setzen
                if (artwork != null && artwork.Data != null && artwork.Data.Length > 0)
                {
                    var picture = new Picture(new TagLib.ByteVector(artwork.Data))
                    {
                        Type = PictureType.FrontCover,
                        MimeType = string.IsNullOrWhiteSpace(artwork.MimeType) ? "image/jpeg" : artwork.MimeType,
                        Description = artwork.Description ?? "Front Cover"
                    };
                    file.Tag.Pictures = new[] { picture };
                }

                ct.ThrowIfCancellationRequested();
                // Saves only the temporary copy; replacing the original file is left to the
                // strategy.
                file.Save();
            }
            catch (CorruptFileException ex)
            {
                // The message contains "beschädigt", which MapSafeResult matches to report
                // ValidationFailed.
                throw new InvalidOperationException($"Die Audiodatei ist beschädigt: {ex.Message}", ex);
            }
            catch (UnsupportedFormatException ex)
            {
                throw new InvalidOperationException($"Das Format der Audiodatei wird nicht unterstützt: {ex.Message}", ex);
            }
        }, ct);
    }

    /// <summary>
    /// Returns false instead of throwing when the saved temp file can't be reopened, has no audio
    /// properties or reports a duration of zero or less; only cancellation is thrown.
    /// </summary>
    private async Task<bool> ValidateTagsCoreAsync(string tempPath, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                using var file = TagLib.File.Create(tempPath);
                ct.ThrowIfCancellationRequested();

                if (file.Properties == null)
                {
                    _logger.LogWarning("Validierung fehlgeschlagen: Datei '{TempPath}' enthält keine Audio-Properties.", tempPath);
                    return false;
                }

                // A duration of zero or less is treated as a sign that the audio stream is
                // damaged.
                if (file.Properties.Duration <= TimeSpan.Zero)
                {
                    _logger.LogWarning("Validierung fehlgeschlagen: Dauer der Datei '{TempPath}' ist unplausibel ({Duration}).", tempPath, file.Properties.Duration);
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Validierung für '{TempPath}' schlug mit einer Ausnahme fehl: {ErrorMessage}", tempPath, ex.Message);
                return false;
            }
        }, ct);
    }

    /// <summary>
    /// Maps the strategy's result to the writer's error kinds. Kinds with a direct counterpart map
    /// one to one. Any other kind becomes ValidationFailed when the message mentions corrupt or
    /// unsupported content, in German or English, and Unknown otherwise.
    /// </summary>
    private static AudioTagWriteResult MapSafeResult(SafeFileWriteResult safeResult)
    {
        if (safeResult.IsSuccess)
        {
            return AudioTagWriteResult.Success();
        }

        var kind = safeResult.ErrorKind switch
        {
            SafeFileWriteErrorKind.InvalidInput => AudioTagWriteErrorKind.InvalidInput,
            SafeFileWriteErrorKind.FileNotFound => AudioTagWriteErrorKind.FileNotFound,
            SafeFileWriteErrorKind.Cancelled => AudioTagWriteErrorKind.Cancelled,
            SafeFileWriteErrorKind.ValidationFailed => AudioTagWriteErrorKind.ValidationFailed,
            _ =>
                (safeResult.ErrorMessage != null
                 && (safeResult.ErrorMessage.Contains("beschädigt", StringComparison.OrdinalIgnoreCase)
                     || safeResult.ErrorMessage.Contains("corrupt", StringComparison.OrdinalIgnoreCase)
                     || safeResult.ErrorMessage.Contains("unterstützt", StringComparison.OrdinalIgnoreCase)
                     || safeResult.ErrorMessage.Contains("unsupported", StringComparison.OrdinalIgnoreCase)))
                    ? AudioTagWriteErrorKind.ValidationFailed
                    : AudioTagWriteErrorKind.Unknown
        };

        // A failure without a message still returns a non-null default text.
        return AudioTagWriteResult.Failure(safeResult.ErrorMessage ?? "Fehler beim Schreiben der Tags.", kind);
    }
}
