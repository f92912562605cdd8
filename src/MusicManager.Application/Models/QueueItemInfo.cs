using System;
using System.Diagnostics.CodeAnalysis;
using MusicManager.Domain;

namespace MusicManager.Application.Models;

/// <summary>
/// Immutable representation of a queue item for display/transmission to clients.
/// </summary>
public sealed record QueueItemInfo
{
    /// <summary>Gets the unique identifier of the queue item.</summary>
    public required Guid Id { get; init; }

    /// <summary>Gets the original source string (URL or local path).</summary>
    public required string Source { get; init; }

    /// <summary>Gets the current status.</summary>
    public QueueItemStatus Status { get; init; }

    /// <summary>Gets the current progress percentage (0.0 to 100.0).</summary>
    public double ProgressPercentage { get; init; }

    /// <summary>Gets the conversion speed ratio (e.g., 2.0 means 2x playback speed).</summary>
    public double? SpeedRatio { get; init; }

    /// <summary>Gets a human-readable description of the current operation.</summary>
    public string? CurrentOperation { get; init; }

    /// <summary>Gets the failure error message if the item failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Gets the current mutable metadata title.</summary>
    public string? Title { get; init; }

    /// <summary>Gets the current mutable metadata artist.</summary>
    public string? Artist { get; init; }

    /// <summary>Gets the target output file path.</summary>
    public string? FilePath { get; init; }

    /// <summary>Gets the UTC creation timestamp.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Gets the UTC completion timestamp, or null if not yet finished.</summary>
    public DateTimeOffset? FinishedAt { get; init; }
}
