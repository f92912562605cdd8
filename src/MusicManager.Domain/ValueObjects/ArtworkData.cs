/*
 * Wraps raw image bytes with an optional MIME type, description and size; only the byte array is
 * required, and no other value is checked.
 */
namespace MusicManager.Domain.ValueObjects;

/// <summary>
/// Artwork data containing image bytes
/// </summary>
public sealed record ArtworkData
{
    public byte[] Data { get; init; }
    public string? MimeType { get; init; }
    public string? Description { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }

    public ArtworkData(
        byte[] data,
        string? mimeType = null,
        string? description = null,
        int? width = null,
        int? height = null)
    {
        // The array is stored as passed, not copied, and record equality compares it by reference
        // rather than by content.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        MimeType = mimeType;
        Description = description;
        Width = width;
        Height = height;
    }
}
