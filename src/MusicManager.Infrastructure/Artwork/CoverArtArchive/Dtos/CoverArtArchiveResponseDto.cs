/*
 * Holds the JSON reply for one release: a release string and its image list, each null when
 * missing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Dtos;

internal sealed record CoverArtArchiveResponseDto
{
    [JsonPropertyName("release")]
    public string? Release { get; init; }

    [JsonPropertyName("images")]
    public IReadOnlyList<CoverArtArchiveImageDto>? Images { get; init; }
}
