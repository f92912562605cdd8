/*
 * Contract that turns search requests into search terms, normalizes track metadata, and splits an
 * artist string into a primary artist or tokens.
 */
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

public interface IMetadataNormalizer
{
    MetadataSearchTerms CreateSearchTerms(
        MetadataSearchRequest request);

    NormalizedMetadata Normalize(
        TrackMetadata metadata);

    string ExtractPrimaryArtist(
        string artist);

    IReadOnlyList<string> ExtractArtistTokens(
        string artist);
}
