/*
 * Scores how well one online metadata candidate matches a local track by running seven independent
 * checks (ISRC, artist, title, duration, album, year, version tags), each of which may append one
 * weighted evidence entry. `Match` sums those scores, clamps the sum to 0..1 and returns it
 * together with a version-conflict flag and the evidence list. `ScoreAndSort` applies `Match` to
 * every candidate and orders the results by confidence. Text comparisons work on normalized
 * metadata from the injected normalizer. Title cleanup relies on two source-generated regular
 * expressions.
 */
using System.Text.RegularExpressions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Services;

/// <summary>
/// Standard-Implementierung des <see cref="IMetadataMatcher"/> zur deterministischen
/// Auswertung und Gewichtung von Online-Metadaten-Kandidaten gegen lokale Audio-Dateien.
/// </summary>
public sealed partial class MetadataMatcher : IMetadataMatcher
{
    /// <summary>
    /// Used for normalizing metadata and for artist token and primary-artist extraction. It is
    /// never null after construction.
    /// </summary>
    private readonly IMetadataNormalizer _normalizer;

    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="MetadataMatcher"/>.
    /// </summary>
    /// <param name="normalizer">Der Normalizer für Textbereinigung. Falls null, wird <see cref="MetadataNormalizer"/> verwendet.</param>
    public MetadataMatcher(IMetadataNormalizer? normalizer = null)
    {
        // With no normalizer injected, a new `MetadataNormalizer` is created for each matcher
        // instance.
        _normalizer = normalizer ?? new MetadataNormalizer();
    }

    /// <inheritdoc />
    public MetadataMatchResult Match(MetadataSearchRequest request, MetadataCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(candidate);

        // Each evaluator appends at most one entry to this shared list. A check whose inputs are
        // missing adds nothing, so it neither rewards nor penalizes the candidate.
        var evidence = new List<MetadataMatchEvidence>();
        var versionConflict = false;

        // When explicit search terms are given, they are copied as they are and not passed through
        // the normalizer. Only the original metadata path is normalized, so callers supplying
        // SearchTerms must supply comparable text themselves.
        var reqNormalized = request.SearchTerms != null
            ? new NormalizedMetadata(
                request.SearchTerms.Artist,
                request.SearchTerms.Title,
                request.SearchTerms.Album,
                request.SearchTerms.Isrc,
                request.SearchTerms.Year,
                request.SearchTerms.VersionTags)
            : _normalizer.Normalize(request.OriginalMetadata);

        var candNormalized = _normalizer.Normalize(candidate.Metadata);

        // 1. ISRC-Vergleich (höchste deterministische Konfidenz)
        EvaluateIsrc(reqNormalized.Isrc, candNormalized.Isrc, evidence);

        // 2. Künstlervergleich (inkl. Mehrfachinterpreten & Qualifier)
        EvaluateArtist(reqNormalized.Artist, candNormalized.Artist, evidence, _normalizer);

        // 3. Titelvergleich
        EvaluateTitle(reqNormalized.Title, candNormalized.Title, evidence);

        // 4. Dauervergleich
        EvaluateDuration(request.Duration, candidate.Duration, evidence);

        // 5. Albumvergleich
        EvaluateAlbum(reqNormalized.Album, candNormalized.Album, evidence);

        // 6. Jahresvergleich
        EvaluateYear(reqNormalized.Year, candNormalized.Year, evidence);

        // 7. Versionsvergleich (Tags wie Remix, Instrumental, Cover, etc.)
        versionConflict = EvaluateVersionTags(reqNormalized.VersionTags, candNormalized.VersionTags, evidence);

        // The maximum possible sum is 0.50+0.30+0.30+0.15+0.10+0.05+0.10 = 1.50. For example, an
        // ISRC, artist and title match gives 1.10, which the clamp below caps at 1.0.
        var totalScore = evidence.Sum(e => e.Score);
        // Negative sums become 0. For example, artist exact (0.30) + title mismatch (-0.25) + 4 s
        // duration gap (0.10) = 0.15.
        var finalConfidence = Math.Round(Math.Clamp(totalScore, 0.0d, 1.0d), 4);

        return new MetadataMatchResult(finalConfidence, versionConflict, evidence);
    }

    /// <inheritdoc />
    public IReadOnlyList<MetadataCandidate> ScoreAndSort(MetadataSearchRequest request, IEnumerable<MetadataCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(candidates);

        // Each candidate is scored on its own. Only its Confidence is replaced, in a copy made
        // with `with`; the other fields are kept. LINQ's OrderByDescending is stable, so equal
        // scores keep their input order.
        return candidates
            .Select(candidate =>
            {
                var result = Match(request, candidate);
                return candidate with { Confidence = result.Confidence };
            })
            .OrderByDescending(c => c.Confidence)
            .ToList();
    }

    private static void EvaluateIsrc(string? reqIsrc, string? candIsrc, List<MetadataMatchEvidence> evidence)
    {
        // A blank ISRC on either side skips this check entirely, instead of counting as a
        // conflict.
        if (string.IsNullOrWhiteSpace(reqIsrc) || string.IsNullOrWhiteSpace(candIsrc))
        {
            return;
        }

        // An ISRC match carries the largest single weight, enough with artist and title to reach
        // the 1.0 cap on its own.
        if (string.Equals(reqIsrc, candIsrc, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "ISRC",
                Score: 0.50,
                Reason: $"Exakte ISRC-Übereinstimmung ({candIsrc})"));
        }
        else
        {
            // A differing ISRC costs -0.40. That outweighs an exact artist or title match, so such
            // a candidate needs several other agreements to score high.
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "ISRC",
                Score: -0.40,
                Reason: $"ISRC-Konflikt (Anfrage: {reqIsrc}, Kandidat: {candIsrc})"));
        }
    }

    private static void EvaluateArtist(string? reqArtist, string? candArtist, List<MetadataMatchEvidence> evidence, IMetadataNormalizer normalizer)
    {
        if (string.IsNullOrWhiteSpace(reqArtist) || string.IsNullOrWhiteSpace(candArtist))
        {
            return;
        }

        // A whole-string equality short-circuits before any token extraction and gives the top
        // artist score.
        if (string.Equals(reqArtist, candArtist, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.30,
                Reason: $"Exakte Künstler-Übereinstimmung ('{candArtist}')"));
            return;
        }

        var reqTokens = normalizer.ExtractArtistTokens(reqArtist);
        var candTokens = normalizer.ExtractArtistTokens(candArtist);

        var reqMainArtist = normalizer.ExtractPrimaryArtist(reqArtist);
        var candMainArtist = normalizer.ExtractPrimaryArtist(candArtist);
        var hasMainArtistMatch = !string.IsNullOrWhiteSpace(reqMainArtist)
            && !string.IsNullOrWhiteSpace(candMainArtist)
            && string.Equals(reqMainArtist, candMainArtist, StringComparison.OrdinalIgnoreCase);

        // The intersection yields distinct names compared case-insensitively. The branches below
        // are tried in order, so the first that holds decides the score.
        var intersection = reqTokens.Intersect(candTokens, StringComparer.OrdinalIgnoreCase).ToList();
        // All credited artists agree when both token lists have the same count and every requested
        // token is found, regardless of order.
        if (reqTokens.Count > 0 && candTokens.Count > 0 && reqTokens.Count == candTokens.Count && intersection.Count == reqTokens.Count)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.30,
                Reason: $"Exakte Künstler-Übereinstimmung aller Interpreten ('{reqArtist}' / '{candArtist}')"));
        }
        else if (hasMainArtistMatch && intersection.Count > 1)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.30,
                Reason: $"Künstler-Übereinstimmung mit Haupt- und Gastinterpreten ('{reqArtist}' / '{candArtist}')"));
        }
        else if (hasMainArtistMatch)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.28,
                Reason: $"Hauptkünstler stimmt überein ('{reqMainArtist}')"));
        }
        else if (intersection.Count >= 2)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.28,
                Reason: $"Mehrere Interpreten stimmen überein: [{string.Join(", ", intersection)}]"));
        }
        else if (intersection.Count == 1)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.20,
                Reason: $"Teilweise Künstler-Übereinstimmung ('{intersection[0]}')"));
        }
        else if (reqArtist.Contains(candArtist, StringComparison.OrdinalIgnoreCase) || candArtist.Contains(reqArtist, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: 0.15,
                Reason: $"Teilweise Künstler-Übereinstimmung ('{reqArtist}' / '{candArtist}')"));
        }
        else
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Artist",
                Score: -0.20,
                Reason: $"Künstler weicht ab ('{reqArtist}' vs '{candArtist}')"));
        }
    }

    private static void EvaluateTitle(string? reqTitle, string? candTitle, List<MetadataMatchEvidence> evidence)
    {
        if (string.IsNullOrWhiteSpace(reqTitle) || string.IsNullOrWhiteSpace(candTitle))
        {
            return;
        }

        // Unlike the artist check, the title fallback compares stripped titles rather than tokens.
        if (string.Equals(reqTitle, candTitle, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Title",
                Score: 0.30,
                Reason: $"Exakte Titel-Übereinstimmung ('{candTitle}')"));
            return;
        }

        // Bracketed parts and one trailing separator suffix are removed. Example: "Song (Live) -
        // Official Video" loses "(Live)", then " - Official Video", and trims to "Song".
        var reqStripped = StripTitleBracketsAndNoise(reqTitle);
        var candStripped = StripTitleBracketsAndNoise(candTitle);

        if (!string.IsNullOrWhiteSpace(reqStripped)
            && !string.IsNullOrWhiteSpace(candStripped)
            && string.Equals(reqStripped, candStripped, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Title",
                Score: 0.28,
                Reason: $"Titel-Übereinstimmung des Haupttitels ('{reqStripped}')"));
        }
        else if (reqTitle.Contains(candTitle, StringComparison.OrdinalIgnoreCase)
                 || candTitle.Contains(reqTitle, StringComparison.OrdinalIgnoreCase)
                 || (!string.IsNullOrWhiteSpace(reqStripped) && !string.IsNullOrWhiteSpace(candStripped)
                     && (reqStripped.Contains(candStripped, StringComparison.OrdinalIgnoreCase)
                         || candStripped.Contains(reqStripped, StringComparison.OrdinalIgnoreCase))))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Title",
                Score: 0.15,
                Reason: $"Teilweise Titel-Übereinstimmung ('{reqTitle}' / '{candTitle}')"));
        }
        else
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Title",
                Score: -0.25,
                Reason: $"Titel weicht ab ('{reqTitle}' vs '{candTitle}')"));
        }
    }

    private static string StripTitleBracketsAndNoise(string title)
    {
        // The bracket pattern is lazy, so each group ends at the first closing bracket of any
        // kind, and every such group in the title is removed.
        var stripped = TitleBracketsRegex().Replace(title, string.Empty);
        // The suffix pattern is anchored at the end and applied once. "Song - Remix - HD"
        // therefore loses only " - HD" and keeps " - Remix".
        stripped = TitleSeparatorSuffixRegex().Replace(stripped, string.Empty);
        return stripped.Trim();
    }

    [GeneratedRegex(@"[\(\[\{].*?[\)\]\}]")]
    private static partial Regex TitleBracketsRegex();

    /// <summary>
    /// Matches a run of separator characters followed by one known label (video, lyrics, quality,
    /// live, remix, remaster and similar) that ends the string. A "Live in/at/from" phrase may
    /// extend up to the next separator character.
    /// </summary>
    [GeneratedRegex(
        @"(?:\s*[-–—|/]+\s*)(?:" +
        @"Official\s+(?:Music\s+)?(?:Video|Audio)|" +
        @"(?:Official\s+)?Lyrics?\s+Video|" +
        @"Lyrics?|" +
        @"Audio|" +
        @"Visualizer|" +
        @"HD|Full\s+HD|HQ|4K(?:\s*60FPS)?|" +
        @"VEVO|" +
        @"Clip\s+Officiel|" +
        @"Video\s+Clip|" +
        @"(?:Album|Single|Original)\s+Version|" +
        @"Live(?:\s+(?:Version|in|at|from)\s+[^-–—|/]+)?|" +
        @"Acoustic(?:\s+Version)?|" +
        @"(?:Remix(?:es)?|Mix)|" +
        @"Radio\s+Edit|" +
        @"Extended\s+(?:Mix|Version)|" +
        @"(?:Remaster(?:ed)?|\d{4}\s+Remaster(?:ed)?)|" +
        @"Instrumental(?:\s+Version)?|" +
        @"Cover(?:\s+Version)?|" +
        @"Demo(?:\s+Version)?" +
        @")\s*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex TitleSeparatorSuffixRegex();

    /// <summary>
    /// Both durations must be present. Otherwise this check adds no evidence.
    /// </summary>
    private static void EvaluateDuration(TimeSpan? reqDuration, TimeSpan? candDuration, List<MetadataMatchEvidence> evidence)
    {
        if (!reqDuration.HasValue || !candDuration.HasValue)
        {
            return;
        }

        // The gap is measured in seconds and the limits below are inclusive. A 2.0 s gap still
        // counts as exact, and a 4.0 s gap scores 0.10.
        var diff = Math.Abs((reqDuration.Value - candDuration.Value).TotalSeconds);

        if (diff <= 2.0)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Duration",
                Score: 0.15,
                Reason: $"Dauer stimmt exakt überein (Abweichung: {diff:F1}s)"));
        }
        else if (diff <= 5.0)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Duration",
                Score: 0.10,
                Reason: $"Dauer stimmt gut überein (Abweichung: {diff:F1}s)"));
        }
        else if (diff <= 10.0)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Duration",
                Score: 0.05,
                Reason: $"Dauer stimmt annähernd überein (Abweichung: {diff:F1}s)"));
        }
        else if (diff <= 30.0)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Duration",
                Score: -0.05,
                Reason: $"Dauer weicht ab (Abweichung: {diff:F1}s)"));
        }
        else
        {
            // Gaps over 30 s cost -0.20, enough to cancel out most of an exact title score.
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Duration",
                Score: -0.20,
                Reason: $"Dauer weicht stark ab (Abweichung: {diff:F1}s)"));
        }
    }

    private static void EvaluateAlbum(string? reqAlbum, string? candAlbum, List<MetadataMatchEvidence> evidence)
    {
        if (string.IsNullOrWhiteSpace(reqAlbum) || string.IsNullOrWhiteSpace(candAlbum))
        {
            return;
        }

        // Album text is compared as a whole string only, with no bracket stripping.
        if (string.Equals(reqAlbum, candAlbum, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Album",
                Score: 0.10,
                Reason: $"Exakte Album-Übereinstimmung ('{candAlbum}')"));
        }
        else if (reqAlbum.Contains(candAlbum, StringComparison.OrdinalIgnoreCase) || candAlbum.Contains(reqAlbum, StringComparison.OrdinalIgnoreCase))
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Album",
                Score: 0.05,
                Reason: $"Teilweise Album-Übereinstimmung ('{reqAlbum}' / '{candAlbum}')"));
        }
        else
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Album",
                Score: -0.02,
                Reason: $"Album weicht ab ('{reqAlbum}' vs '{candAlbum}')"));
        }
    }

    private static void EvaluateYear(uint? reqYear, uint? candYear, List<MetadataMatchEvidence> evidence)
    {
        if (!reqYear.HasValue || !candYear.HasValue)
        {
            return;
        }

        // The years are cast to int before subtracting, so a candidate year later than the request
        // does not wrap around as unsigned arithmetic would.
        var yearDiff = Math.Abs((int)reqYear.Value - (int)candYear.Value);

        if (yearDiff == 0)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Year",
                Score: 0.05,
                Reason: $"Exaktes Erscheinungsjahr ({candYear})"));
        }
        else if (yearDiff == 1)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Year",
                Score: 0.02,
                Reason: $"Erscheinungsjahr weicht um 1 Jahr ab ({candYear})"));
        }
        else if (yearDiff > 5)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Year",
                Score: -0.05,
                Reason: $"Erscheinungsjahr weicht deutlich ab ({candYear} vs {reqYear})"));
        }
    }

    /// <summary>
    /// Returns true when the version tags are judged to conflict. `Match` passes this result
    /// through unchanged as the result's conflict flag.
    /// </summary>
    private static bool EvaluateVersionTags(IReadOnlySet<string> reqTags, IReadOnlySet<string> candTags, List<MetadataMatchEvidence> evidence)
    {
        var reqHasTags = reqTags.Count > 0;
        var candHasTags = candTags.Count > 0;

        // Neither side tagged means no evidence and no conflict.
        if (!reqHasTags && !candHasTags)
        {
            return false;
        }

        // A tagged request against an untagged candidate is penalized slightly more (-0.30) than
        // the reverse case (-0.25).
        if (reqHasTags && !candHasTags)
        {
            var tagsStr = string.Join(", ", reqTags);
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Version",
                Score: -0.30,
                Reason: $"Versionskonflikt: Anfrage fordert [{tagsStr}], Kandidat hat keine Versionsangabe"));
            return true;
        }

        if (!reqHasTags && candHasTags)
        {
            var tagsStr = string.Join(", ", candTags);
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Version",
                Score: -0.25,
                Reason: $"Versionskonflikt: Kandidat hat [{tagsStr}], Anfrage hat keine Versionsangabe"));
            return true;
        }

        // The overlap is case-insensitive whatever comparer the sets themselves use. A single
        // shared tag is enough for a +0.10 score with no conflict, even if other tags differ.
        var intersection = reqTags.Intersect(candTags, StringComparer.OrdinalIgnoreCase).ToList();
        if (intersection.Count > 0)
        {
            evidence.Add(new MetadataMatchEvidence(
                Criterion: "Version",
                Score: 0.10,
                Reason: $"Übereinstimmende Versionstags: [{string.Join(", ", intersection)}]"));
            return false;
        }

        var reqTagsStr = string.Join(", ", reqTags);
        var candTagsStr = string.Join(", ", candTags);
        // No shared tag at all while both sides are tagged is treated as a conflict with the
        // larger penalty.
        evidence.Add(new MetadataMatchEvidence(
            Criterion: "Version",
            Score: -0.30,
            Reason: $"Versionskonflikt: Anfrage [{reqTagsStr}] weicht von Kandidat [{candTagsStr}] ab"));
        return true;
    }
}
