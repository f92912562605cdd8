namespace MusicManager.Infrastructure.Persistence.Entities;

/// <summary>
/// Represents a track entity with metadata and playback information for use in data persistence and retrieval
/// operations.
/// </summary>
/// <remarks>Instances of this class model the structure of a track as stored in a database or transferred
/// between application layers. All properties are mutable to support scenarios such as entity framework mapping or
/// serialization. This class is typically used to represent individual songs or audio recordings within a music
/// library or streaming application.</remarks>
public sealed class TrackEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// Defaults to an empty string so the required path column is never null on a new instance.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    public string? Title { get; set; }

    public string? Artist { get; set; }

    public string? AlbumArtist { get; set; }

    public string? Album { get; set; }

    public string? Composer { get; set; }

    public string? Genre { get; set; }

    /// <summary>
    /// Year, track and disc numbers are nullable ints; the mapper treats values of zero or below as
    /// missing.
    /// </summary>
    public int? Year { get; set; }

    public int? TrackNumber { get; set; }

    public int? DiscNumber { get; set; }

    public string? Isrc { get; set; }

    /// <summary>
    /// Duration is stored as TimeSpan ticks, so 3 minutes is 1,800,000,000 ticks.
    /// </summary>
    public long? DurationTicks { get; set; }

    public int Status { get; set; }

    /// <summary>
    /// Records only whether artwork existed, together with its MIME type; no image bytes are kept.
    /// </summary>
    public bool HasEmbeddedArtwork { get; set; }

    public string? ArtworkMimeType { get; set; }

    public DateTimeOffset DateAdded { get; set; }

    public DateTimeOffset? DateModified { get; set; }

    /// <summary>
    /// Provider identifiers as a JSON object of string keys to string values, or null when there
    /// are none.
    /// </summary>
    public string? ProviderIdentifiersJson { get; set; }
}
