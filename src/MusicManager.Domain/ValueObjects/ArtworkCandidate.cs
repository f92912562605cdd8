/*
 * Holds one artwork offer from a provider as an immutable record, with the constructor ensuring
 * that provider and URL are non-blank, any given size is non-negative and confidence lies between
 * 0.0 and 1.0.
 */
namespace MusicManager.Domain.ValueObjects;

/// <summary>
/// Artwork candidate from a provider
/// </summary>
public sealed record ArtworkCandidate
{
    public string Provider { get; init; }
    public string Url { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public string? ReleaseId { get; init; }
    public string? Type { get; init; }
    public double Confidence { get; init; }

    public ArtworkCandidate(
        string provider,
        string url,
        int? width = null,
        int? height = null,
        string? releaseId = null,
        string? type = null,
        double confidence = 0.0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        
        // A null width or height means the size is unknown and is accepted; zero is also allowed,
        // and only values below zero throw.
        if (width.HasValue && width.Value < 0)
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width darf nicht negativ sein.");
        if (height.HasValue && height.Value < 0)
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height darf nicht negativ sein.");
        // Both ends are inclusive: 0.0 and 1.0 pass, 1.01 throws.
        if (confidence is < 0.0 or > 1.0)
            throw new ArgumentOutOfRangeException(nameof(confidence), confidence, "Confidence muss zwischen 0.0 und 1.0 liegen.");

        Provider = provider;
        Url = url;
        Width = width;
        Height = height;
        ReleaseId = releaseId;
        Type = type;
        Confidence = confidence;
    }
}
