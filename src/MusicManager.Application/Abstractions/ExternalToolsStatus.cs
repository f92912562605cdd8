namespace MusicManager.Application.Abstractions;

/// <summary>
/// Represents the detected state of external system tools.
/// </summary>
public sealed record ExternalToolsStatus
{
    /// <summary>
    /// Gets a value indicating whether FFmpeg is available.
    /// </summary>
    public required bool IsFfmpegAvailable { get; init; }

    /// <summary>
    /// Gets the detected FFmpeg version.
    /// </summary>
    public string? FfmpegVersion { get; init; }

    /// <summary>
    /// Gets the absolute path to the FFmpeg executable.
    /// </summary>
    public string? FfmpegPath { get; init; }

    /// <summary>
    /// Gets any error detail occurring during FFmpeg detection.
    /// </summary>
    public string? FfmpegError { get; init; }

    /// <summary>
    /// Gets a value indicating whether yt-dlp is available.
    /// </summary>
    public required bool IsYtDlpAvailable { get; init; }

    /// <summary>
    /// Gets the detected yt-dlp version.
    /// </summary>
    public string? YtDlpVersion { get; init; }

    /// <summary>
    /// Gets the absolute path to the yt-dlp executable.
    /// </summary>
    public string? YtDlpPath { get; init; }

    /// <summary>
    /// Gets any error detail occurring during yt-dlp detection.
    /// </summary>
    public string? YtDlpError { get; init; }

    /// <summary>
    /// Gets a value indicating whether a JavaScript runtime is available.
    /// </summary>
    public required bool IsJsRuntimeAvailable { get; init; }

    /// <summary>
    /// Gets the detected JS runtime name.
    /// </summary>
    public string? JsRuntimeName { get; init; }

    /// <summary>
    /// Gets the detected JS runtime version.
    /// </summary>
    public string? JsRuntimeVersion { get; init; }

    /// <summary>
    /// Gets the absolute path to the JS runtime executable.
    /// </summary>
    public string? JsRuntimePath { get; init; }

    /// <summary>
    /// Gets any error detail occurring during JS runtime detection.
    /// </summary>
    public string? JsRuntimeError { get; init; }
}
