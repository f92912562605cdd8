namespace MusicManager.Application.Models;

/// <summary>
/// Represents the result of detecting the external yt-dlp executable.
/// </summary>
public sealed record YtDlpDetectionResult
{
    /// <summary>
    /// Gets a value indicating whether yt-dlp is available.
    /// </summary>
    public required bool IsAvailable { get; init; }

    /// <summary>
    /// Gets the absolute path to the yt-dlp executable.
    /// Null if not found.
    /// </summary>
    public string? ExecutablePath { get; init; }

    /// <summary>
    /// Gets the detected version string of yt-dlp.
    /// Null if not found or invalid.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// Gets a diagnostic message explaining the error, if any.
    /// Null if found successfully.
    /// </summary>
    public string? ErrorDetails { get; init; }
    /// <summary>
    /// Creates a successful yt-dlp detection result.
    /// </summary>
    /// <param name="path">The absolute executable path.</param>
    /// <param name="version">The detected version string.</param>
    /// <returns>A successful detection result.</returns>
    public static YtDlpDetectionResult Found(string path, string version)
    {
        // ErrorDetails is left null, so a found result never carries a diagnostic even if the
        // version string is empty.
        return new YtDlpDetectionResult
        {
            IsAvailable = true,
            ExecutablePath = path,
            Version = version
        };
    }

    /// <summary>
    /// Creates a failed yt-dlp detection result with an error message.
    /// </summary>
    /// <param name="errorDetails">Diagnostic error description.</param>
    /// <returns>A failed detection result.</returns>
    public static YtDlpDetectionResult NotFound(string errorDetails)
    {
        // ExecutablePath and Version stay null here, which lets callers treat a null path as
        // meaning the tool is unavailable.
        return new YtDlpDetectionResult
        {
            IsAvailable = false,
            ErrorDetails = errorDetails
        };
    }
}
