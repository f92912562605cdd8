using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

/// <summary>
/// One credited name; the join phrase (such as " feat. ") follows it in the full credit.
/// </summary>
internal sealed record MusicBrainzArtistCreditDto
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("joinphrase")]
    public string? JoinPhrase { get; init; }
}
