using MusicManager.Domain.Enums;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Domain.Entities;

/// <summary>
/// Zentrale Aggregat-Wurzel der gesamten Anwendung. Abbildung einer Zeile der Tabelle
/// Tracks. Enthält sowohl Metadaten als auch das optionale eingebettete Cover
/// (Artworks) – beides gehört fachlich zum selben Musikstück.
/// </summary>
/// <param name="Id">Eindeutiger, systemgenerierter Identifikator (GUID). (Id)</param>
/// <param name="FilePath">Absoluter physischer Dateipfad. Die Spalte ist in der Tabelle
/// UNIQUE, doppelte Dateipfade sind im Repository zu unterbinden. (FilePath)</param>
/// <param name="Metadata">Metadatenfelder des Tracks. (Title, Artist, AlbumArtist, Album, Composer,
/// Genre, Year, TrackNumber, DiscNumber, ISRC, IsCompilation, TotalTracks, TotalDiscs, Comment)</param>
/// <param name="EmbeddedArtwork">Optional eingebettetes Cover (Artworks BLOB). null,
/// wenn die Datei kein Cover enthält.</param>
/// <param name="Duration">Dauer des Tracks. (Duration, REAL/Sekunden)</param>
/// <param name="Status">Aktueller Verarbeitungsstand. (ProcessingStatus, INTEGER)</param>
/// <param name="DateAdded">Zeitpunkt der Erstregistrierung im UTC-Offset-Format.
/// (DateAdded, TEXT ISO 8601)</param>
/// <param name="DateModified">Auf null setzen, sobald nachweislich weder der File- noch
/// der Cover-Hash übereinstimmen; ansonsten unverändert. (DateModified, TEXT ISO 8601, nullable)</param>
/// <param name="ProviderIdentifiers">Optionale, nicht versiegelte datenbankfreie
/// Freitabelle für zukünftige Datenanbieter-Identifikatoren (z. B. MusicBrainz IDs).</param>
public sealed class Track
{
    public Guid Id { get; }

    public string FilePath { get; set; }

    public TrackMetadata Metadata { get; set; }

    public ArtworkData? EmbeddedArtwork { get; set; }

    public TimeSpan? Duration { get; set; }

    public ProcessingStatus Status { get; set; }

    public DateTimeOffset DateAdded { get; set; }

    public DateTimeOffset? DateModified { get; set; }

    public IReadOnlyDictionary<string, string> ProviderIdentifiers { get; set; }

    public Track(
        Guid id,
        string filePath,
        TrackMetadata? metadata = null,
        ArtworkData? embeddedArtwork = null,
        TimeSpan? duration = null,
        ProcessingStatus status = ProcessingStatus.None,
        DateTimeOffset? dateAdded = null,
        DateTimeOffset? dateModified = null,
        IReadOnlyDictionary<string, string>? providerIdentifiers = null)
    {
        // Null, empty and whitespace-only paths are rejected here; the constructor checks nothing
        // else about the path.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        Id = id;
        FilePath = filePath;
        // An omitted metadata argument becomes an all-null record with IsCompilation false, so
        // Metadata is never null after construction.
        Metadata = metadata ?? new TrackMetadata();
        EmbeddedArtwork = embeddedArtwork;
        Duration = duration;
        Status = status;
        // Without an explicit value, the time of construction in UTC is used. Callers recreating a
        // stored track must pass the stored value, or it is reset.
        DateAdded = dateAdded ?? DateTimeOffset.UtcNow;
        DateModified = dateModified;
        // An omitted dictionary becomes an empty one, so readers can look up keys without a null
        // check.
        ProviderIdentifiers = providerIdentifiers ?? new Dictionary<string, string>();
    }
}
