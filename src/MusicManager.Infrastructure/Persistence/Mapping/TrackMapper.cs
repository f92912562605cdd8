using System.Text.Json;
using MusicManager.Domain.Entities;
using MusicManager.Domain.ValueObjects;
using MusicManager.Infrastructure.Persistence.Entities;

namespace MusicManager.Infrastructure.Persistence.Mapping;

/// <summary>
/// Provides methods for mapping between persistence entities and domain models.
/// </summary>
public static class TrackMapper
{
    public static TrackEntity ToEntity(Track domain)
    {
        ArgumentNullException.ThrowIfNull(domain);

        return new TrackEntity
        {
            Id = domain.Id,
            FilePath = domain.FilePath,
            Title = domain.Metadata.Title,
            Artist = domain.Metadata.Artist,
            AlbumArtist = domain.Metadata.AlbumArtist,
            Album = domain.Metadata.Album,
            Composer = domain.Metadata.Composer,
            Genre = domain.Metadata.Genre,
            Year = domain.Metadata.Year.HasValue ? (int)domain.Metadata.Year.Value : null,
            TrackNumber = domain.Metadata.TrackNumber.HasValue ? (int)domain.Metadata.TrackNumber.Value : null,
            DiscNumber = domain.Metadata.DiscNumber.HasValue ? (int)domain.Metadata.DiscNumber.Value : null,
            Isrc = domain.Metadata.Isrc,
            DurationTicks = domain.Duration?.Ticks,
            Status = (int)domain.Status,
            HasEmbeddedArtwork = domain.EmbeddedArtwork is not null,
            ArtworkMimeType = domain.EmbeddedArtwork?.MimeType,
            DateAdded = domain.DateAdded,
            DateModified = domain.DateModified,
            ProviderIdentifiersJson = domain.ProviderIdentifiers.Count > 0
                ? JsonSerializer.Serialize(domain.ProviderIdentifiers)
                : null
        };
    }

    public static Track ToDomain(TrackEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // This empty map is the result whenever the column is null, blank, "null" JSON or
        // malformed, so every loaded track has a non-null map.
        IReadOnlyDictionary<string, string> providerIdentifiers = new Dictionary<string, string>();

        if (!string.IsNullOrWhiteSpace(entity.ProviderIdentifiersJson))
        {
            try
            {
                Dictionary<string, string>? deserialized =
                    JsonSerializer.Deserialize<Dictionary<string, string>>(entity.ProviderIdentifiersJson);

                if (deserialized is not null)
                {
                    providerIdentifiers = deserialized;
                }
            }
            catch
            {
                // Malformed JSON in one row yields an empty map instead of an exception, so a
                // single bad row does not stop a whole list from loading.
                providerIdentifiers = new Dictionary<string, string>();
            }
        }

        // Only positive stored numbers become unsigned values; zero, negatives and nulls all
        // become null. For example, a stored Year of 0 becomes null, and a TrackNumber of 7
        // becomes 7.
        TrackMetadata metadata = new(
            title: entity.Title,
            artist: entity.Artist,
            albumArtist: entity.AlbumArtist,
            album: entity.Album,
            composer: entity.Composer,
            genre: entity.Genre,
            year: entity.Year is > 0 ? (uint)entity.Year.Value : null,
            trackNumber: entity.TrackNumber is > 0 ? (uint)entity.TrackNumber.Value : null,
            discNumber: entity.DiscNumber is > 0 ? (uint)entity.DiscNumber.Value : null,
            isrc: entity.Isrc);

        // Status is cast back from the stored int as-is, and artwork is null because the row keeps
        // only the flag and MIME type, not the image bytes.
        return new Track(
            id: entity.Id,
            filePath: entity.FilePath,
            metadata: metadata,
            embeddedArtwork: null,
            duration: entity.DurationTicks.HasValue ? TimeSpan.FromTicks(entity.DurationTicks.Value) : null,
            status: (Domain.Enums.ProcessingStatus)entity.Status,
            dateAdded: entity.DateAdded,
            dateModified: entity.DateModified,
            providerIdentifiers: providerIdentifiers);
    }
}
