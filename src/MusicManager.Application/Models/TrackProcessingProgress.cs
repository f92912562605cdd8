using MusicManager.Domain.Enums;

namespace MusicManager.Application.Models;

/// <summary>
/// Represents the current progress of a track processing job.
/// </summary>
public sealed record TrackProcessingProgress
{
    /// <summary>
    /// Gets the current processing status.
    /// </summary>
    public QueueItemStatus Status { get; init; }

    /// <summary>
    /// Gets the current completion percentage in the 0-100 range when known.
    /// </summary>
    public double? OverallPercentage { get; init; }

    /// <summary>
    /// Gets a short description of the active processing step when available.
    /// </summary>
    public string? CurrentOperation { get; init; }
}
