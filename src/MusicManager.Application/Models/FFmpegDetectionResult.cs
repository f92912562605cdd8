/*
 * Reports whether FFmpeg was located: Found sets the path and an optional version with no error
 * details, while NotFound sets only the details and leaves path and version null.
 */
namespace MusicManager.Application.Models;

/// <summary>
/// Resultado da detecção do FFmpeg no sistema.
/// </summary>
public sealed record FFmpegDetectionResult
{
    public bool IsAvailable { get; init; }
    public string? ExecutablePath { get; init; }
    public string? Version { get; init; }
    public string? ErrorDetails { get; init; }

    public static FFmpegDetectionResult Found(string path, string? version) => new()
    {
        IsAvailable = true,
        ExecutablePath = path,
        Version = version
    };

    public static FFmpegDetectionResult NotFound(string? errorDetails) => new()
    {
        IsAvailable = false,
        ErrorDetails = errorDetails
    };
}
