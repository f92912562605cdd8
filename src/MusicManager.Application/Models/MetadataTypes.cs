/*
 * Search terms with every text field optional, and a normalized form requiring artist, title and
 * album; both carry version tags as a set.
 */
using System.Collections.Generic;

namespace MusicManager.Application.Models;

public sealed record MetadataSearchTerms(
    string? Artist,
    string? Title,
    string? Album,
    string? Isrc,
    uint? Year,
    IReadOnlySet<string> VersionTags);

public sealed record NormalizedMetadata(
    string Artist,
    string Title,
    string Album,
    string? Isrc,
    uint? Year,
    IReadOnlySet<string> VersionTags);
