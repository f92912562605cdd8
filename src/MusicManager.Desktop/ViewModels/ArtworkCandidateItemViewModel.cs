using CommunityToolkit.Mvvm.ComponentModel;

using MusicManager.Application.Abstractions;
using MusicManager.Domain.ValueObjects;

using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MusicManager.Desktop.ViewModels;

/// <summary>
/// Wraps an artwork candidate for listing in the UI.
/// </summary>
public sealed partial class ArtworkCandidateItemViewModel : ObservableObject
{
    private readonly IArtworkDownloadService? _downloadService;

    /// <summary>
    /// Gets the underlying artwork candidate.
    /// </summary>
    public ArtworkCandidate Candidate { get; }

    /// <summary>
    /// Gets the provider name.
    /// </summary>
    public string Provider => Candidate.Provider;

    /// <summary>
    /// Gets the URL of the artwork.
    /// </summary>
    public string Url => Candidate.Url;

    /// <summary>
    /// Gets the artwork type.
    /// </summary>
    public string Type => Candidate.Type ?? "-";

    /// <summary>
    /// Gets the confidence score.
    /// </summary>
    public double Confidence => Candidate.Confidence;

    /// <summary>
    /// Gets the confidence score as a percentage.
    /// </summary>
    public string ConfidenceDisplay => $"{Math.Round(Candidate.Confidence * 100):0}%";

    /// <summary>
    /// Gets the release ID.
    /// </summary>
    public string? ReleaseId => Candidate.ReleaseId;

    /// <summary>
    /// Gets the dimensions display.
    /// </summary>
    public string DimensionsDisplay =>
        Candidate.Width.HasValue && Candidate.Height.HasValue
            ? $"{Candidate.Width}x{Candidate.Height}"
            : "-";

    /// <summary>
    /// Gets or sets the thumbnail image.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private ImageSource? _thumbnailImage;

    /// <summary>
    /// Gets whether the thumbnail is loading.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingThumbnail;

    /// <summary>
    /// True when the download failed, returned no bytes, or the bytes could not be decoded;
    /// cancellation leaves it false.
    /// </summary>
    [ObservableProperty]
    private bool _hasThumbnailError;

    /// <summary>
    /// Changes to ThumbnailImage also raise this property through NotifyPropertyChangedFor.
    /// </summary>
    public bool HasThumbnail => ThumbnailImage is not null;

    /// <summary>
    /// Gets the thumbnail loading task, if any.
    /// </summary>
    public Task? ThumbnailTask => _thumbnailTask;

    private Task? _thumbnailTask;

    public ArtworkCandidateItemViewModel(ArtworkCandidate candidate, IArtworkDownloadService? downloadService = null)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        _downloadService = downloadService;

        // Start loading thumbnail if we have a download service and the candidate has a URL
        if (_downloadService is not null && !string.IsNullOrWhiteSpace(candidate.Url))
        {
            // The constructor cannot await, so the running task is kept and exposed through
            // ThumbnailTask for callers that need to observe completion.
            _thumbnailTask = LoadThumbnailAsync();
        }
    }

    /// <summary>
    /// Loads the thumbnail image asynchronously by downloading from the artwork URL.
    /// </summary>
    public async Task LoadThumbnailAsync(CancellationToken cancellationToken = default)
    {
        // Calling this again after the constructor started a load starts a second download; both
        // write the same properties.
        if (_downloadService is null || string.IsNullOrWhiteSpace(Candidate.Url))
        {
            return;
        }

        // The error flag is cleared so that a retry does not show a stale error while loading.
        IsLoadingThumbnail = true;
        HasThumbnailError = false;

        try
        {
            var result = await _downloadService.DownloadArtworkAsync(
                Candidate.Url,
                null,
                cancellationToken);

            // A null result, null data or an empty array counts as a failed download, not an empty
            // thumbnail.
            if (result?.Data is { Length: > 0 } bytes)
            {
                ThumbnailImage = CreateBitmapImage(bytes);
                HasThumbnailError = ThumbnailImage is null;
            }
            else
            {
                ThumbnailImage = null;
                HasThumbnailError = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Don't set error state for cancellation
        }
        catch
        {
            ThumbnailImage = null;
            HasThumbnailError = true;
        }
        finally
        {
            // Runs on success, failure and cancellation so the loading indicator never stays on.
            IsLoadingThumbnail = false;
        }
    }

    internal static ImageSource? CreateBitmapImage(byte[] bytes)
    {
        try
        {
            using var memoryStream = new MemoryStream(bytes);
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed by the
            // using when this method returns.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
            // A frozen bitmap is read-only and can be used by a thread other than the one that
            // created it.
            bitmapImage.Freeze(); // Make it cross-thread accessible
            return bitmapImage;
        }
        catch
        {
            return null;
        }
    }
}
