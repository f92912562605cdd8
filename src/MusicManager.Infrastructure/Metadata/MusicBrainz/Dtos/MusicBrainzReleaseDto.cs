using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

internal sealed record MusicBrainzReleaseDto
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// "YYYY-MM-DD", or only "YYYY" or "YYYY-MM" when the day or month is unknown.
    /// </summary>
    [JsonPropertyName("date")]
    public string? Date { get; init; }

    [JsonPropertyName("media")]
    public IReadOnlyList<MusicBrainzMediumDto>? Media { get; init; }
}
