using MusicManager.Domain.Entities;

namespace MusicManager.Application.Models;

/// <summary>
/// Represents the result of resolving and downloading an audio source.
/// </summary>
public sealed record SourceResolutionResult
{
    /// <summary>
    /// Gets a value indicating whether the source was successfully resolved and downloaded.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the resolved audio source with local file path.
    /// </summary>
    public ResolvedAudioSource? Source { get; init; }

    /// <summary>
    /// Gets the error message if resolution failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Creates a successful source resolution result.
    /// </summary>
    /// <param name="source">The successfully resolved audio source.</param>
    public static SourceResolutionResult Success(ResolvedAudioSource source) =>
        new() { IsSuccess = true, Source = source };

    /// <summary>
    /// Creates a failed source resolution result.
    /// </summary>
    /// <param name="errorMessage">The error describing why resolution failed.</param>
    public static SourceResolutionResult Failure(string errorMessage) =>
        new() { IsSuccess = false, ErrorMessage = errorMessage };
}
