/*
 * Maps one entry of the image list in a Cover Art Archive release response. The provider reads
 * Image, Front, Back, Approved and Types to classify and score it. Missing boolean fields
 * deserialize as false and a missing types array as null.
 */
using System.Text.Json.Serialization;
using MusicManager.Infrastructure.Artwork.CoverArtArchive.Converters;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Dtos;

/// <summary>
/// DTO für einzelnes Bild in der CoverArtArchive API-Antwort.
/// </summary>
internal sealed record CoverArtArchiveImageDto
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; init; }

    [JsonPropertyName("image")]
    public string Image { get; init; }

    [JsonPropertyName("front")]
    public bool Front { get; init; }

    [JsonPropertyName("back")]
    public bool Back { get; init; }

    [JsonPropertyName("approved")]
    public bool Approved { get; init; }

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }

    [JsonPropertyName("types")]
    public IReadOnlyList<string>? Types { get; init; }

    [JsonPropertyName("thumbnails")]
    public CoverArtArchiveThumbnailsDto? Thumbnails { get; init; }
}
