/*
 * Runs a metadata search across every registered provider and returns one ranked, deduplicated
 * candidate list, or a failure result with warnings. SearchAsync first checks the request and the
 * provider set, then fixes the search terms once so that every provider and the matcher see the
 * same terms. Providers are queried one after another, and an error in one provider becomes a
 * warning instead of stopping the search. The pooled candidates go through DeduplicateCandidates,
 * and _matcher.ScoreAndSort sets the final order.
 */
using System;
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
/// Orchestriert die Abfrage mehrerer Metadaten-Provider, normalisiert die Suchbegriffe,
/// fasst die Ergebnisse zusammen, dedupliziert sie und übergibt sie an den Matcher zur Sortierung.
/// </summary>
public sealed class SearchMetadataService : ISearchMetadataService
{
    /// <summary>
    /// Enumerated once per search. Provider order sets the order in which candidates are pooled,
    /// and with it which duplicate survives deduplication.
    /// </summary>
    private readonly IEnumerable<IMetadataProvider> _providers;
    private readonly IMetadataNormalizer _normalizer;
    private readonly IMetadataMatcher _matcher;
    private readonly ILogger<SearchMetadataService> _logger;

    public SearchMetadataService(
        IEnumerable<IMetadataProvider> providers,
        IMetadataNormalizer normalizer,
        IMetadataMatcher matcher,
        ILogger<SearchMetadataService>? logger = null)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _normalizer = normalizer ?? throw new ArgumentNullException(nameof(normalizer));
        _matcher = matcher ?? throw new ArgumentNullException(nameof(matcher));
        // The logger is optional, so a no-op logger is used when none is supplied and later calls
        // need no null checks.
        _logger = logger ?? NullLogger<SearchMetadataService>.Instance;
    }

    /// <inheritdoc />
    public async Task<MetadataSearchResult> SearchAsync(MetadataSearchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // An invalid request returns a Failure result; only a null request throws.
        if (request.OriginalMetadata == null)
        {
            _logger.LogWarning("SearchAsync wurde ohne OriginalMetadata aufgerufen.");
            return MetadataSearchResult.Failure("OriginalMetadata darf nicht null sein.");
        }

        // At least one of Title, Artist or Isrc must be non-blank, so a request with only an album
        // or year is rejected.
        if (string.IsNullOrWhiteSpace(request.OriginalMetadata.Title) &&
            string.IsNullOrWhiteSpace(request.OriginalMetadata.Artist) &&
            string.IsNullOrWhiteSpace(request.OriginalMetadata.Isrc))
        {
            _logger.LogWarning("SearchAsync aufgerufen ohne ausreichende Suchkriterien (Titel, Künstler oder ISRC).");
            return MetadataSearchResult.Failure("Keine ausreichenden Metadaten für eine Suche angegeben.");
        }

        // The providers are copied once, so the empty check, the loop and the all-failed
        // comparison all count the same set.
        var providerList = _providers.ToList();
        if (providerList.Count == 0)
        {
            _logger.LogWarning("Keine Metadaten-Provider konfiguriert.");
            return MetadataSearchResult.Failure("Keine Metadaten-Provider konfiguriert.");
        }

        // Suchbegriffe normalisieren, je nach Request
        var searchTerms = request.SearchTerms ?? _normalizer.CreateSearchTerms(request);
        // Caller-supplied SearchTerms skip the normalizer. The record copy carries the chosen
        // terms to each provider and to the matcher.
        var enrichedRequest = request with { SearchTerms = searchTerms };

        var allCandidates = new List<MetadataCandidate>();
        var warnings = new List<string>();
        int failedProvidersCount = 0;

        _logger.LogInformation("Starte Metadatensuche für Artist='{Artist}', Title='{Title}', Isrc='{Isrc}' über {ProviderCount} Provider.",
            searchTerms.Artist, searchTerms.Title, searchTerms.Isrc, providerList.Count);

        foreach (var provider in providerList)
        {
            // Checked before each provider, so a cancellation stops the search before the next
            // provider call starts.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Kandidaten abfragen
                _logger.LogDebug("Frage Provider '{ProviderName}' ab...", provider.Name);
                var providerCandidates = await provider.SearchAsync(enrichedRequest, cancellationToken);
                
                // A null or empty result is skipped and does not count as a failure.
                if (providerCandidates != null && providerCandidates.Count > 0)
                {
                    allCandidates.AddRange(providerCandidates);
                    _logger.LogDebug("Provider '{ProviderName}' lieferte {Count} Kandidaten.", provider.Name, providerCandidates.Count);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this token ends the whole search. Any other
                // OperationCanceledException falls to the general catch and counts as a provider
                // failure.
                _logger.LogInformation("Metadatensuche wurde abgebrochen.");
                throw;
            }
            catch (Exception ex)
            {
                // The failure is recorded as a warning and the loop moves on to the next provider.
                failedProvidersCount++;
                string warning = $"Fehler beim Abfragen von Provider '{provider.Name}': {ex.Message}";
                _logger.LogWarning(ex, "Fehler beim Abfragen von Provider '{ProviderName}'.", provider.Name);
                warnings.Add(warning); // Graceful failure
            }
        }

        // Only a full failure becomes Failure. For example, with 3 providers, 3 errors give
        // Failure, while 2 errors give Success with two warnings. Providers that answer with
        // nothing still give Success with an empty list.
        if (failedProvidersCount == providerList.Count)
        {
            _logger.LogError("Alle konfigurierten Metadaten-Provider sind fehlgeschlagen.");
            return MetadataSearchResult.Failure("Alle Metadaten-Provider sind fehlgeschlagen.", warnings);
        }

        // Verschmelzen und deduplizieren
        var dedupedCandidates = DeduplicateCandidates(allCandidates);

        // Bewerten und sortieren
        var sortedCandidates = _matcher.ScoreAndSort(enrichedRequest, dedupedCandidates);

        _logger.LogInformation("Metadatensuche abgeschlossen. {RawCount} Rohkandidaten -> {DedupeCount} dedupliziert und bewertet.",
            allCandidates.Count, sortedCandidates.Count);

        return MetadataSearchResult.Success(sortedCandidates, warnings);
    }

    /// <summary>
    /// Deduplizert Kandidaten. Zuerst anhand von vorhandenen starken Identifikatoren 
    /// (MusicBrainzRecordingId + MusicBrainzReleaseId), danach anhand normalisierter Kernfelder
    /// (Artist + Title + Album + Year + DurationBucket).
    /// </summary>
    private List<MetadataCandidate> DeduplicateCandidates(IEnumerable<MetadataCandidate> candidates)
    {
        // Candidates keep their input order, and the first candidate with a given key wins.
        var uniqueCandidates = new List<MetadataCandidate>();
        // Strong keys and fallback keys are kept in separate sets, so a strong key can never
        // collide with a fallback key.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenFallbackKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            // Versuch: Starke Identifikatoren auswählen
            var recordingId = FindFirstIdentifierValue(candidate.ProviderIdentifiers, RecordingIdentifierKeys);
            var releaseId = FindFirstIdentifierValue(candidate.ProviderIdentifiers, ReleaseIdentifierKeys);

            // Both IDs are needed for the strong path. The key includes candidate.Provider, so the
            // same IDs from two different providers are both kept.
            if (!string.IsNullOrWhiteSpace(recordingId) && !string.IsNullOrWhiteSpace(releaseId))
            {
                // Starke Identität (z.B. MusicBrainz)
                string fingerprintKey = $"{candidate.Provider}:{recordingId}:{releaseId}";
                if (!seenKeys.Contains(fingerprintKey))
                {
                    seenKeys.Add(fingerprintKey);
                    uniqueCandidates.Add(candidate);
                }
            }
            else
            {
                // Fallback zum normalisierten Dedup
                var normalized = _normalizer.Normalize(candidate.Metadata);
                // Durations are grouped into 3-second buckets. For example, 181 s gives 60.33,
                // which rounds to 60, while 182 s gives 60.67, which rounds to 61. A missing
                // duration shares bucket 0 with durations of 1.5 s or less.
                int durationBucket = candidate.Duration.HasValue
                    ? (int)Math.Round(candidate.Duration.Value.TotalSeconds / 3.0)
                    : 0;

                // Null fields become empty segments. Lowercasing plus the case-insensitive set
                // means differences in letter case alone never separate candidates.
                string fallbackKey = $"{normalized.Artist?.ToLowerInvariant()}|{normalized.Title?.ToLowerInvariant()}|{normalized.Album?.ToLowerInvariant()}|{normalized.Year}|{durationBucket}";
                if (!seenFallbackKeys.Contains(fallbackKey))
                {
                    seenFallbackKeys.Add(fallbackKey);
                    uniqueCandidates.Add(candidate);
                }
            }
        }

        return uniqueCandidates;
    }

    /// <summary>
    /// Each list holds one key. FindFirstIdentifierValue tries the keys in list order, so the
    /// earlier entries take precedence.
    /// </summary>
    private static readonly string[] RecordingIdentifierKeys = new[] { "MusicBrainzRecordingId" };
    private static readonly string[] ReleaseIdentifierKeys = new[] { "MusicBrainzReleaseId" };

    private static string? FindFirstIdentifierValue(
        IReadOnlyDictionary<string, string> providerIdentifiers,
        IReadOnlyList<string> candidateKeys)
    {
        foreach (var key in candidateKeys)
        {
            // A key that is present but has a blank value is skipped, so the next key is tried,
            // and null is returned when none match.
            if (providerIdentifiers.TryGetValue(key, out var val) && !string.IsNullOrWhiteSpace(val))
            {
                return val;
            }
        }

        return null;
    }

}
