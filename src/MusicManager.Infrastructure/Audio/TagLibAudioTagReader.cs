/*
 * Reads the tag fields, the preferred cover picture and the duration from an audio file into
 * application models. The public method checks the path first and then runs the blocking TagLib
 * work on a thread-pool thread. Empty strings and zero numbers are normalized to null. ISRC and
 * the compilation flag are read only from an ID3v2 tag. Library errors become Failure results,
 * while cancellation is thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;
using TagLib;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// Implementierung des IAudioTagReader-Contracts, die sich zum Lesen von Metadaten
/// auf die Open-Source-Bibliothek TagLibSharp stützt.
/// </summary>
public sealed class TagLibAudioTagReader : IAudioTagReader
{
    /// <inheritdoc />
    public Task<AudioTagReadResult> ReadTagsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any file access, so a cancelled token throws instead of
        // returning a Failure.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(AudioTagReadResult.Failure("Kein Dateipfad angegeben."));
        }

        if (!System.IO.File.Exists(filePath))
        {
            return Task.FromResult(AudioTagReadResult.Failure($"Die Datei '{filePath}' existiert nicht."));
        }

        // TagLib reads the file synchronously, so the work is moved to the thread pool to keep the
        // caller's thread free.
        return Task.Run(() => ReadTagsCore(filePath, cancellationToken), cancellationToken);
    }

    private static AudioTagReadResult ReadTagsCore(string filePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var file = TagLib.File.Create(filePath);
            cancellationToken.ThrowIfCancellationRequested();

            var tag = file.Tag;
            var properties = file.Properties;

            var title = string.IsNullOrWhiteSpace(tag.Title) ? null : tag.Title;
            // Uses the first performer; if that is null but the Performers array has entries, they
            // are joined with ", ". Whitespace-only results become null on the next line.
            var artist = tag.FirstPerformer ?? (tag.Performers != null && tag.Performers.Length > 0 ? string.Join(", ", tag.Performers) : null);
            if (string.IsNullOrWhiteSpace(artist)) artist = null;

            var albumArtist = tag.FirstAlbumArtist ?? (tag.AlbumArtists != null && tag.AlbumArtists.Length > 0 ? string.Join(", ", tag.AlbumArtists) : null);
            if (string.IsNullOrWhiteSpace(albumArtist)) albumArtist = null;

            var album = string.IsNullOrWhiteSpace(tag.Album) ? null : tag.Album;
            var composer = tag.FirstComposer ?? (tag.Composers != null && tag.Composers.Length > 0 ? string.Join(", ", tag.Composers) : null);
            if (string.IsNullOrWhiteSpace(composer)) composer = null;

            var genre = tag.FirstGenre ?? (tag.Genres != null && tag.Genres.Length > 0 ? string.Join(", ", tag.Genres) : null);
            if (string.IsNullOrWhiteSpace(genre)) genre = null;

            // TagLib uses 0 for an unset number, so 0 becomes null here and, for example, track 7
            // stays 7.
            uint? year = tag.Year > 0 ? tag.Year : null;
            uint? trackNumber = tag.Track > 0 ? tag.Track : null;
            uint? discNumber = tag.Disc > 0 ? tag.Disc : null;
            uint? totalTracks = tag.TrackCount > 0 ? tag.TrackCount : null;
            uint? totalDiscs = tag.DiscCount > 0 ? tag.DiscCount : null;
            var comment = string.IsNullOrWhiteSpace(tag.Comment) ? null : tag.Comment;

            string? explicitIsrc = null;
            bool explicitCompilation = false;

            // GetTag without create returns no ID3v2 tag for files that lack one, so those files
            // get a null ISRC and a false compilation flag.
            if (file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3v2)
            {
                explicitIsrc = id3v2.ISRC;

                var tcmpFrame = TagLib.Id3v2.TextInformationFrame.Get(id3v2, "TCMP", false);
                if (tcmpFrame != null && tcmpFrame.Text != null && tcmpFrame.Text.Length > 0)
                {
                    // Only the text "1" after trimming counts as a compilation; "0", "true" or an
                    // empty frame give false.
                    explicitCompilation = tcmpFrame.Text[0]?.Trim() == "1";
                }
            }

            if (string.IsNullOrWhiteSpace(explicitIsrc)) explicitIsrc = null;

            var trackMetadata = new TrackMetadata(
                title: title,
                artist: artist,
                albumArtist: albumArtist,
                album: album,
                composer: composer,
                genre: genre,
                year: year,
                trackNumber: trackNumber,
                discNumber: discNumber,
                isrc: explicitIsrc,
                isCompilation: explicitCompilation,
                totalTracks: totalTracks,
                totalDiscs: totalDiscs,
                comment: comment);

            cancellationToken.ThrowIfCancellationRequested();

            ArtworkData? artworkData = null;
            if (tag.Pictures != null && tag.Pictures.Length > 0)
            {
                // Prefers the front cover and otherwise takes the first picture. A picture with no
                // bytes leaves artworkData null.
                var picture = Array.Find(tag.Pictures, p => p.Type == PictureType.FrontCover) ?? tag.Pictures[0];
                if (picture.Data != null && picture.Data.Data != null && picture.Data.Data.Length > 0)
                {
                    artworkData = new ArtworkData(
                        data: picture.Data.Data,
                        mimeType: picture.MimeType,
                        description: picture.Description);
                }
            }

            // Properties may be null, for example when audio properties were not read, and then
            // the duration is null.
            TimeSpan? duration = properties?.Duration;

            return AudioTagReadResult.Success(trackMetadata, artworkData, duration);
        }
        catch (CorruptFileException ex)
        {
            return AudioTagReadResult.Failure($"Die Audiodatei ist beschädigt: {ex.Message}");
        }
        catch (UnsupportedFormatException ex)
        {
            return AudioTagReadResult.Failure($"Das Format der Audiodatei wird nicht unterstützt: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return AudioTagReadResult.Failure($"Fehler beim Lesen der Tags: {ex.Message}");
        }
    }
}
