using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Models;

/// <summary>
/// Represents the user's application preferences and configuration.
/// </summary>
public sealed record UserSettings
{
    /// <summary>
    /// Gets the target directory where converted MP3 files will be saved.
    /// </summary>
    public string TargetOutputDirectory { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "MusicManager");

    /// <summary>
    /// Gets the target bitrate for mp3 encoding.
    /// </summary>
    public AudioBitrate TargetBitrate { get; init; } = AudioBitrate.Cbr320;

    /// <summary>
    /// Gets the naming pattern for output MP3 files.
    /// Supports variables like {Artist}, {Title}, {Album}, {FileName}, {Year}.
    /// </summary>
    public string FilenamePattern { get; init; } = "{Artist} - {Title}";

    /// <summary>
    /// Gets a value indicating whether existing files should be overwritten.
    /// </summary>
    public bool OverwriteExistingFiles { get; init; }

    /// <summary>
    /// Gets the preferred cover art image dimension in pixels (e.g., 300, 500).
    /// </summary>
    public int PreferredArtworkSize { get; init; } = 500;

    /// <summary>
    /// Gets a value indicating whether the application should automatically query metadata providers.
    /// </summary>
    public bool AutoSearchMetadata { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether the application should automatically download high-fidelity cover art.
    /// </summary>
    public bool AutoDownloadArtwork { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether the application should automatically write metadata and artwork tags to MP3 files.
    /// </summary>
    public bool AutoTag { get; init; } = true;

    /// <summary>
    /// Gets the minimum match confidence score required for an automatic metadata or artwork match to be accepted.
    /// </summary>
    public double MinimumAutoAcceptConfidence { get; init; } = 0.85;

    /// <summary>
    /// Gets the maximum number of concurrent conversion tasks allowed in the queue.
    /// </summary>
    public int MaxQueueConcurrency { get; init; } = 2;

    /// <summary>
    /// Gets a value indicating whether SSL certificate validation should be bypassed for external tool downloads.
    /// </summary>
    public bool SkipSslCertificateValidationForDownloads { get; init; }
}
