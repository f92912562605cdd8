/*
 * Turns raw track metadata into cleaned search fields. Version tags are gathered first from the
 * raw title and album. Then platform noise is stripped from the artist and title, typographic
 * punctuation and whitespace are normalized in the text fields, and the ISRC is uppercased, while
 * the year passes through unchanged. Artist tokenizing runs the same artist cleaner before
 * splitting on collaboration separators. All helpers are static and keep no state between calls.
 */
using System.Text.RegularExpressions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Services;

/// <summary>
/// Normalizes extracted track metadata (cleans up YouTube noise, artifacts, and non-standard punctuation)
/// to maximize the precision of search queries for official reference platforms.
/// </summary>
public sealed partial class MetadataNormalizer : IMetadataNormalizer
{
    /// <summary>
    /// Every pattern is tested against each input and every match adds its tag, so one title can
    /// yield several tags, such as "Live" and "Acoustic".
    /// </summary>
    private static readonly (string Tag, Regex Pattern)[] VersionPatterns =
    [
        ("Live", VersionLiveRegex()),
        ("Acoustic", VersionAcousticRegex()),
        ("Remix", VersionRemixRegex()),
        ("Radio Edit", VersionRadioEditRegex()),
        ("Extended Mix", VersionExtendedMixRegex()),
        ("Remastered", VersionRemasteredRegex()),
        ("Instrumental", VersionInstrumentalRegex()),
        ("Cover", VersionCoverRegex()),
        ("Demo", VersionDemoRegex()),
    ];

    /// <summary>
    /// Only the request's OriginalMetadata is read, and Normalize's fields are copied one-to-one
    /// into the result.
    /// </summary>
    public MetadataSearchTerms CreateSearchTerms(MetadataSearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        TrackMetadata metadata = request.OriginalMetadata;
        NormalizedMetadata normalized = Normalize(metadata);

        return new MetadataSearchTerms(
            normalized.Artist,
            normalized.Title,
            normalized.Album,
            normalized.Isrc,
            normalized.Year,
            normalized.VersionTags);
    }

    public NormalizedMetadata Normalize(TrackMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        // The case-insensitive set stores a tag found in both the title and the album only once.
        HashSet<string> versionTags = new(StringComparer.OrdinalIgnoreCase);
        
        // Tags are read from the raw strings before cleaning, so the noise removal below cannot
        // change which tags are found, and the artist is never scanned.
        ExtractVersionTags(metadata.Title, versionTags);
        ExtractVersionTags(metadata.Album, versionTags);

        // Each cleaner returns null instead of an empty string when the input is blank or nothing
        // is left after cleaning.
        string? cleanArtist = CleanArtist(metadata.Artist);
        string? cleanTitle = CleanTitle(metadata.Title);
        string? cleanAlbum = CleanAlbum(metadata.Album);
        string? cleanIsrc = CleanIsrc(metadata.Isrc);

        return new NormalizedMetadata(
            cleanArtist,
            cleanTitle,
            cleanAlbum,
            cleanIsrc,
            metadata.Year,
            versionTags);
    }

    /// <summary>
    /// Splits an artist string into a list of individual artist tokens (splitting on commas, ampersands,
    /// feat., featuring, ft., vs, and collaborating artist markers like 'x' and 'X').
    /// </summary>
    public static IReadOnlyList<string> ExtractArtistTokens(string? artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
        {
            return [];
        }

        // Topic and VEVO suffixes are removed before splitting, so "Artist A & Artist B - Topic"
        // yields "Artist A" and "Artist B".
        string? cleanStr = CleanArtist(artist);
        if (string.IsNullOrWhiteSpace(cleanStr))
        {
            return [];
        }

        string[] parts = ArtistSplitRegex().Split(cleanStr);
        List<string> tokens = [];

        foreach (string part in parts)
        {
            // The trim drops bracket and quote remnants left by the split, e.g. "A (feat. B)"
            // splits into "A" and "B)", and the trim turns the second part into "B".
            string cleaned = NormalizeWhitespaceAndPunctuation(part).Trim(' ', '\t', '\r', '\n', '(', ')', '[', ']', '{', '}', '"', '\'');
            if (!string.IsNullOrWhiteSpace(cleaned))
            {
                tokens.Add(cleaned);
            }
        }

        // cleanStr cannot be blank here, so the fallback returns the whole cleaned string when
        // every part trims to nothing, e.g. "()" returns ["()"].
        return tokens.Count > 0 ? tokens : string.IsNullOrWhiteSpace(cleanStr) ? [] : [cleanStr];
    }

    /// <summary>
    /// Extracts the primary artist from a collaboration string (returns the first artist token).
    /// </summary>
    public static string? ExtractPrimaryArtist(string? artist)
    {
        IReadOnlyList<string> tokens = ExtractArtistTokens(artist);
        // Returns null for null or blank input, or when cleaning leaves nothing.
        return tokens.Count > 0 ? tokens[0] : null;
    }

    /// <summary>
    /// These explicit interface members forward to the static versions, so callers holding an
    /// instance and static callers get the same results.
    /// </summary>
    string? IMetadataNormalizer.ExtractPrimaryArtist(string? artist) => ExtractPrimaryArtist(artist);

    IReadOnlyList<string> IMetadataNormalizer.ExtractArtistTokens(string? artist) => ExtractArtistTokens(artist);

    private static void ExtractVersionTags(string? text, HashSet<string> tags)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        foreach ((string tag, Regex pattern) in VersionPatterns)
        {
            if (pattern.IsMatch(text))
            {
                tags.Add(tag);
            }
        }
    }

    private static string? CleanArtist(string? artist)
    {
        if (string.IsNullOrWhiteSpace(artist))
        {
            return null;
        }

        string cleaned = artist;

        // Remove YouTube topic and vevo artifacts
        cleaned = TopicSuffixRegex().Replace(cleaned, string.Empty);
        // VEVO is removed after whitespace or when glued to a letter or digit, so "ArtistVEVO"
        // becomes "Artist", but a bare "VEVO" stays.
        cleaned = VevoSuffixRegex().Replace(cleaned, string.Empty);

        // Normalize whitespace and common typographic apostrophes/quotes to standard ASCII equivalents
        cleaned = NormalizeWhitespaceAndPunctuation(cleaned);

        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string? CleanTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        // The steps run in order, e.g. "Song - Official Video [HD]" loses "[HD]", then "- Official
        // Video", giving "Song", and "Song HD 4K" loses " 4K" in the suffix step and " HD" in the
        // trailing step.
        string cleaned = title;

        // Remove common YouTube noise blocks in brackets/parentheses
        cleaned = BracketedNoiseRegex().Replace(cleaned, string.Empty);

        // Remove separator-prepended noise tags (e.g., "- Official Video")
        cleaned = SeparatorNoiseSuffixRegex().Replace(cleaned, string.Empty);

        // Remove trailing artifact tokens like "HD", "4K", "VEVO" when standalone without separators
        cleaned = TrailingNoiseTokenRegex().Replace(cleaned, string.Empty);

        // Normalize whitespace and typographic punctuation
        cleaned = NormalizeWhitespaceAndPunctuation(cleaned);

        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string? CleanAlbum(string? album)
    {
        if (string.IsNullOrWhiteSpace(album))
        {
            return null;
        }

        // The album only gets punctuation and whitespace normalization, so version words such as
        // "Remastered" stay in it.
        string cleaned = NormalizeWhitespaceAndPunctuation(album);
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string? CleanIsrc(string? isrc)
    {
        if (string.IsNullOrWhiteSpace(isrc))
        {
            return null;
        }

        // The ISRC is only trimmed and uppercased, and its format is not checked.
        return isrc.Trim().ToUpperInvariant();
    }

    private static string NormalizeWhitespaceAndPunctuation(string text)
    {
        text = text.Replace('’', '\'').Replace('‘', '\'').Replace('`', '\'').Replace('´', '\'')
                   .Replace('“', '"').Replace('”', '"').Replace('«', '"').Replace('»', '"')
                   .Replace('–', '-').Replace('—', '-').Replace('−', '-');

        // Runs of any whitespace collapse to one space, e.g. "A \t  B" becomes "A B".
        return MultipleWhitespaceRegex().Replace(text, " ").Trim();
    }

    /// <summary>
    /// The closing word boundary keeps "Lively" from matching, while "Live" and "Live at Wembley"
    /// both match.
    /// </summary>
    [GeneratedRegex(@"\bLive(\s+(at|in|from|version)\b|\b)", RegexOptions.IgnoreCase)]
    private static partial Regex VersionLiveRegex();

    [GeneratedRegex(@"\bAcoustic(\s+Version)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionAcousticRegex();

    /// <summary>
    /// The lookbehind, checked right before "Mix", keeps "Extended Mix" out of the Remix tag, but
    /// any other word before "Mix" (for example "Club Mix") counts as a remix.
    /// </summary>
    [GeneratedRegex(@"\b(Remix(es)?|(?:\b\w+\s+)*(?<!Extended\s+)Mix)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRemixRegex();

    [GeneratedRegex(@"\bRadio\s+Edit\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRadioEditRegex();

    /// <summary>
    /// "Extended Version" also maps to the "Extended Mix" tag.
    /// </summary>
    [GeneratedRegex(@"\bExtended\s+(Mix|Version)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionExtendedMixRegex();

    /// <summary>
    /// Matches "Remaster", "Remastered 2011" and "2009 Remastered".
    /// </summary>
    [GeneratedRegex(@"\b(Remaster(ed)?(\s+\d{4})?|\d{4}\s+Remaster(ed)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRemasteredRegex();

    [GeneratedRegex(@"\bInstrumental(\s+Version)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionInstrumentalRegex();

    [GeneratedRegex(@"\bCover(\s+Version)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionCoverRegex();

    [GeneratedRegex(@"\bDemo(\s+Version)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionDemoRegex();

    /// <summary>
    /// Removes only a bracket whose whole content is one noise phrase, so "(Live at Wembley)"
    /// stays, and the opening and closing bracket kinds need not match.
    /// </summary>
    [GeneratedRegex(@"[\(\[\{]\s*(?:Official\s+(?:Music\s+)?(?:Video|Audio)|(?:Official\s+)?Lyrics?\s+Video|Lyrics?|Audio|Visualizer|HD|Full\s+HD|HQ|4K(?:\s*60FPS)?|VEVO|Explicit|Clean|Clip\s+Officiel|Video\s+Clip|(?:Album|Single|Original)\s+Version)\s*[\)\]\}]", RegexOptions.IgnoreCase)]
    private static partial Regex BracketedNoiseRegex();

    /// <summary>
    /// The phrase must end the string and follow a dash, pipe or slash run, or just whitespace, so
    /// "Song Lyrics" becomes "Song". Explicit and Clean are removed only in brackets.
    /// </summary>
    [GeneratedRegex(@"(?:\s*[-–—|/]+\s*|\s+)(?:Official\s+(?:Music\s+)?(?:Video|Audio)|(?:Official\s+)?Lyrics?\s+Video|Lyrics?|Audio|Visualizer|HD|Full\s+HD|HQ|4K(?:\s*60FPS)?|VEVO|Clip\s+Officiel|Video\s+Clip|(?:Album|Single|Original)\s+Version)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex SeparatorNoiseSuffixRegex();

    /// <summary>
    /// Word separators need whitespace on both sides, so "Xander" or "Anderson" stay whole. A bare
    /// slash splits except between "AC" and "DC", so "AC/DC" stays one token. "and" is also a
    /// separator.
    /// </summary>
    [GeneratedRegex(@"(?:\s*[,;]\s*|\s+[/&]\s*|(?<!\bAC)/(?!\bDC\b)|\s*&\s*|\s*[\(\[]\s*(?:feat\.?|ft\.?|featuring)\s*|\s+(?:feat\.?|ft\.?|featuring|vs\.?|versus|and|[xX])\s+)", RegexOptions.IgnoreCase)]
    private static partial Regex ArtistSplitRegex();

    /// <summary>
    /// Anchored at the end, so it removes at most one token per call.
    /// </summary>
    [GeneratedRegex(@"\s+(?:HD|4K|VEVO)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex TrailingNoiseTokenRegex();

    /// <summary>
    /// Strips both "Artist - Topic" and "Artist Topic".
    /// </summary>
    [GeneratedRegex(@"(?:\s*[-–—]\s*Topic\s*$|\s+Topic\s*$)", RegexOptions.IgnoreCase)]
    private static partial Regex TopicSuffixRegex();

    [GeneratedRegex(@"(?:\s+VEVO$|(?<=[A-Za-z0-9])VEVO$)", RegexOptions.IgnoreCase)]
    private static partial Regex VevoSuffixRegex();

    /// <summary>
    /// Matches tabs and newlines too, not only spaces.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex MultipleWhitespaceRegex();
}
