/*
 * Downloads and installs yt-dlp, ffmpeg and the QuickJS runtime into per-user folders, and reports
 * their availability through the three injected detectors. Each install streams an HTTP response
 * into a uniquely named temporary file in the target folder while reporting progress on a 0–100
 * scale. It then moves the file into place and asks the matching detector to run the installed
 * path. ffmpeg arrives as a zip from which only ffmpeg.exe is extracted, while ffmpeg and QuickJS
 * each try a second source when the first fails. Caller cancellation deletes the temporary file
 * and rethrows, and every other exception becomes a failed ToolInstallResult with a German
 * message.
 */
using System.IO.Compression;
using MusicManager.Application.Abstractions;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Models;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// Detects and installs external audio/download tools (ffmpeg, yt-dlp).
/// </summary>
public sealed class ExternalToolService : IExternalToolService
{
    /// <summary>
    /// Sole source for yt-dlp; unlike ffmpeg and QuickJS there is no second candidate, so one
    /// failed request ends the install.
    /// </summary>
    private const string YtDlpDownloadUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
    private const string QuickJsDownloadUrl = "https://github.com/quickjs-ng/quickjs/releases/latest/download/qjs-windows-x86_64.exe";
    /// <summary>
    /// Second QuickJS candidate, also compared against in the install loop to decide that a
    /// non-runnable download is final instead of trying again.
    /// </summary>
    private const string QuickJsFallbackDownloadUrl = "https://github.com/quickjs-ng/quickjs/releases/latest/download/qjs-windows-x86.exe";
    /// <summary>
    /// ffmpeg candidates are tried in this order, and each must be a zip holding an entry whose
    /// file name is ffmpeg.exe.
    /// </summary>
    private const string FFmpegDownloadUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
    private const string FFmpegFallbackDownloadUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/latest/download/ffmpeg-master-latest-win64-gpl.zip";

    private readonly IFFmpegDetector _ffmpegDetector;
    private readonly IYtDlpDetector _ytDlpDetector;
    private readonly IJsRuntimeDetector _jsRuntimeDetector;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Optional; every log call goes through the null-conditional operator, so a missing logger
    /// only silences logging.
    /// </summary>
    private readonly ILogger<ExternalToolService>? _logger;
    private readonly string _installDirectory;
    private readonly string _ffmpegInstallDirectory;

    /// <summary>
    /// Only the two required detectors and the HttpClient throw on null; the folders are resolved
    /// here but created only when an install runs.
    /// </summary>
    public ExternalToolService(
        IFFmpegDetector ffmpegDetector,
        IYtDlpDetector ytDlpDetector,
        HttpClient httpClient,
        ILogger<ExternalToolService>? logger = null,
        string? installDirectory = null,
        IJsRuntimeDetector? jsRuntimeDetector = null,
        string? ffmpegInstallDirectory = null)
    {
        _ffmpegDetector = ffmpegDetector ?? throw new ArgumentNullException(nameof(ffmpegDetector));
        _ytDlpDetector = ytDlpDetector ?? throw new ArgumentNullException(nameof(ytDlpDetector));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger;
        // The QuickJS install folder is later read from this detector's BundledRuntimeDirectory,
        // so the installer writes where the detector is configured to look.
        _jsRuntimeDetector = jsRuntimeDetector ?? new JsRuntimeDetector();
        _installDirectory = installDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MusicManager",
            "yt-dlp");
        _ffmpegInstallDirectory = ffmpegInstallDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MusicManager",
            "ffmpeg");
    }

    /// <summary>
    /// Runs the three detections one after another and copies their fields into one status object;
    /// an exception from any detector propagates, since nothing is caught here.
    /// </summary>
    public async Task<ExternalToolsStatus> CheckToolsStatusAsync(CancellationToken cancellationToken = default)
    {
        FFmpegDetectionResult ffmpegResult = await _ffmpegDetector.DetectFFmpegAsync(null, cancellationToken).ConfigureAwait(false);
        YtDlpDetectionResult ytDlpResult = await _ytDlpDetector.DetectYtDlpAsync(null, cancellationToken).ConfigureAwait(false);
        JsRuntimeDetectionResult jsRuntimeResult = await _jsRuntimeDetector.DetectJsRuntimeAsync(null, cancellationToken).ConfigureAwait(false);

        return new ExternalToolsStatus
        {
            IsFfmpegAvailable = ffmpegResult.IsAvailable,
            FfmpegVersion = ffmpegResult.Version,
            FfmpegPath = ffmpegResult.ExecutablePath,
            FfmpegError = ffmpegResult.ErrorDetails,
            IsYtDlpAvailable = ytDlpResult.IsAvailable,
            YtDlpVersion = ytDlpResult.Version,
            YtDlpPath = ytDlpResult.ExecutablePath,
            YtDlpError = ytDlpResult.ErrorDetails,
            IsJsRuntimeAvailable = jsRuntimeResult.IsAvailable,
            JsRuntimeName = jsRuntimeResult.RuntimeType,
            JsRuntimeVersion = jsRuntimeResult.Version,
            JsRuntimePath = jsRuntimeResult.ExecutablePath,
            JsRuntimeError = jsRuntimeResult.ErrorDetails
        };
    }

    public async Task<ToolInstallResult> DownloadAndInstallYtDlpAsync(
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string installDir = _installDirectory;
        string targetFile = Path.Combine(installDir, "yt-dlp.exe");
        // The temporary file sits in the install folder itself, so the final Move or Replace is a
        // rename within one folder, and the GUID name keeps concurrent runs from sharing a file.
        string tempFile = Path.Combine(installDir, $"yt-dlp_{Guid.NewGuid():N}.tmp");

        try
        {
            if (!Directory.Exists(installDir))
            {
                Directory.CreateDirectory(installDir);
            }

            // Progress for yt-dlp is 5 before the request, 5–95 while bytes arrive, 95 after
            // writing, and 100 once the file is in place but before verification.
            progress?.Report(5);

            // ResponseHeadersRead returns once headers arrive, so the body is read as a stream and
            // progress can follow it.
            using var response = await _httpClient.GetAsync(
                YtDlpDownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the general catch turns into
            // a network error message.
            response.EnsureSuccessStatusCode();

            // -1 when the server sends no Content-Length; then the loop reports nothing and
            // progress jumps from 5 straight to 95.
            long totalBytes = response.Content.Headers.ContentLength ?? -1L;

            // Both streams are disposed at the end of this block, so the temporary file is closed
            // before it is renamed below.
            await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var fileStream = new FileStream(
                tempFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true))
            {
                var buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                    totalRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        // Example: 30 of 60 MB read gives 5 + 0.5 × 90 = 50.
                        double percent = 5 + (totalRead / (double)totalBytes) * 90;
                        // The cap keeps progress at 95 if more bytes arrive than Content-Length
                        // announced.
                        progress?.Report(Math.Min(95, percent));
                    }
                }
            }

            progress?.Report(95);

            // File.Replace needs an existing destination and File.Move without overwrite throws if
            // one exists, hence the two branches.
            if (File.Exists(targetFile))
            {
                File.Replace(tempFile, targetFile, destinationBackupFileName: null);
            }
            else
            {
                File.Move(tempFile, targetFile);
            }

            progress?.Report(100);

            // Verify the installed executable is usable.
            var result = await _ytDlpDetector.DetectYtDlpAsync(targetFile, cancellationToken).ConfigureAwait(false);
            // The check is aimed at the freshly written path; on failure the downloaded file stays
            // in place and only a message is returned.
            if (result.IsAvailable)
            {
                return ToolInstallResult.Success();
            }

            return ToolInstallResult.Failure(
                result.ErrorDetails ?? "yt-dlp.exe wurde heruntergeladen, konnte aber nicht ausgeführt werden.",
                isCertificateError: false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation from the caller's token lands here; a cancellation not tied to
            // that token, such as a TaskCanceledException from the HttpClient, goes to the general
            // catch instead.
            DeleteTempFile(tempFile);
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to download and install yt-dlp from {Url}.", YtDlpDownloadUrl);
            DeleteTempFile(tempFile);
            // Logged once with the URL, then classified so the caller can tell certificate
            // problems apart from other failures.
            return ToolInstallResult.Failure(BuildErrorMessage(ex), IsCertificateError(ex));
        }
    }

    public async Task<ToolInstallResult> DownloadAndInstallFfmpegAsync(
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string installDir = _ffmpegInstallDirectory;
        string targetFile = Path.Combine(installDir, "ffmpeg.exe");
        // The zip lives beside the target and is deleted on every exit path, including after a
        // successful install.
        string tempZip = Path.Combine(installDir, $"ffmpeg_{Guid.NewGuid():N}.zip");

        try
        {
            if (!Directory.Exists(installDir))
            {
                Directory.CreateDirectory(installDir);
            }

            // Progress for ffmpeg is 2 at start, 5–85 while downloading, 87 before extraction, 90
            // after it, and 100 only when verification succeeds.
            progress?.Report(2);

            // Download ffmpeg archive trying a primary mirror and a fallback mirror.
            string? downloadUrl = null;
            Exception? lastDownloadError = null;

            // The first candidate that downloads completely breaks the loop; a failed one deletes
            // its partial zip and the next is tried, while cancellation skips this catch and
            // leaves the method.
            foreach (string candidate in new[] { FFmpegDownloadUrl, FFmpegFallbackDownloadUrl })
            {
                try
                {
                    using var response = await _httpClient.GetAsync(
                        candidate,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    await using (var fileStream = new FileStream(
                        tempZip,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 65536,
                        useAsync: true))
                    {
                        var buffer = new byte[65536];
                        long totalRead = 0;
                        int bytesRead;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                            totalRead += bytesRead;

                            if (totalBytes > 0)
                            {
                                // Dividing by the larger of announced and read bytes keeps the
                                // ratio at or below 1; example: 40 of 80 MB gives 5 + 0.5 × 80 =
                                // 45.
                                double percent = 5 + (totalRead / (double)Math.Max(totalBytes, totalRead)) * 80;
                                progress?.Report(Math.Min(85, percent));
                            }
                        }
                    }

                    // Used only as the success marker for the check after the loop.
                    downloadUrl = candidate;
                    progress?.Report(85);
                    break;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    lastDownloadError = ex;
                    _logger?.LogWarning(ex, "ffmpeg download from {Url} failed, trying fallback…", candidate);
                    DeleteTempFile(tempZip);
                }
            }

            // Here both candidates threw, so lastDownloadError holds the second candidate's
            // exception.
            if (downloadUrl is null)
            {
                DeleteTempFile(tempZip);
                return ToolInstallResult.Failure(lastDownloadError is not null ? BuildErrorMessage(lastDownloadError) : "Alle Download-Mirrors sind fehlgeschlagen.", IsCertificateError(lastDownloadError!));
            }

            progress?.Report(87);

            // Locate ffmpeg.exe in the archive and extract it
            bool extracted;
            // Matching on Name ignores folders inside the archive, so the first ffmpeg.exe at any
            // depth is written directly to targetFile, replacing any earlier install.
            using (ZipArchive archive = ZipFile.OpenRead(tempZip))
            {
                ZipArchiveEntry? ffmpegEntry = archive.Entries
                    .FirstOrDefault(e => e.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase));

                // Captured inside the using block so the archive is closed before the zip is
                // deleted below.
                extracted = ffmpegEntry is not null;
                ffmpegEntry?.ExtractToFile(targetFile, overwrite: true);
            }

            if (!extracted)
            {
                DeleteTempFile(tempZip);
                return ToolInstallResult.Failure("ffmpeg.exe wurde im Archiv nicht gefunden.");
            }

            progress?.Report(90);

            // Verification runs before the zip is deleted, and the zip is removed whatever the
            // outcome.
            var result = await _ffmpegDetector.DetectFFmpegAsync(targetFile, cancellationToken).ConfigureAwait(false);

            DeleteTempFile(tempZip);

            if (result.IsAvailable)
            {
                progress?.Report(100);
                return ToolInstallResult.Success();
            }

            // The extracted ffmpeg.exe stays in place even when it cannot be run.
            return ToolInstallResult.Failure(
                result.ErrorDetails ?? "ffmpeg.exe wurde heruntergeladen, konnte aber nicht ausgeführt werden.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            DeleteTempFile(tempZip);
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to download and install ffmpeg.");
            DeleteTempFile(tempZip);
            // Also receives extraction errors such as an unreadable archive; unlike the yt-dlp
            // path, no certificate classification is made.
            return ToolInstallResult.Failure("ffmpeg-Installation fehlgeschlagen: " + ex.Message);
        }
    }

    public async Task<ToolInstallResult> DownloadAndInstallJsRuntimeAsync(
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        string installDir = _jsRuntimeDetector.BundledRuntimeDirectory;
        string targetFile = Path.Combine(installDir, "qjs.exe");
        string tempFile = Path.Combine(installDir, $"qjs_{Guid.NewGuid():N}.tmp");

        try
        {
            if (!Directory.Exists(installDir))
            {
                Directory.CreateDirectory(installDir);
            }

            progress?.Report(5);

            // Try the official x86_64 build first, then fall back to the x86 build if the primary
            // download fails or the downloaded build does not run here.
            Exception? lastDownloadError = null;

            // Unlike the ffmpeg loop, a candidate that downloads but fails verification also moves
            // on to the next one, except for the last.
            foreach (string candidate in new[] { QuickJsDownloadUrl, QuickJsFallbackDownloadUrl })
            {
                try
                {
                    using var response = await _httpClient.GetAsync(
                        candidate,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    long totalBytes = response.Content.Headers.ContentLength ?? -1L;

                    await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    await using (var fileStream = new FileStream(
                        tempFile,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 81920,
                        useAsync: true))
                    {
                        var buffer = new byte[81920];
                        long totalRead = 0;
                        int bytesRead;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
                            totalRead += bytesRead;

                            if (totalBytes > 0)
                            {
                                double percent = 5 + (totalRead / (double)totalBytes) * 90;
                                progress?.Report(Math.Min(95, percent));
                            }
                        }
                    }

                    progress?.Report(95);

                    // When the second candidate runs after a non-runnable first download, this
                    // Replace overwrites that first qjs.exe.
                    if (File.Exists(targetFile))
                    {
                        File.Replace(tempFile, targetFile, destinationBackupFileName: null);
                    }
                    else
                    {
                        File.Move(tempFile, targetFile);
                    }

                    progress?.Report(100);

                    // Verify the installed executable is usable.
                    var result = await _jsRuntimeDetector.DetectJsRuntimeAsync(targetFile, cancellationToken).ConfigureAwait(false);
                    if (result.IsAvailable)
                    {
                        return ToolInstallResult.Success();
                    }

                    // The first candidate's file stays as qjs.exe until the second candidate
                    // replaces it.
                    if (candidate != QuickJsFallbackDownloadUrl)
                    {
                        continue;
                    }

                    return ToolInstallResult.Failure(
                        result.ErrorDetails ?? "Die QuickJS-Runtime (qjs.exe) wurde heruntergeladen, konnte aber nicht ausgeführt werden.",
                        isCertificateError: false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    lastDownloadError = ex;
                    _logger?.LogWarning(ex, "QuickJS download from {Url} failed, trying fallback…", candidate);
                    DeleteTempFile(tempFile);
                }
            }

            // Reached only when the last candidate threw, so lastDownloadError is set and its
            // certificate status decides the flag.
            return ToolInstallResult.Failure(
                lastDownloadError is not null ? BuildErrorMessage(lastDownloadError) : "Download der QuickJS-Runtime fehlgeschlagen.",
                lastDownloadError is not null && IsCertificateError(lastDownloadError));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            DeleteTempFile(tempFile);
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to download and install QuickJS JS runtime.");
            DeleteTempFile(tempFile);
            return ToolInstallResult.Failure("QuickJS-Installation fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// File.Exists returns false for null, so null paths are ignored, and delete errors are
    /// swallowed so cleanup cannot replace the exception being handled.
    /// </summary>
    private static void DeleteTempFile(string? tempFile)
    {
        if (File.Exists(tempFile))
        {
            try { File.Delete(tempFile); } catch { /* best effort cleanup */ }
        }
    }

    /// <summary>
    /// Walks the exception and each InnerException; an AuthenticationException anywhere, or a
    /// message containing any of the four keywords ignoring case, returns true. Example: an
    /// HttpRequestException wrapping an AuthenticationException is true on the second step, and a
    /// null argument returns false without looping.
    /// </summary>
    private static bool IsCertificateError(Exception ex)
    {
        Exception? current = ex;
        while (current is not null)
        {
            if (current is System.Security.Authentication.AuthenticationException)
            {
                return true;
            }

            string? message = current.Message;
            if (!string.IsNullOrEmpty(message) &&
                (message.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("SSPI", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("TLS", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            current = current.InnerException;
        }

        return false;
    }

    /// <summary>
    /// Checks run in a fixed order: certificate problems first, then request or cancellation
    /// exceptions, then a generic message, so an HTTP error whose message contains a keyword is
    /// reported as a certificate error.
    /// </summary>
    private static string BuildErrorMessage(Exception ex)
    {
        if (IsCertificateError(ex))
        {
            return "SSL-Zertifikatsfehler beim Herunterladen von yt-dlp.exe (z. B. \"unable to get local issuer certificate\"). " +
                   "Das deutet meist auf eine SSL-Überwachung/Prüfung durch eine Firewall, Antivirus-Software oder einen Firmen-Proxy hin, " +
                   "oder auf veraltete Root-Zertifikate auf diesem Computer. Mögliche Lösungen: Windows Update ausführen (aktualisiert die Root-Zertifikate), " +
                   "die Netzwerk-/Sicherheitssoftware prüfen, oder yt-dlp.exe manuell von https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe herunterladen " +
                   "und unter %LOCALAPPDATA%\\MusicManager\\yt-dlp\\yt-dlp.exe ablegen. (Technische Details: " + ex.Message + ")";
        }

        // Only the outer exception type is tested here, unlike the chain walk in
        // IsCertificateError; a failed status code from EnsureSuccessStatusCode lands in this
        // branch.
        if (ex is HttpRequestException || ex is TaskCanceledException)
        {
            return "Netzwerkfehler beim Herunterladen von yt-dlp.exe: " + ex.Message +
                   " Bitte prüfe deine Internetverbindung und eventuelle Proxy-/Firewall-Einstellungen.";
        }

        return "Installation fehlgeschlagen: " + ex.Message;
    }
}
