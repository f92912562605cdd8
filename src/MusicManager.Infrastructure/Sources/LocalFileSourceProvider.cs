/*
 * Turns a local audio file path into a resolved source with metadata, embedded artwork and
 * technical details read through TagLib. CanHandle filters candidates by URL scheme and file
 * extension. GetSourceInfoAsync validates the path and then parses the file on a thread-pool task.
 * ResolveAudioSourceAsync chains the two and turns any failure other than cancellation into a
 * failure result. The only shared state is the static, read-only extension set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using TagLib;
using TagLibFile = TagLib.File;

namespace MusicManager.Infrastructure.Sources;

/// <summary>
/// A concrete <see cref="ISourceProvider"/> implementation that resolves local audio files
/// on disk, extracting metadata, embedded cover artwork, and technical information
/// using the TagLibSharp library.
/// </summary>
public sealed class LocalFileSourceProvider : ISourceProvider
{
    /// <summary>
    /// File extensions supported by this provider. Matching is case-insensitive.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".m4a", ".ogg", ".aac", ".wma", ".opus", ".aiff", ".aif"
    };

    /// <inheritdoc />
    public string ProviderId => "LocalFile";

    /// <inheritdoc />
    public int Priority => 100;

    /// <inheritdoc />
    public bool CanHandle(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            source.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any exception thrown while parsing the path yields false, so CanHandle itself never
        // throws.
        try
        {
            string extension = Path.GetExtension(source);
            // Matching ignores case, so "Song.FLAC" gives ".FLAC" and is accepted, while "song"
            // gives an empty extension and is rejected.
            return !string.IsNullOrEmpty(extension) && SupportedExtensions.Contains(extension);
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public Task<SourceInfo> GetSourceInfoAsync(string source, CancellationToken cancellationToken = default)
    {
        // This method is not async, so these checks throw directly from the call, before any task
        // is returned.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("Source file path must not be null or empty.", nameof(source));
        }

        // A directory or an inaccessible path also fails this check and is reported as not found.
        if (!System.IO.File.Exists(source))
        {
            throw new FileNotFoundException($"Source file '{source}' was not found.", source);
        }

        // The token passed to Task.Run only stops the task from starting; once it is running, only
        // the explicit checks inside honour cancellation.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using TagLibFile file = TagLibFile.Create(source);
            // Checked again after the blocking parse, so a cancellation that arrives during
            // parsing still stops the extraction.
            cancellationToken.ThrowIfCancellationRequested();

            var tag = file.Tag;
            var properties = file.Properties;
            var fileInfo = new FileInfo(source);

            // Extract basic metadata with graceful fallbacks
            string? title = string.IsNullOrWhiteSpace(tag.Title) ? null : tag.Title;
            string? artist = tag.FirstPerformer
                ?? (tag.Performers is { Length: > 0 } performers ? string.Join(", ", performers) : null);
            
            // A whitespace-only performer, or a joined list that is only whitespace, is normalised
            // to null.
            if (string.IsNullOrWhiteSpace(artist))
            {
                artist = null;
            }

            // Extract embedded artwork
            byte[]? thumbnailBytes = null;
            string? mimeType = null;

            if (tag.Pictures is { Length: > 0 })
            {
                // Prioritize Front Cover picture, fallback to first available picture
                IPicture? picture = Array.Find(tag.Pictures, p => p.Type == PictureType.FrontCover) ?? tag.Pictures[0];
                // Artwork with empty data is ignored and leaves mimeType null, which triggers the
                // fallback below.
                if (picture.Data is not null && picture.Data.Data is not null && picture.Data.Data.Length > 0)
                {
                    thumbnailBytes = picture.Data.Data;
                    mimeType = picture.MimeType;
                }
            }

            // Fallback MimeType
            if (string.IsNullOrEmpty(mimeType))
            {
                // In this case the MIME type describes the audio file itself, not an image.
                mimeType = file.MimeType;
            }

            // Infer container format from file extension
            string containerFormat = Path.GetExtension(source).TrimStart('.').ToLowerInvariant();

            // Extract technical info
            AudioTechnicalInfo? technicalInfo = new AudioTechnicalInfo(
                Codec: properties?.Description,
                BitrateKbps: (properties?.AudioBitrate ?? 0) > 0 ? properties!.AudioBitrate : null,
                SampleRateHz: (properties?.AudioSampleRate ?? 0) > 0 ? properties!.AudioSampleRate : null,
                Channels: (properties?.AudioChannels ?? 0) > 0 ? properties!.AudioChannels : null,
                ContainerFormat: containerFormat,
                FileSizeBytes: fileInfo.Exists ? fileInfo.Length : null);

            // Build additional properties
            var additionalProps = new Dictionary<string, string>();
            // Keys are added only for values that are present, so consumers must expect any of
            // these entries to be missing.
            if (!string.IsNullOrWhiteSpace(tag.Album))
            {
                additionalProps["Album"] = tag.Album;
            }

            // A year or track of zero means the tag is unset, so it is omitted.
            if (tag.Year > 0)
            {
                additionalProps["Year"] = tag.Year.ToString();
            }

            if (!string.IsNullOrWhiteSpace(tag.FirstGenre))
            {
                additionalProps["Genre"] = tag.FirstGenre;
            }

            if (tag.Track > 0)
            {
                additionalProps["Track"] = tag.Track.ToString();
            }

            // Artwork is returned only as raw bytes, never as a URL.
            return new SourceInfo
            {
                SourceUri = source,
                SourceType = SourceType.LocalFile,
                Title = title,
                ArtistOrUploader = artist,
                Duration = properties?.Duration,
                ThumbnailUrl = null, // Local files don't have URLs
                EmbeddedThumbnailBytes = thumbnailBytes,
                MimeType = mimeType,
                TechnicalInfo = technicalInfo,
                AdditionalProperties = additionalProps
            };
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<SourceResolutionResult> ResolveAudioSourceAsync(
        string source,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An unsupported source yields a failure result instead of an exception.
        if (!CanHandle(source))
        {
            return SourceResolutionResult.Failure($"Local file provider cannot handle the source: '{source}'.");
        }

        try
        {
            // Progress is reported on a 0 to 100 scale, with no intermediate steps.
            progress?.Report(0.0);

            SourceInfo sourceInfo = await GetSourceInfoAsync(source, cancellationToken).ConfigureAwait(false);

            progress?.Report(100.0);

            var resolvedSource = new ResolvedAudioSource(
                localFilePath: source,
                sourceInfo: sourceInfo);

            return SourceResolutionResult.Success(resolvedSource);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including TaskCanceledException, is rethrown so that callers can tell
            // it apart from a resolution failure.
            throw;
        }
        catch (Exception ex)
        {
            // Errors such as a missing file or a format TagLib cannot parse become a failure
            // result that carries the exception message.
            return SourceResolutionResult.Failure($"Failed to resolve local audio file: {ex.Message}");
        }
    }
}
