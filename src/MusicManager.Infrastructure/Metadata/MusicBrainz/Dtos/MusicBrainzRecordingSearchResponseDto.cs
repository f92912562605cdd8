using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz.Dtos;

/// <summary>
/// Reply of the recording search (recording/?query=...&amp;fmt=json); only the fields the metadata
/// provider reads are mapped.
/// </summary>
internal sealed record MusicBrainzRecordingSearchResponseDto
{
    [JsonPropertyName("recordings")]
    public IReadOnlyList<MusicBrainzRecordingDto>? Recordings { get; init; }
}
