using System.Text.RegularExpressions;

namespace MusicManager.Domain.ValueObjects;

/// <summary>
/// Unveränderliche Metadaten eines Musiktracks, entsprechend einer Zeile der Tabelle
/// Tracks. Alle Felder sind optional; die Tabelle lässt NULL-Werte ausdrücklich zu.
/// Das Feld Artworks wird bewusst NICHT hier abgebildet, sondern separat als
/// ArtworkData im Entity Track geführt, um die Metadaten frei von Rohdaten zu halten.
/// </summary>
/// <param name="Title">Titel des Tracks. (Tabelle: Title)</param>
/// <param name="Artist">Hauptinterpret/Künstler. (Tabelle: Artist)</param>
/// <param name="AlbumArtist">Interpret des Albums (falls abweichend vom Track-Künstler). (AlbumArtist)</param>
/// <param name="Album">Albumname. (Album)</param>
/// <param name="Composer">Komponist/Songwriter. (Composer)</param>
/// <param name="Genre">Musikgenre. (Genre)</param>
/// <param name="Year">Veröffentlichungsjahr. (Year, uint?)</param>
/// <param name="TrackNumber">Titelnummer innerhalb des Albums. (TrackNumber, uint?)</param>
/// <param name="DiscNumber">CD-/Plattennummer bei Mehr-CD-Alben. (DiscNumber, uint?)</param>
/// <param name="Isrc">Eindeutige Industriestandard-Messkennung (ISRC nach ISO 3901). (ISRC)</param>
/// <param name="IsCompilation">true, wenn Album (Sampler), andernfalls false. (IsCompilation)</param>
/// <param name="TotalTracks">Gesamtanzahl Tracks auf dem Album. (TotalTracks, uint?)</param>
/// <param name="TotalDiscs">Gesamtanzahl Discs auf dem Album. (TotalDiscs, uint?)</param>
/// <param name="Comment">Kommentar der Datei. (Comment)</param>
public sealed partial record TrackMetadata
{
    /// <summary>
    /// Years below this bound are rejected as implausible; the upper bound is computed at call
    /// time.
    /// </summary>
    private const uint MinimumPlausibleYear = 1860;

    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? AlbumArtist { get; init; }
    public string? Album { get; init; }
    public string? Composer { get; init; }
    public string? Genre { get; init; }
    public uint? Year { get; init; }
    public uint? TrackNumber { get; init; }
    public uint? DiscNumber { get; init; }
    public string? Isrc { get; init; }
    public bool IsCompilation { get; init; }
    public uint? TotalTracks { get; init; }
    public uint? TotalDiscs { get; init; }
    public string? Comment { get; init; }

    public TrackMetadata(
        string? title = null,
        string? artist = null,
        string? albumArtist = null,
        string? album = null,
        string? composer = null,
        string? genre = null,
        uint? year = null,
        uint? trackNumber = null,
        uint? discNumber = null,
        string? isrc = null,
        bool isCompilation = false,
        uint? totalTracks = null,
        uint? totalDiscs = null,
        string? comment = null)
    {
        // Validation runs before any property is assigned, so a failing argument throws before the
        // object is ever populated.
        ValidateYear(year);
        ValidateIsrc(isrc);
        // Each number is checked against its own total; the name passed in is the one reported in
        // the exception.
        ValidateTotal(trackNumber, totalTracks, nameof(totalTracks));
        ValidateTotal(discNumber, totalDiscs, nameof(totalDiscs));

        Title = title;
        Artist = artist;
        AlbumArtist = albumArtist;
        Album = album;
        Composer = composer;
        Genre = genre;
        Year = year;
        TrackNumber = trackNumber;
        DiscNumber = discNumber;
        Isrc = isrc;
        IsCompilation = isCompilation;
        TotalTracks = totalTracks;
        TotalDiscs = totalDiscs;
        Comment = comment;
    }

    private static void ValidateYear(uint? year)
    {
        if (year is null)
        {
            return;
        }

        // The upper bound follows the current UTC year plus one, so next year's announced releases
        // still pass. In 2025 the accepted range is 1860 to 2026, and the same value can fail in a
        // later year.
        var maxYear = (uint)(DateTime.UtcNow.Year + 1);
        if (year.Value < MinimumPlausibleYear || year.Value > maxYear)
        {
            throw new ArgumentOutOfRangeException(
                nameof(year),
                year.Value,
                $"Das Jahr muss zwischen {MinimumPlausibleYear} und {maxYear} liegen.");
        }
    }

    private static void ValidateTotal(uint? number, uint? total, string totalParamName)
    {
        // If either side is missing there is nothing to compare, so a track number without a
        // total, or a total without a number, is accepted.
        if (number is null || total is null)
        {
            return;
        }

        // Equality is allowed: track 10 of 10 passes, while track 12 with a total of 10 throws and
        // reports 10 as the offending total.
        if (total.Value < number.Value)
        {
            throw new ArgumentOutOfRangeException(
                totalParamName,
                total.Value,
                $"Die Gesamtanzahl darf nicht kleiner als die Nummer ({number.Value}) sein.");
        }
    }

    private static void ValidateIsrc(string? isrc)
    {
        // Both null and the empty string count as "no ISRC"; whitespace-only input is not exempt
        // and fails the pattern below.
        if (string.IsNullOrEmpty(isrc))
        {
            return;
        }

        if (!IsrcPattern().IsMatch(isrc))
        {
            throw new ArgumentException(
                "Der ISRC-Code muss dem Format ISO 3901 entsprechen (12 alphanumerische Zeichen, z. B. 'USRC17607839').",
                nameof(isrc));
        }
    }

    /// <summary>
    /// Two letters, three letters or digits, then seven digits, 12 characters in all. Letters are
    /// accepted in either case and stored unchanged, so "usrc17607839" passes as written.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]{2}[A-Za-z0-9]{3}\d{7}$")]
    private static partial Regex IsrcPattern();
}
