using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

/// <summary>
/// Finds a JavaScript runtime, trying the explicit path first when one is given.
/// </summary>
public interface IJsRuntimeDetector
{
    /// <summary>
    /// A null explicit path means the runtime is looked for without a caller-supplied location.
    /// </summary>
    Task<JsRuntimeDetectionResult> DetectJsRuntimeAsync(
        string explicitPath = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The folder in which the application keeps its own runtime; the detector searches it, and
    /// installing a runtime puts it there.
    /// </summary>
    string BundledRuntimeDirectory { get; }
}
