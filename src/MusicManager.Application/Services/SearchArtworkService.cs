/*
 * Queries every configured artwork provider in turn with the same request, collects their
 * candidates and returns them ordered by confidence, highest first. A request needs at least one
 * of ReleaseId, ReleaseGroupId or FallbackThumbnailUrl, and at least one provider must exist;
 * otherwise a failure result is returned without any query. An error from one provider becomes a
 * warning, and the whole search fails only when every provider threw. Cancellation of the caller's
 * token is rethrown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Services;

/// <summary>
/// Standard-Implementierung des Such- und Kandidatenaggregationsdienstes für Albumcover.
/// </summary>
public sealed class SearchArtworkService : ISearchArtworkService
{
    private readonly IEnumerable<IArtworkProvider> _providers;
    private readonly ILogger<SearchArtworkService> _logger;

    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="SearchArtworkService"/>.
    /// </summary>
    /// <param name="providers">Die verfügbaren Artwork-Provider.</param>
    /// <param name="logger">Der Logger.</param>
    public SearchArtworkService(
        IEnumerable<IArtworkProvider> providers,
        ILogger<SearchArtworkService>? logger = null)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _logger = logger ?? NullLogger<SearchArtworkService>.Instance;
    }

    /// <inheritdoc />
    public async Task<ArtworkSearchResult> SearchAsync(ArtworkSearchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.ReleaseId) &&
            string.IsNullOrWhiteSpace(request.ReleaseGroupId) &&
            string.IsNullOrWhiteSpace(request.FallbackThumbnailUrl))
        {
            _logger.LogWarning("SearchAsync aufgerufen ohne ausreichende Suchkriterien (ReleaseId, ReleaseGroupId oder FallbackThumbnailUrl).");
            return ArtworkSearchResult.Failure("Weder ReleaseId noch ReleaseGroupId noch FallbackThumbnailUrl wurden angegeben.");
        }

        // Materialised once so the count used in the final check matches the providers actually
        // iterated.
        var providerList = _providers.ToList();
        if (providerList.Count == 0)
        {
            _logger.LogWarning("Keine Artwork-Provider konfiguriert.");
            return ArtworkSearchResult.Failure("Keine Artwork-Provider konfiguriert.");
        }

        var allCandidates = new List<ArtworkCandidate>();
        var warnings = new List<string>();
        var failedProvidersCount = 0;

        _logger.LogInformation(
            "Starte Artworksuche für ReleaseId='{ReleaseId}', ReleaseGroupId='{ReleaseGroupId}' über {ProviderCount} Provider.",
            request.ReleaseId,
            request.ReleaseGroupId,
            providerList.Count);

        foreach (var provider in providerList)
        {
            // Checked before each provider, so a cancelled search makes no further calls.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                _logger.LogDebug("Frage Artwork-Provider '{ProviderName}' ab...", provider.Name);
                var providerCandidates = await provider.SearchAsync(request, cancellationToken);

                // A null or empty answer adds nothing but does not count as a failure.
                if (providerCandidates != null && providerCandidates.Count > 0)
                {
                    allCandidates.AddRange(providerCandidates);
                    _logger.LogDebug("Artwork-Provider '{ProviderName}' lieferte {Count} Kandidaten.", provider.Name, providerCandidates.Count);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's token is rethrown; an
                // OperationCanceledException raised for another reason falls to the next catch and
                // counts as a provider failure.
                _logger.LogInformation("Artworksuche wurde abgebrochen.");
                throw;
            }
            catch (Exception ex)
            {
                failedProvidersCount++;
                var warning = $"Fehler beim Abfragen von Artwork-Provider '{provider.Name}': {ex.Message}";
                _logger.LogWarning(ex, "Fehler beim Abfragen von Artwork-Provider '{ProviderName}'.", provider.Name);
                warnings.Add(warning);
            }
        }

        // With three providers all throwing this fails; if two throw and one returns nothing, the
        // search succeeds with an empty list and two warnings.
        if (failedProvidersCount == providerList.Count)
        {
            _logger.LogError("Alle konfigurierten Artwork-Provider sind fehlgeschlagen.");
            return ArtworkSearchResult.Failure("Alle Artwork-Provider sind fehlgeschlagen.", warnings);
        }

        // OrderByDescending is stable, so candidates of equal confidence keep their provider
        // order.
        var sortedCandidates = allCandidates.OrderByDescending(candidate => candidate.Confidence).ToList();

        _logger.LogInformation("Artworksuche abgeschlossen. {Count} Kandidaten gefunden.", sortedCandidates.Count);

        return ArtworkSearchResult.Success(sortedCandidates, warnings);
    }
}
