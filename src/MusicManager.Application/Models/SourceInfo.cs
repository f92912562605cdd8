using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MusicManager.Domain;

namespace MusicManager.Application.Models;

/// <summary>
/// Represents metadata properties about an input source parsed from a URL or local file.
/// </summary>
public sealed record SourceInfo
{
    /// <summary>Gets the normalized source URL or absolute file path.</summary>
    public required string SourceUri { get; init; }

    /// <summary>Gets the inferred source type.</summary>
    public required SourceType SourceType { get; init; }

    /// <summary>Gets the friendly title of the track or video parsed from the source.</summary>
    public string? Title { get; init; }

    /// <summary>Gets the channel name or artist name parsed from the source.</summary>
    public string? ArtistOrUploader { get; init; }

    /// <summary>Gets the duration of the source media, if known.</summary>
    public TimeSpan? Duration { get; init; }

    /// <summary>Gets the direct URL to the track's thumbnail image, if known.</summary>
    public string? ThumbnailUrl { get; init; }

    /// <summary>
    /// Gets embedded raw byte array of album art or thumbnail read directly from local audio file tags, or null if none.
    /// </summary>
    public byte[]? EmbeddedThumbnailBytes { get; init; }

    /// <summary>Gets the MIME type of the thumbnail image (e.g., "image/jpeg", "image/png").</summary>
    public string? MimeType { get; init; }

    /// <summary>Gets the underlying audio properties read directly from file codecs, or null if not applicable.</summary>
    public AudioTechnicalInfo? TechnicalInfo { get; init; }

    /// <summary>Gets the dictionary of platform-specific properties parsed from the source.</summary>
    public IReadOnlyDictionary<string, string> AdditionalProperties { get; init; } = new Dictionary<string, string>();
}
