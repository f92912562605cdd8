/*
 * Declares how to check the status of external tools and how to download and install ffmpeg,
 * yt-dlp and a JS runtime. Each install reports optional double progress and returns a
 * ToolInstallResult.
 */
namespace MusicManager.Application.Abstractions;

public interface IExternalToolService
{
    Task<ExternalToolsStatus> CheckToolsStatusAsync(
        CancellationToken cancellationToken = default);

    Task<ToolInstallResult> DownloadAndInstallFfmpegAsync(
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default);

    Task<ToolInstallResult> DownloadAndInstallYtDlpAsync(
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default);

    Task<ToolInstallResult> DownloadAndInstallJsRuntimeAsync(
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default);
}
