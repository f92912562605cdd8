/*
 * Records for a metadata lookup: a request built from the existing track tags plus optional
 * duration, source path and search terms, and a result that callers create through the Success and
 * Failure factories.
 */
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Models;

public sealed record MetadataSearchRequest(
    TrackMetadata OriginalMetadata,
    TimeSpan? Duration = null,
    string? SourceFilePath = null,
    MetadataSearchTerms? SearchTerms = null);

public sealed record MetadataSearchResult
{
    public bool IsSuccess { get; init; }
    public IReadOnlyList<MetadataCandidate> Candidates { get; init; } = Array.Empty<MetadataCandidate>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Kept private so the factories decide IsSuccess together with whether ErrorMessage is null or
    /// set.
    /// </summary>
    private MetadataSearchResult(bool isSuccess, IReadOnlyList<MetadataCandidate> candidates, IReadOnlyList<string> warnings, string? errorMessage)
    {
        IsSuccess = isSuccess;
        Candidates = candidates;
        Warnings = warnings;
        ErrorMessage = errorMessage;
    }

    public static MetadataSearchResult Success(IReadOnlyList<MetadataCandidate> candidates, IReadOnlyList<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // A null warnings list becomes an empty array, so consumers can enumerate Warnings without
        // null checks.
        return new MetadataSearchResult(true, candidates, warnings ?? Array.Empty<string>(), null);
    }

    /// <summary>
    /// A failure carries an empty candidate list alongside its message.
    /// </summary>
    public static MetadataSearchResult Failure(string errorMessage, IReadOnlyList<string>? warnings = null)
        => new(false, Array.Empty<MetadataCandidate>(), warnings ?? Array.Empty<string>(), errorMessage);
}
