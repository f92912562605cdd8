/*
 * Defines a cache of artwork data keyed by image URL, with two lookups and one store.
 */
using MusicManager.Domain.ValueObjects;
using System.Diagnostics.CodeAnalysis;

namespace MusicManager.Infrastructure.Artwork
{
    public interface IArtworkCache
    {
        /// <summary>
        /// NotNullWhen(true) tells nullable analysis that the out value is non-null when the call
        /// returns true.
        /// </summary>
        bool TryGet(string imageUrl, [NotNullWhen(true)] out ArtworkData? artworkData);

        bool TryGetValue(string imageUrl, [NotNullWhen(true)] out ArtworkData? artworkData);

        void Set(string imageUrl, ArtworkData artworkData);
    }
}
