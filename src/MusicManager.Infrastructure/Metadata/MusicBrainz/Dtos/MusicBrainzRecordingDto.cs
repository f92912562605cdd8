using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

internal sealed record MusicBrainzRecordingDto
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>
    /// Search relevance from 0 to 100.
    /// </summary>
    [JsonPropertyName("score")]
    public int Score { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// Length in milliseconds; null when MusicBrainz does not know it.
    /// </summary>
    [JsonPropertyName("length")]
    public long? Length { get; init; }

    [JsonPropertyName("artist-credit")]
    public IReadOnlyList<MusicBrainzArtistCreditDto>? ArtistCredit { get; init; }

    [JsonPropertyName("isrcs")]
    public IReadOnlyList<string>? Isrcs { get; init; }

    [JsonPropertyName("releases")]
    public IReadOnlyList<MusicBrainzReleaseDto>? Releases { get; init; }
}
