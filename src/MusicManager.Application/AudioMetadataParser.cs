/*
 * Two source-generated, case-insensitive patterns for music metadata: one matches a trailing video
 * or quality tag on a title, the other matches separators between artist names.
 */
using System.Text.RegularExpressions;

public partial class AudioMetadataParser
{
    /// <summary>
    /// Anchored at the end, so only a final tag such as " - Official Video" matches.
    /// </summary>
    [GeneratedRegex(@"(?:\s*[-–—|/]+\s*|\s+)(?:Official\s+(?:Music\s+)?(?:Video|Audio)|(?:Official\s+)?Lyrics?\s+Video|Lyrics?|Audio|Visualizer|HD|Full\s+HD|HQ|4K(?:\s*60FPS)?|VEVO|Clip\s+Officiel|Video\s+Clip|(?:Album|Single|Original)\s+Version)\s*$", RegexOptions.IgnoreCase, "fr-FR")]
    private static partial Regex TitleSuffixRegex();

    /// <summary>
    /// The lookarounds stop a bare slash from splitting "AC/DC".
    /// </summary>
    [GeneratedRegex(@"(?:\s*[,;]\s*|\s+[/&]\s*|(?<!\bAC)/(?!\bDC\b)|\s*&\s*|\s*[\(\[]\s*(?:feat\.?|ft\.?|featuring)\s*|\s+(?:feat\.?|ft\.?|featuring|vs\.?|versus|and|[xX])\s+)", RegexOptions.IgnoreCase, "fr-FR")]
    private static partial Regex ArtistSplitRegex();
}
