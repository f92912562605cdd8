using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using MusicManager.Application.Abstractions;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Infrastructure.Artwork;

/// <summary>
/// In-memory implementierung des <see cref="IArtworkCache"/>.
/// Speichert Downloads dauerhaft im Arbeitsspeicher, insbesondere hilfreich
/// für häufig aufgerufene Cover von Coverarchive.
/// </summary>
public sealed class InMemoryArtworkCache : IArtworkCache
{
    /// <summary>
    /// Keys are compared exactly, so URLs differing only in letter case are separate entries, as
    /// URL paths can be case-sensitive on the server.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArtworkData> _cache = new(StringComparer.Ordinal);

    /// <inheritdoc/>
    public bool TryGet(string imageUrl, [NotNullWhen(true)] out ArtworkData? artworkData)
    {
        return TryGetValue(imageUrl, out artworkData);
    }

    /// <inheritdoc/>
    public bool TryGetValue(string imageUrl, [NotNullWhen(true)] out ArtworkData? artworkData)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageUrl, nameof(imageUrl));
        return _cache.TryGetValue(imageUrl, out artworkData);
    }

    /// <inheritdoc/>
    public void Set(string imageUrl, ArtworkData artworkData)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageUrl, nameof(imageUrl));
        ArgumentNullException.ThrowIfNull(artworkData, nameof(artworkData));

        // The indexer overwrites, so storing the same URL twice keeps the latest data; entries are
        // never evicted.
        _cache[imageUrl] = artworkData;
    }
}
