/*
 * Turns a release ID into a list of scored artwork candidates by asking the Cover Art Archive
 * client for the release's images. It classifies each image as Front, Back or another type and
 * gives it a confidence value. Each image is then wrapped in an ArtworkCandidate. A blank release
 * ID or a response without images yields an empty list. An image with a blank URL, or one the
 * ArtworkCandidate constructor rejects with an ArgumentException, is skipped and the rest are
 * still mapped. Exceptions thrown by the client are not caught here and reach the caller.
 */
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;
using MusicManager.Infrastructure.Artwork.CoverArtArchive.Dtos;
using Microsoft.Extensions.Logging;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive;

/// <summary>
/// Artwork-Provider für die CoverArtArchive-API.
/// </summary>
public sealed class CoverArtArchiveProvider : IArtworkProvider
{
    private const string FrontType = "Front";
    private const string BackType = "Back";

    private readonly CoverArtArchiveClient _client;
    private readonly ILogger<CoverArtArchiveProvider>? _logger;

    public string Name => "Cover Art Archive";

    public CoverArtArchiveProvider(
        CoverArtArchiveClient client,
        ILogger<CoverArtArchiveProvider>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _logger = logger;
    }

    public async Task<IReadOnlyList<ArtworkCandidate>> SearchAsync(
        ArtworkSearchRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A blank release ID returns an empty list before any HTTP request is made.
        if (string.IsNullOrWhiteSpace(request.ReleaseId))
        {
            return Array.Empty<ArtworkCandidate>();
        }

        var response = await _client.GetReleaseImagesAsync(request.ReleaseId, cancellationToken).ConfigureAwait(false);

        if (response?.Images is null || response.Images.Count == 0)
        {
            return Array.Empty<ArtworkCandidate>();
        }

        return MapImagesToCandidates(response.Images, request.ReleaseId);
    }

    private IReadOnlyList<ArtworkCandidate> MapImagesToCandidates(
        IReadOnlyList<CoverArtArchiveImageDto> images,
        string releaseId)
    {
        var candidates = new List<ArtworkCandidate>();

        foreach (var image in images)
        {
            if (string.IsNullOrWhiteSpace(image.Image))
            {
                continue; // Avoid malformed/empty image urls
            }

            // Determine classification condition
            var isTypeFront = image.Types != null && image.Types.Any(t =>
                string.Equals(t?.Trim(), FrontType, StringComparison.OrdinalIgnoreCase));
            var isTypeBack = image.Types != null && image.Types.Any(t =>
                string.Equals(t?.Trim(), BackType, StringComparison.OrdinalIgnoreCase));

            string imageType;
            var isFront = false;
            var isBack = false;

            // Front is checked first, so an image flagged or typed as both front and back is
            // classed as Front. A "front" or "back" entry in Types counts even if the boolean flag
            // is false, for example Types [" front "] after trimming.
            if (image.Front || isTypeFront)
            {
                imageType = FrontType;
                isFront = true;
            }
            else if (image.Back || isTypeBack)
            {
                imageType = BackType;
                isBack = true;
            }
            else
            {
                // Fallback to first listed type, or "Other"
                imageType = image.Types?.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "Other";
            }

            // Determine weighted confidence
            double confidence;
            // Approval only affects front images: approved front gives 1.0 and unapproved front
            // gives 0.9. Back always gives 0.6 and every other type gives 0.4.
            if (isFront)
            {
                confidence = image.Approved ? 1.0 : 0.9;
            }
            else if (isBack)
            {
                confidence = 0.6;
            }
            else
            {
                confidence = 0.4;
            }

            // An ArgumentException from one candidate only drops that image and logs it. Width and
            // height are passed as null.
            try
            {
                var candidate = new ArtworkCandidate(
                    provider: Name,
                    url: image.Image,
                    width: null,
                    height: null,
                    releaseId: releaseId,
                    type: imageType,
                    confidence: confidence);

                candidates.Add(candidate);
            }
            catch (ArgumentException ex)
            {
                _logger?.LogWarning(ex, "Ungültiges Cover-Art-Archive-Bild für Release '{ReleaseId}' übersprungen.", releaseId);
            }
        }

        // Candidates keep the order of the response's image list and are not sorted by confidence.
        return candidates;
    }
}
