/*
 * Records the outcome of loading a track. The private constructor routes creation through Success
 * and Failure, so the success flag is paired with either a track or an error message.
 */
using MusicManager.Domain.Entities;
using System;

namespace MusicManager.Application.Models;

public sealed record TrackLoadResult
{
    public bool IsSuccess { get; init; }
    public Track?     Track { get; init; }
    public string?    ErrorMessage { get; init; }

    private TrackLoadResult(bool isSuccess, Track? track, string? errorMessage)
    {
        IsSuccess   = isSuccess;
        Track       = track;
        ErrorMessage= errorMessage;
    }

    /// <summary>
    /// Throws ArgumentNullException on a null track before the result is built.
    /// </summary>
    public static TrackLoadResult Success(Track track) =>
        new(true, track ?? throw new ArgumentNullException(nameof(track)), null);

    public static TrackLoadResult Failure(string errorMessage) =>
        new(false, null, errorMessage);
}
