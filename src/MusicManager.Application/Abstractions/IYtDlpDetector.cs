/*
 * Contract to detect yt-dlp, optionally given an explicit path, yielding a detection result.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface IYtDlpDetector
{
    Task<YtDlpDetectionResult> DetectYtDlpAsync(
        string explicitPath = null,
        CancellationToken cancellationToken = default);
}
