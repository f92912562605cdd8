using System;
using System.Collections.Generic;
using MusicManager.Domain.Entities;

namespace MusicManager.Application.Models;

/// <summary>
/// Represents the completion result of a track processing job.
/// </summary>
public sealed record TrackProcessingResult
{
    /// <summary>
    /// Gets a value indicating whether the processing job completed successfully.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the processed track when the job completed successfully.
    /// </summary>
    public Track? Track { get; init; }

    /// <summary>
    /// Gets the error message when the job failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the non-fatal warnings generated during processing.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Creates a successful processing result.
    /// </summary>
    /// <param name="track">The resulting track.</param>
    /// <param name="warnings">Optional warnings generated during processing.</param>
    public static TrackProcessingResult Success(
        Track track,
        IReadOnlyList<string>? warnings = null) =>
        new()
        {
            IsSuccess = true,
            Track = track,
            Warnings = warnings ?? Array.Empty<string>()
        };

    /// <summary>
    /// Creates a failed processing result.
    /// </summary>
    /// <param name="errorMessage">The failure reason.</param>
    /// <param name="warnings">Optional warnings generated before failure.</param>
    public static TrackProcessingResult Failure(
        string errorMessage,
        IReadOnlyList<string>? warnings = null) =>
        new()
        {
            IsSuccess = false,
            ErrorMessage = errorMessage,
            Warnings = warnings ?? Array.Empty<string>()
        };
}
