/*
 * Contract to detect FFmpeg, optionally given an explicit path, yielding a detection result.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface IFFmpegDetector
{
    Task<FFmpegDetectionResult> DetectFFmpegAsync(
        string explicitPath = null,
        CancellationToken cancellationToken = default);
}
