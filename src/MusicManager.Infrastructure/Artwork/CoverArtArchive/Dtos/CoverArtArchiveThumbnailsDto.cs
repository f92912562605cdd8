/*
 * Maps a thumbnails JSON object of image URLs onto nullable strings, one per size key.
 */
using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Dtos;

internal sealed record CoverArtArchiveThumbnailsDto
{
    /// <summary>
    /// Keys that start with digits are not valid C# names, so the attribute binds them.
    /// </summary>
    [JsonPropertyName("250")]
    public string? Size250 { get; init; }

    [JsonPropertyName("500")]
    public string? Size500 { get; init; }

    [JsonPropertyName("1200")]
    public string? Size1200 { get; init; }

    [JsonPropertyName("small")]
    public string? Small { get; init; }

    [JsonPropertyName("large")]
    public string? Large { get; init; }
}
