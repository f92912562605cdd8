using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

/// <summary>
/// The disc of a release that holds the recording; the search lists only the matching track.
/// </summary>
internal sealed record MusicBrainzMediumDto
{
    [JsonPropertyName("position")]
    public int? Position { get; init; }

    [JsonPropertyName("track-count")]
    public int? TrackCount { get; init; }

    [JsonPropertyName("track")]
    public IReadOnlyList<MusicBrainzTrackDto>? Track { get; init; }
}
