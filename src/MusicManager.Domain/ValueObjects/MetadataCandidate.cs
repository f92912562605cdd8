/*
 * Pairs a TrackMetadata proposal with the provider that offered it and a confidence between 0.0
 * and 1.0 inclusive, plus an optional source reference, duration and provider-specific
 * identifiers.
 */
namespace MusicManager.Domain.ValueObjects;

/// <summary>
/// Alternative metadata candidate from a provider
/// </summary>
public sealed record MetadataCandidate
{
    public TrackMetadata Metadata { get; init; }
    public string Provider { get; init; }
    public double Confidence { get; init; }
    public string? SourceReference { get; init; }
    public TimeSpan? Duration { get; init; }
    public IReadOnlyDictionary<string, string> ProviderIdentifiers { get; init; }

    public MetadataCandidate(
        TrackMetadata metadata,
        string provider,
        double confidence,
        string? sourceReference = null,
        TimeSpan? duration = null,
        IReadOnlyDictionary<string, string>? providerIdentifiers = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        
        if (confidence is < 0.0 or > 1.0)
            throw new ArgumentOutOfRangeException(nameof(confidence), confidence, "Confidence muss zwischen 0.0 und 1.0 liegen.");

        Metadata = metadata;
        Provider = provider;
        Confidence = confidence;
        SourceReference = sourceReference;
        Duration = duration;
        // A missing identifier map is replaced with an empty dictionary, so after this constructor
        // ProviderIdentifiers is not null and callers can enumerate it or look up keys without a
        // null check.
        ProviderIdentifiers = providerIdentifiers ?? new Dictionary<string, string>();
    }
}
