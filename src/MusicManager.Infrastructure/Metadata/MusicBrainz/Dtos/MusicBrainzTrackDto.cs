using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

internal sealed record MusicBrainzTrackDto
{
    /// <summary>
    /// The printed track number, a string such as "3" or "A1".
    /// </summary>
    [JsonPropertyName("number")]
    public string? Number { get; init; }
}
