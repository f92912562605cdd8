/*
 * Takes a source string, downloads or locates its audio through a matching source provider, and
 * converts it to an MP3 named after the source's artist and title in a target folder. It then
 * reads the MP3's tags and optionally enriches them with a metadata search, artwork and a tag
 * write, before registering the track with the library service. Non-fatal problems in the
 * enrichment and registration steps become warnings on a successful result. Failures up to and
 * including conversion return a failure result instead. Cancellation is always rethrown, and it
 * removes the MP3 if one was already produced. Progress is reported as a single overall
 * percentage, with each stage mapped into its own band.
 */
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;
using MusicManager.Domain.Enums;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Services;

/// <summary>
/// Prepares a track based on user options.
/// Orchestrates the complete background workflow:
/// Source Resolution -> Codec Conversion (MP3) -> Tag Read -> MusicBrainz Search -> Cover Art Search -> Tag Write -> Library Registration.
/// </summary>
public sealed class TrackProcessingPipeline : ITrackProcessingPipeline
{
    private readonly ISourceProviderRegistry _sourceProviderRegistry;
    private readonly IAudioConversionService _audioConversionService;
    private readonly IAudioTagReader _tagReader;
    private readonly ISearchMetadataService _metadataService;
    private readonly ISearchArtworkService _artworkSearchService;
    private readonly IArtworkDownloadService _artworkDownloadService;
    private readonly IWriteTagsService _writeTagsService;
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Optional: every log call goes through `?.`, so a pipeline built without a logger runs the
    /// same but logs nothing.
    /// </summary>
    private readonly ILogger<TrackProcessingPipeline>? _logger;

    /// <summary>
    /// Every collaborator except the logger is required; passing null for any of them throws
    /// immediately rather than failing later inside ProcessTrackAsync.
    /// </summary>
    public TrackProcessingPipeline(
        ISourceProviderRegistry sourceProviderRegistry,
        IAudioConversionService audioConversionService,
        IAudioTagReader tagReader,
        ISearchMetadataService metadataService,
        ISearchArtworkService artworkSearchService,
        IArtworkDownloadService artworkDownloadService,
        IWriteTagsService writeTagsService,
        ILibraryService libraryService,
        ILogger<TrackProcessingPipeline>? logger = null)
    {
        _sourceProviderRegistry = sourceProviderRegistry ?? throw new ArgumentNullException(nameof(sourceProviderRegistry));
        _audioConversionService = audioConversionService ?? throw new ArgumentNullException(nameof(audioConversionService));
        _tagReader = tagReader ?? throw new ArgumentNullException(nameof(tagReader));
        _metadataService = metadataService ?? throw new ArgumentNullException(nameof(metadataService));
        _artworkSearchService = artworkSearchService ?? throw new ArgumentNullException(nameof(artworkSearchService));
        _artworkDownloadService = artworkDownloadService ?? throw new ArgumentNullException(nameof(artworkDownloadService));
        _writeTagsService = writeTagsService ?? throw new ArgumentNullException(nameof(writeTagsService));
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<TrackProcessingResult> ProcessTrackAsync(
        TrackProcessingRequest request,
        IProgress<TrackProcessingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A null request throws, while every other invalid input below is reported through a
        // failure result.
        ArgumentNullException.ThrowIfNull(request);
        // Collects messages from the enrichment and registration steps; they travel with the
        // success result instead of failing the track.
        var warnings = new List<string>();

        // Validate request
        if (string.IsNullOrWhiteSpace(request.Source))
        {
            return TrackProcessingResult.Failure("Source cannot be empty.");
        }

        // Resolve target output directory (exists check and creation)
        string targetDir = request.Options.TargetOutputDirectory;
        // An empty or whitespace output directory falls back to a "MusicManager" folder under the
        // user's Music folder.
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            targetDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                "MusicManager");
        }

        if (!Directory.Exists(targetDir))
        {
            try
            {
                // CreateDirectory also creates missing parent folders; any error here, such as
                // denied access, ends processing with a failure result before any provider is
                // contacted.
                Directory.CreateDirectory(targetDir);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to create target output directory '{Dir}'.", targetDir);
                return TrackProcessingResult.Failure($"Failed to create output directory: {ex.Message}");
            }
        }

        // 1. Resolve source
        progress?.Report(new TrackProcessingProgress
        {
            Status = QueueItemStatus.ResolvingSource,
            OverallPercentage = 10.0,
            CurrentOperation = "Resolving audio source..."
        });

        // The provider is checked for null even when TryGetProviderFor reports success, so a
        // registry that returns true with no provider still fails cleanly.
        if (!_sourceProviderRegistry.TryGetProviderFor(request.Source, out var provider) || provider == null)
        {
            return TrackProcessingResult.Failure($"No source provider found that can handle '{request.Source}'.");
        }

        SourceInfo sourceInfo;
        try
        {
            // This info supplies the title, artist, duration and thumbnail URL used as fallbacks
            // and file-name parts in every later step.
            sourceInfo = await provider.GetSourceInfoAsync(request.Source, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failure result, so callers can
            // tell a cancelled track from a failed one; the same pattern repeats in each later
            // step.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to retrieve source info for '{Source}'.", request.Source);
            return TrackProcessingResult.Failure($"Failed to retrieve source info: {ex.Message}");
        }

        SourceResolutionResult resolution;
        try
        {
            // Maps the provider's 0–100 download percentage into the 10–40 band; for example, p =
            // 50 gives 10 + 15 = 25. Progress<T> captures the current synchronization context when
            // it is constructed, so these reports may arrive on that context rather than on the
            // download thread.
            var downloadProgress = new Progress<double>(p =>
            {
                progress?.Report(new TrackProcessingProgress
                {
                    Status = QueueItemStatus.Downloading,
                    OverallPercentage = 10.0 + (p * 0.30), // 10% to 40%
                    CurrentOperation = $"Downloading source... ({p:F0}%)"
                });
            });

            resolution = await provider.ResolveAudioSourceAsync(request.Source, downloadProgress, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to resolve audio source for '{Source}'.", request.Source);
            return TrackProcessingResult.Failure($"Failed to resolve audio source: {ex.Message}");
        }

        // A provider can signal failure without throwing; its own message is used when present.
        if (!resolution.IsSuccess || resolution.Source == null)
        {
            return TrackProcessingResult.Failure(resolution.ErrorMessage ?? "Failed to obtain source audio file.");
        }

        var resolvedSource = resolution.Source;
        // Disposes the resolved source when the method exits by any path. Because this scope
        // encloses the try/finally below, the partial-output cleanup runs before the source is
        // disposed.
        await using var resolvedSourceScope = resolvedSource.ConfigureAwait(false);

        if (string.IsNullOrEmpty(resolvedSource.LocalFilePath) || !File.Exists(resolvedSource.LocalFilePath))
        {
            return TrackProcessingResult.Failure("Resolved audio file does not exist on disk.");
        }

        // These two values drive the cleanup in the finally block. The path is set only once
        // conversion reports a file that exists, and the flag is set only just before the success
        // return.
        string? finalOutputPath = null;
        bool isCompleted = false;

        try
        {
            // 2. Convert to MP3
            progress?.Report(new TrackProcessingProgress
            {
                Status = QueueItemStatus.Converting,
                OverallPercentage = 45.0,
                CurrentOperation = "Converting / preparing MP3 audio..."
            });

            // Sanitize output file name
            string safeName = SanitizeFileName(sourceInfo.ArtistOrUploader, sourceInfo.Title, Path.GetFileNameWithoutExtension(resolvedSource.LocalFilePath));
            // For example, artist "AC/DC" and title "Back" give "AC_DC - Back.mp3", because '/' is
            // an invalid file-name character on every platform.
            string targetMp3Path = Path.Combine(targetDir, $"{safeName}.mp3");
            // If "AC_DC - Back.mp3" is already taken, this yields "AC_DC - Back (1).mp3" instead
            // of overwriting the existing file.
            targetMp3Path = EnsureUniqueFilePath(targetMp3Path);

            var conversionRequest = new AudioConversionRequest
            {
                SourceFilePath = resolvedSource.LocalFilePath,
                TargetFilePath = targetMp3Path,
                TargetBitrate = request.Options.TargetBitrate,
                AvoidUnnecessaryReEncoding = true // Smart optimization
            };

            // Maps the converter's 0–100 percentage into the 45–60 band; for example, 40% becomes
            // 45 + 6 = 51.
            var conversionProgress = new Progress<AudioConversionProgress>(cp =>
            {
                progress?.Report(new TrackProcessingProgress
                {
                    Status = QueueItemStatus.Converting,
                    OverallPercentage = 45.0 + (cp.Percentage * 0.15), // 45% to 60%
                    CurrentOperation = $"Converting audio... ({cp.Percentage:F0}%)"
                });
            });

            var conversionResult = await _audioConversionService.ConvertToMp3Async(conversionRequest, conversionProgress, cancellationToken).ConfigureAwait(false);
            // Success needs the flag, a returned path and that file on disk. The returned path is
            // used from here on rather than the requested one.
            if (!conversionResult.IsSuccess || string.IsNullOrEmpty(conversionResult.TargetFilePath) || !File.Exists(conversionResult.TargetFilePath))
            {
                return TrackProcessingResult.Failure(conversionResult.ErrorMessage ?? "Audio conversion failed.");
            }

            // From this point, a cancellation or any other exception escaping the try deletes this
            // file in the finally block.
            finalOutputPath = conversionResult.TargetFilePath;

            // 3. Read existing source tags from converted file
            TrackMetadata currentMetadata;
            try
            {
                // If the read fails or returns no metadata, minimal metadata is built from the
                // source info. The bare catch below swallows every exception here, including
                // cancellation.
                var tagReadResult = await _tagReader.ReadTagsAsync(finalOutputPath, cancellationToken).ConfigureAwait(false);
                currentMetadata = tagReadResult.IsSuccess && tagReadResult.Metadata != null
                    ? tagReadResult.Metadata
                    : new TrackMetadata { Title = sourceInfo.Title, Artist = sourceInfo.ArtistOrUploader };
            }
            catch
            {
                currentMetadata = new TrackMetadata { Title = sourceInfo.Title, Artist = sourceInfo.ArtistOrUploader };
            }

            // Merge / fallback with source info
            if (string.IsNullOrWhiteSpace(currentMetadata.Title))
            {
                // Blank tags are filled individually from the source info using non-destructive
                // `with` copies, so a file with only an artist tag keeps it and gains the source
                // title.
                currentMetadata = currentMetadata with { Title = sourceInfo.Title };
            }
            if (string.IsNullOrWhiteSpace(currentMetadata.Artist))
            {
                currentMetadata = currentMetadata with { Artist = sourceInfo.ArtistOrUploader };
            }

            string? selectedReleaseId = null;

            // 4. Search MusicBrainz for metadata
            if (request.Options.AutoSearchMetadata && (!string.IsNullOrWhiteSpace(currentMetadata.Title) || !string.IsNullOrWhiteSpace(currentMetadata.Artist)))
            {
                progress?.Report(new TrackProcessingProgress
                {
                    Status = QueueItemStatus.SearchingMetadata,
                    OverallPercentage = 65.0,
                    CurrentOperation = "Searching MusicBrainz metadata..."
                });

                try
                {
                    // The duration comes from the first source-info call, falling back to the
                    // resolved source's own info when that is null.
                    var searchRequest = new MetadataSearchRequest(currentMetadata, sourceInfo.Duration ?? resolvedSource.SourceInfo.Duration, finalOutputPath);
                    var metadataResult = await _metadataService.SearchAsync(searchRequest, cancellationToken).ConfigureAwait(false);

                    if (metadataResult.IsSuccess && metadataResult.Candidates.Count > 0)
                    {
                        // Only the first candidate is considered, so ranking relies entirely on
                        // the order the metadata service returns.
                        var bestCandidate = metadataResult.Candidates[0];
                        // The comparison is inclusive: confidence 0.85 against a threshold of 0.85
                        // is accepted. An accepted candidate replaces the current metadata
                        // wholesale, with no per-field merge.
                        if (bestCandidate.Confidence >= request.Options.MinimumAutoAcceptConfidence)
                        {
                            currentMetadata = bestCandidate.Metadata;
                            // The value stored under the "MusicBrainzReleaseId" key is passed to
                            // artwork search as the release id; it stays null when the candidate
                            // carries no such identifier.
                            if (bestCandidate.ProviderIdentifiers.TryGetValue("MusicBrainzReleaseId", out var releaseId))
                            {
                                selectedReleaseId = releaseId;
                            }
                        }
                        else
                        {
                            // The `:P0` format renders 0.72 as 72%, with the exact symbol and
                            // spacing depending on the current culture.
                            warnings.Add($"Top metadata candidate '{bestCandidate.Metadata.Artist} - {bestCandidate.Metadata.Title}' has confidence {bestCandidate.Confidence:P0} (below threshold {request.Options.MinimumAutoAcceptConfidence:P0}). Preserved source tags.");
                        }
                    }
                    else
                    {
                        warnings.Add("No metadata candidates found.");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Metadata search failed during pipeline execution.");
                    warnings.Add($"Metadata search failed: {ex.Message}");
                }
            }

            // Stays null when artwork is disabled, no candidate exists or the search throws. A
            // null value is passed on to both the tag writer and the Track.
            ArtworkData? selectedArtworkData = null;

            // 5. Search & Download Artwork
            if (request.Options.AutoDownloadArtwork)
            {
                progress?.Report(new TrackProcessingProgress
                {
                    Status = QueueItemStatus.SearchingArtwork,
                    OverallPercentage = 80.0,
                    CurrentOperation = "Searching Cover Art Archive..."
                });

                try
                {
                    // ReleaseId is null unless an auto-accepted metadata candidate carried one, so
                    // the search may depend only on artist, album and the source thumbnail.
                    var artworkSearchRequest = new ArtworkSearchRequest(
                        ReleaseId: selectedReleaseId,
                        ReleaseGroupId: null,
                        Artist: currentMetadata.Artist,
                        Album: currentMetadata.Album,
                        FallbackThumbnailUrl: sourceInfo.ThumbnailUrl);

                    var artworkResult = await _artworkSearchService.SearchAsync(artworkSearchRequest, cancellationToken).ConfigureAwait(false);
                    if (artworkResult.IsSuccess && artworkResult.Candidates.Count > 0)
                    {
                        var bestArtworkCandidate = artworkResult.Candidates[0];
                        // Only the top candidate is downloaded; if that download throws, a warning
                        // is recorded and no other candidate is tried.
                        selectedArtworkData = await _artworkDownloadService.DownloadArtworkAsync(bestArtworkCandidate.Url, bestArtworkCandidate.Type, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Artwork retrieval failed during pipeline execution.");
                    warnings.Add($"Artwork retrieval failed: {ex.Message}");
                }
            }

            // 6. Write MP3 ID3 Tags
            if (request.Options.AutoTag)
            {
                progress?.Report(new TrackProcessingProgress
                {
                    Status = QueueItemStatus.WritingTags,
                    OverallPercentage = 90.0,
                    CurrentOperation = "Writing MP3 ID3 tags..."
                });

                try
                {
                    // With AutoTag off, this write is skipped and the MP3 keeps whatever tags
                    // conversion left, although the Track below still carries the enriched
                    // metadata.
                    var writeResult = await _writeTagsService.WriteTagsAsync(finalOutputPath, currentMetadata, selectedArtworkData, cancellationToken).ConfigureAwait(false);
                    if (!writeResult.IsSuccess)
                    {
                        warnings.Add($"Failed to write ID3 tags: {writeResult.ErrorMessage}");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Tag writing failed during pipeline execution.");
                    warnings.Add($"Tag writing failed: {ex.Message}");
                }
            }

            // 7. Register track in library
            Track track;
            try
            {
                // ProcessingStatus is Processed even when some warnings were collected above.
                track = new Track(
                    id: Guid.NewGuid(),
                    filePath: finalOutputPath,
                    metadata: currentMetadata,
                    embeddedArtwork: selectedArtworkData,
                    duration: sourceInfo.Duration,
                    status: ProcessingStatus.Processed,
                    dateAdded: DateTimeOffset.UtcNow,
                    dateModified: DateTimeOffset.UtcNow,
                    providerIdentifiers: null);

                // A library rejection is only a warning; the caller still gets a success result
                // with the Track.
                var libraryResult = await _libraryService.AddOrUpdateTrackAsync(track, cancellationToken).ConfigureAwait(false);
                if (!libraryResult.IsSuccess)
                {
                    warnings.Add($"Library registration warning: {libraryResult.ErrorMessage}");
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to register track into library.");
                warnings.Add($"Library registration failed: {ex.Message}");
                // When registration throws, an unregistered Track is still returned so the caller
                // keeps the converted file. Its dates and provider identifiers are left null,
                // unlike the registered case.
                track = new Track(
                    Guid.NewGuid(),
                    finalOutputPath,
                    currentMetadata,
                    selectedArtworkData,
                    sourceInfo.Duration,
                    ProcessingStatus.Processed,
                    null,
                    null,
                    null);
            }

            progress?.Report(new TrackProcessingProgress
            {
                Status = QueueItemStatus.Completed,
                OverallPercentage = 100.0,
                CurrentOperation = "Processing complete."
            });

            // Set just before returning so the finally block keeps the finished file.
            isCompleted = true;
            return TrackProcessingResult.Success(track, warnings);
        }
        finally
        {
            // Cleanup of partial output files if processing failed or cancelled
            if (!isCompleted && !string.IsNullOrEmpty(finalOutputPath) && File.Exists(finalOutputPath))
            {
                try
                {
                    // Delete errors are swallowed so they cannot replace the exception or
                    // cancellation already propagating.
                    File.Delete(finalOutputPath);
                }
                catch
                {
                    // Best effort cleanup
                }
            }
        }
    }

    /// <summary>
    /// Builds a file name from "artist - title", from the title alone when the artist is blank, or
    /// from the fallback otherwise. An artist without a title therefore uses the fallback. Invalid
    /// characters become '_', and a result that ends up blank gets a unique "Track_" name built
    /// from a dashless GUID.
    /// </summary>
    private static string SanitizeFileName(string artist, string title, string fallback)
    {
        string baseName;
        if (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title))
        {
            baseName = $"{artist.Trim()} - {title.Trim()}";
        }
        else if (!string.IsNullOrWhiteSpace(title))
        {
            baseName = title.Trim();
        }
        else
        {
            baseName = fallback.Trim();
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        // Trimming again after substitution removes whitespace left at the edges, so a name such
        // as " x " becomes "x".
        var safeName = new string(baseName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray()).Trim();

        return string.IsNullOrWhiteSpace(safeName) ? $"Track_{Guid.NewGuid():N}" : safeName;
    }

    /// <summary>
    /// Returns the path unchanged when it is free; otherwise it appends an increasing counter in
    /// parentheses until an unused name is found.
    /// </summary>
    private static string EnsureUniqueFilePath(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return filePath;
        }

        // A path with no directory part yields an empty directory, so the numbered candidates stay
        // relative, just like the input.
        var directory = Path.GetDirectoryName(filePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(filePath);
        var ext = Path.GetExtension(filePath);

        var counter = 1;
        while (File.Exists(filePath))
        {
            // The counter suffix is always built from the original name, giving "Song (1).mp3",
            // then "Song (2).mp3", never "Song (1) (2).mp3".
            filePath = Path.Combine(directory, $"{name} ({counter}){ext}");
            counter++;
        }

        return filePath;
    }
}
