using System.Text.RegularExpressions;
using MusicManager.Application.Interfaces;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Services;

public partial class TitleCleaningService : ITitleCleaningService
{
    // Regex pour retirer UNIQUEMENT les parenthèses/crochets contenant des infos inutiles
    [GeneratedRegex(@"[\(\[\{]\s*(?:Official\s+(?:Music\s+)?(?:Video|Audio)|(?:Official\s+)?Lyrics?\s+Video|Lyrics?|Audio|Visualizer|HD|Full\s+HD|HQ|4K(?:\s*60FPS)?|VEVO|Explicit|Clean|Clip\s+Officiel|Video\s+Clip|(?:Album|Single|Original)\s+Version)\s*[\)\]\}]", RegexOptions.IgnoreCase)]
    private static partial Regex VideoTitleDecorationRegex();

    [GeneratedRegex(@"\bInstrumental(\s+Version)?\b", RegexOptions.IgnoreCase)]
    internal static partial Regex InstrumentalRegex();

    [GeneratedRegex(@"\bCover(\s+Version)?\b", RegexOptions.IgnoreCase)]
    internal static partial Regex CoverRegex();

    [GeneratedRegex(@"\bDemo(\s+Version)?\b", RegexOptions.IgnoreCase)]
    internal static partial Regex DemoRegex();

    // Mots-clés "bannis" qui sont tout seuls à la fin (ex: "Title Official")
    private static readonly string[] JunkSuffixes = 
        ["Official Video", "Official Audio", "Lyric Video", "Music Video", "(Clean Bandit)"];

    public CleaningResult CleanDefault(string title)
    {
        var cleaned = title.Trim();

        var usedFallback = false;

        // 1. Retirer les parenthèses spécifiques (Official Video, Lyrics, etc.)
        cleaned = VideoTitleDecorationRegex().Replace(cleaned, "").Trim();
        cleaned = NormalizeSpaces(cleaned);

        // 2. Supprimer les suffixes qu'on a laissés tout seuls
        foreach (var junk in JunkSuffixes)
        {
            // "Title - Official Video" -> "Title"
            // "Title Official Video" -> "Title"
            if (cleaned.EndsWith(junk, StringComparison.OrdinalIgnoreCase))
            {
                // The range cuts exactly the matched suffix length. EndsWith ignores case, so
                // "title official video" also loses 14 characters.
                cleaned = cleaned[..^junk.Length].Trim();
                
                // Nettoyage des tirets résiduels : "Title -" -> "Title"
                cleaned = cleaned.Trim(' ', '-', '|', ':', '_');
            }
        }

        // Normalisation des espaces
        cleaned = NormalizeSpaces(cleaned);

        // When stripping removes everything, for example an input of only "(Official Video)" or
        // "official video", the trimmed original is restored and flagged, so a non-blank title
        // never comes back empty.
        if (string.IsNullOrWhiteSpace(cleaned) && !string.IsNullOrWhiteSpace(title))
        {
            cleaned = title.Trim();
            usedFallback = true;
        }

        return (cleaned, usedFallback);
    }

    public CleaningResult CleanKeepCommon(string title)
    {
        // The usedFallback flag from the default pass is passed through in both branches.
        var (cleaned, usedFallback) = CleanDefault(title);
        
        var lower = cleaned.ToLowerInvariant();

        // Context-Aware Logic :
        // Parfois "Official Video" se retrouve sans parenthèses (ex: "Title Official Video").
        // Si on a perdu la protection des parenthèses, on veut garder les infos vitales.
        
        // 1. Eurovision : "Country - Song"
        bool hasEurovisionSeparator = lower.Contains(" - ") || lower.Contains(" – ") || lower.Contains(" | ") || lower.Contains(" : ");
        
        // 3. Version Variée
        bool hasImportantVersion = 
            lower.Contains("ballet") || 
            lower.Contains("instrumental") || 
            lower.Contains("acoustic");

        // 4. Intent Linguistique (Cover...)
        bool coverIntent = Regex.IsMatch(lower, @"^cover\s+");

        // 5. Ressemblance RADIO / Anime / Game ("Feat.")
        bool hasFeaturing = lower.Contains(" feat.") || lower.Contains(" ft.") || lower.Contains(" featuring");
        // These are plain substring tests, so "op." also matches inside words such as "stop." and
        // "ending" matches inside "pending".
        bool anime = lower.Contains("op.") || lower.Contains(" ed.") || lower.Contains("opening") || lower.Contains("ending");
        bool hasTvSize = lower.Contains("tv size");

        // 6. Nom d'artiste seul (Court & Aéré) : "Stromae (Album)"
        // Si on enlève Album, il reste "Stromae"
        var words = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty cleaned title has zero words and counts as short.
        bool isShortName = words.Length <= 2;

        // Any single signal keeps the whole trimmed input title, not the cleaned one. Because two
        // words or fewer also counts, a short result such as an artist name keeps its original
        // form.
        if (hasEurovisionSeparator || hasImportantVersion || coverIntent || hasFeaturing || anime || isShortName || hasTvSize)
        {
            // Si on a décidé de garder, on retourne la version non nettoyée
            return (title.Trim(), usedFallback);
        }

        // Sinon le titre nettoyé suffit.
        return (cleaned, usedFallback);
    }

    public CleaningResult CleanSafe(string title)
    {
        // This returns the input as-is apart from trimming and never reports a fallback.
        return (title.Trim(), false);
    }

    private static string NormalizeSpaces(string text)
    {
        // Collapses any run of whitespace, including tabs and newlines, into one space. For
        // example "A \t  B" becomes "A B".
        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}
