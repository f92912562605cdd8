/*
 * Holds the outcome of an artwork search: either a success carrying the found candidates or a
 * failure carrying an error message, with optional warnings in both cases. The constructor is
 * private, so new instances come from the Success and Failure factories.
 */
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Models;

/// <summary>
/// Ergebnis einer Artwork-Suche.
/// </summary>
public sealed record ArtworkSearchResult
{
    public bool IsSuccess { get; init; }

    public IReadOnlyList<ArtworkCandidate> Candidates { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public string? ErrorMessage { get; init; }

    private ArtworkSearchResult(
        bool isSuccess,
        IReadOnlyList<ArtworkCandidate> candidates,
        IReadOnlyList<string> warnings,
        string? errorMessage)
    {
        IsSuccess = isSuccess;
        Candidates = candidates;
        Warnings = warnings;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Rejects a null candidate list with ArgumentNullException; a null warning list becomes an
    /// empty list, and ErrorMessage stays null.
    /// </summary>
    public static ArtworkSearchResult Success(
        IReadOnlyList<ArtworkCandidate> candidates,
        IReadOnlyList<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        return new(
            true,
            candidates,
            warnings ?? [],
            null);
    }

    /// <summary>
    /// A failure always has an empty Candidates list, so callers can iterate it without checking
    /// IsSuccess first; the error message is not validated.
    /// </summary>
    public static ArtworkSearchResult Failure(
        string errorMessage,
        IReadOnlyList<string>? warnings = null) =>
        new(
            false,
            [],
            warnings ?? [],
            errorMessage);
}
