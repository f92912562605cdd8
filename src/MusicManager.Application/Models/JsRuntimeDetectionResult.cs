/*
 * Reports whether a JavaScript runtime was located, in the same shape as the FFmpeg detection
 * record plus RuntimeType; Found fills type, path and optional version, and NotFound fills only
 * the error details.
 */
namespace MusicManager.Application.Models;

/// <summary>
/// Resultado da detecção de runtime JavaScript (node ou deno) no sistema.
/// </summary>
public sealed record JsRuntimeDetectionResult
{
    public bool IsAvailable { get; init; }
    public string? RuntimeType { get; init; }
    public string? ExecutablePath { get; init; }
    public string? Version { get; init; }
    public string? ErrorDetails { get; init; }

    /// <summary>
    /// Version is nullable, so a runtime can be reported as found without a version string.
    /// </summary>
    public static JsRuntimeDetectionResult Found(string runtimeType, string path, string? version) => new()
    {
        IsAvailable = true,
        RuntimeType = runtimeType,
        ExecutablePath = path,
        Version = version
    };

    public static JsRuntimeDetectionResult NotFound(string? errorDetails) => new()
    {
        IsAvailable = false,
        ErrorDetails = errorDetails
    };
}
