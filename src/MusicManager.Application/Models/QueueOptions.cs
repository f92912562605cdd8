using System.Diagnostics.CodeAnalysis;
using MusicManager.Domain;

namespace MusicManager.Application.Models;

/// <summary>
/// Configuration options governing queue behavior, output directories, and automation flags.
/// </summary>
public sealed record QueueOptions
{
    /// <summary>Gets the maximum concurrent processing workers. Default is 2.</summary>
    public int MaxConcurrency { get; init; } = 2;

    /// <summary>Gets the target output root directory for organized files.</summary>
    public required string TargetOutputDirectory { get; init; }

    /// <summary>Gets the target audio bitrate. Default is MP3 320kbps CBR.</summary>
    public AudioBitrate TargetBitrate { get; init; } = AudioBitrate.Cbr320;

    /// <summary>Gets a value indicating whether to automatically execute web metadata searches. Default is true.</summary>
    public bool AutoSearchMetadata { get; init; } = true;

    /// <summary>Gets a value indicating whether to automatically download and cache artwork bytes. Default is true.</summary>
    public bool AutoDownloadArtwork { get; init; } = true;

    /// <summary>Gets a value indicating whether to automatically embed tags into the output file. Default is true.</summary>
    public bool AutoTag { get; init; } = true;

    /// <summary>Gets the minimum confidence threshold (0.0 to 1.0) required to automatically accept a metadata match. Default is 0.85 (85%).</summary>
    public double MinimumAutoAcceptConfidence { get; init; } = 0.85;
}
