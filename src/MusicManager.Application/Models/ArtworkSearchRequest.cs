namespace MusicManager.Application.Models;

/// <summary>
/// Deskriptor, mit dem ein Artwork-Provider gesucht wird.
/// </summary>
public sealed record ArtworkSearchRequest(
    string? ReleaseId = null,
    string? ReleaseGroupId = null,
    string? Artist = null,
    string? Album = null,
    string? FallbackThumbnailUrl = null);
