/*
 * Turns http and https URLs into local audio files by running the yt-dlp executable found by the
 * detector. ResolveAudioSourceAsync first calls GetSourceInfoAsync, which runs yt-dlp with
 * --dump-json and parses title, artist, duration and thumbnail. It then runs a second yt-dlp
 * process that downloads the best audio into a uniquely named temp file and reports percentages
 * parsed from its output. Both runs share an argument prefix built by the settings, JS runtime and
 * ffmpeg helpers, each of which falls back to a default when its service is absent or fails.
 * Cancellation kills the process tree and, for downloads, deletes partial temp files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;

namespace MusicManager.Infrastructure.Sources;

/// <summary>
/// Provides web media URL resolution using yt-dlp to extract audio streams (YouTube, SoundCloud, etc.).
/// </summary>
public sealed partial class WebMediaSourceProvider : ISourceProvider
{
    /// <summary>
    /// Only the yt-dlp detector is required; the other services are optional, and their absence
    /// just drops or defaults the matching command-line argument.
    /// </summary>
    private readonly IYtDlpDetector _detector;
    private readonly IJsRuntimeDetector? _jsRuntimeDetector;
    private readonly IFFmpegDetector? _ffmpegDetector;
    private readonly ISettingsService? _settingsService;
    private readonly ILogger<WebMediaSourceProvider>? _logger;

    public string ProviderId => "WebMedia";

    public int Priority => 50;

    public WebMediaSourceProvider(IYtDlpDetector detector, ILogger<WebMediaSourceProvider>? logger = null, ISettingsService? settingsService = null, IJsRuntimeDetector? jsRuntimeDetector = null, IFFmpegDetector? ffmpegDetector = null)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _logger = logger;
        _settingsService = settingsService;
        _jsRuntimeDetector = jsRuntimeDetector;
        _ffmpegDetector = ffmpegDetector;
    }

    /// <summary>
    /// Adds --no-check-certificate only when the user setting asks for it; a missing settings
    /// service or any exception while loading, cancellation included, yields no argument.
    /// </summary>
    private async Task<string> GetCertificateArgumentAsync(CancellationToken cancellationToken)
    {
        if (_settingsService is null) return string.Empty;
        try
        {
            var settings = await _settingsService.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            return settings.SkipSslCertificateValidationForDownloads ? "--no-check-certificate " : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the --js-runtimes argument: a detected runtime is pinned with its executable path,
    /// otherwise yt-dlp is given a list of runtime names to try. Each argument helper ends with a
    /// space so the results can be concatenated directly.
    /// </summary>
    private async Task<string> GetJsRuntimeArgumentAsync(CancellationToken cancellationToken)
    {
        if (_jsRuntimeDetector != null)
        {
            try
            {
                var runtimeResult = await _jsRuntimeDetector.DetectJsRuntimeAsync(null, cancellationToken).ConfigureAwait(false);
                if (runtimeResult.IsAvailable && !string.IsNullOrWhiteSpace(runtimeResult.ExecutablePath))
                {
                    // Maps the detector's runtime name case-insensitively onto yt-dlp's
                    // identifiers, e.g. "Node.js" becomes node; a null or unknown name also
                    // becomes node.
                    string runtime = runtimeResult.RuntimeType?.ToLowerInvariant() switch
                    {
                        "node.js" or "node" => "node",
                        "deno" => "deno",
                        "quickjs" or "qjs" => "quickjs",
                        "bun" => "bun",
                        _ => "node"
                    };
                    // Example: a QuickJS detection at /opt/qjs/qjs yields --js-runtimes
                    // quickjs:"/opt/qjs/qjs" followed by a space.
                    return $"--js-runtimes {runtime}:\"{runtimeResult.ExecutablePath}\" ";
                }
            }
            catch
            {
                // Fall through to default if detection fails
            }
        }
        // Reached when no detector is set, nothing usable is found or detection throws.
        return "--js-runtimes node,deno,quickjs,bun ";
    }

    /// <summary>
    /// The executable path is cut to its directory, e.g. /usr/local/bin/ffmpeg becomes
    /// --ffmpeg-location "/usr/local/bin"; without a usable detection no argument is added.
    /// </summary>
    private async Task<string> GetFFmpegLocationArgumentAsync(CancellationToken cancellationToken)
    {
        if (_ffmpegDetector != null)
        {
            try
            {
                var result = await _ffmpegDetector.DetectFFmpegAsync(null, cancellationToken).ConfigureAwait(false);
                if (result.IsAvailable && !string.IsNullOrWhiteSpace(result.ExecutablePath))
                {
                    string? dir = Path.GetDirectoryName(result.ExecutablePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return $"--ffmpeg-location \"{dir}\" ";
                    }
                }
            }
            catch
            {
                // Ignore detection failures
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The error classifiers below scan yt-dlp's stderr for case-insensitive substrings; they only
    /// decide which message BuildFailureMessage produces.
    /// </summary>
    private static bool IsCertificateError(string stderr)
    {
        return stderr.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("handshake", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsForbiddenError(string stderr)
    {
        return stderr.Contains("HTTP Error 403", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("403: Forbidden", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("Forbidden", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsJsRuntimeError(string stderr)
    {
        return stderr.Contains("JavaScript runtime", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("JS interpreter", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("No supported JavaScript runtime", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("signature deciphering", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("n challenge solving failed", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("JS Challenge Providers", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("js-runtimes", StringComparison.OrdinalIgnoreCase) ||
               stderr.Contains("Cannot find JS engine", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks one user-facing German message by checking for certificate, then forbidden, then
    /// JavaScript runtime errors, with the first match winning, and appends the raw stderr as
    /// technical details. Example: stderr containing "HTTP Error 403" but none of the certificate,
    /// SSL, TLS or handshake text gets the forbidden message. Anything unmatched falls through to a
    /// generic message with the exit code.
    /// </summary>
    private static string BuildFailureMessage(int exitCode, string stderr)
    {
        if (IsCertificateError(stderr))
        {
            return "SSL-Zertifikatsfehler beim Zugriff auf die Quelle (z. B. \"unable to get local issuer certificate\"). " +
                   "Das deutet meist auf eine SSL-Überwachung durch eine Firewall/Antivirus-Software oder einen Firmen-Proxy hin. " +
                   "Du kannst in den Einstellungen unter \"Externe Hilfsprogramme\" die Option \"Zertifikatsprüfung überspringen\" aktivieren, falls du dieser Netzwerkumgebung vertraust (reduziert die Sicherheit). " +
                   "Technische Details: " + stderr;
        }

        if (IsForbiddenError(stderr))
        {
            return "YouTube-Zugriff verweigert (HTTP 403 Forbidden). YouTube hat den Download für diesen Web-Client blockiert. " +
                   "Stelle sicher, dass die JavaScript-Engine (QuickJS) in den Einstellungen installiert ist. Technische Details: " + stderr;
        }

        if (IsJsRuntimeError(stderr))
        {
            return "JavaScript-Laufzeitumgebung erforderlich: YouTube erfordert für diesen Titel die Ausführung von JavaScript (z. B. zur Signatur-Entschlüsselung / n-Challenge). " +
                   "Bitte installiere Node.js (von https://nodejs.org) oder installiere QuickJS mit einem Klick in den Einstellungen. " +
                   "Technische Details: " + stderr;
        }

        return $"Media-Download fehlgeschlagen (Code {exitCode}): {stderr}";
    }

    /// <summary>
    /// Accepts any absolute http or https URL after trimming, whatever the site; whether yt-dlp
    /// supports the page only shows when it runs.
    /// </summary>
    public bool CanHandle(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        return Uri.TryCreate(source.Trim(), UriKind.Absolute, out var uri) &&
               (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fetches metadata without downloading. If yt-dlp is missing, the result carries the URL and a
    /// title taken from its last path segment, e.g. a URL ending in /a/song.mp3 gives song.mp3. Any
    /// other failure returns the URL alone, with no title.
    /// </summary>
    public async Task<SourceInfo> GetSourceInfoAsync(string source, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var detection = await _detector.DetectYtDlpAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!detection.IsAvailable || string.IsNullOrEmpty(detection.ExecutablePath))
        {
            return new SourceInfo
            {
                SourceUri = source,
                SourceType = SourceType.RemoteUrl,
                Title = Path.GetFileName(source)
            };
        }

        try
        {
            string certArg = await GetCertificateArgumentAsync(cancellationToken).ConfigureAwait(false);
            string jsRuntimeArg = await GetJsRuntimeArgumentAsync(cancellationToken).ConfigureAwait(false);
            string ffmpegArg = await GetFFmpegLocationArgumentAsync(cancellationToken).ConfigureAwait(false);

            var startInfo = new ProcessStartInfo
            {
                FileName = detection.ExecutablePath,
                Arguments = $"{certArg}{jsRuntimeArg}{ffmpegArg}--extractor-args \"youtube:player_client=android,web,ios\" --dump-json --no-playlist --no-warnings -- \"{EscapeUrlArgument(source)}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            // Read standard output and standard error
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            _ = process.StandardError.ReadToEndAsync(cancellationToken);

            try
            {
                // Output is already being drained while this waits, so a large JSON dump cannot
                // fill the pipe buffer and leave yt-dlp blocked.
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // On cancellation the whole process tree is killed so yt-dlp and any child
                        // processes stop; errors from killing an already exiting process are
                        // ignored, and the cancellation is rethrown.
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                    // Ignore cleanup exceptions
                }
                throw;
            }

            string stdout = await stdoutTask.ConfigureAwait(false);

            // Only a zero exit code with non-blank output is parsed; a non-zero exit falls through
            // to the minimal result below without logging.
            if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
            {
                return ParseSourceInfoJson(source, stdout);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to extract source info via yt-dlp for '{Source}'.", source);
        }

        return new SourceInfo
        {
            SourceUri = source,
            SourceType = SourceType.RemoteUrl
        };
    }

    /// <summary>
    /// Downloads the audio for a URL and returns the temp file path together with metadata. The
    /// metadata lookup runs first as its own yt-dlp process, and the argument helpers are then
    /// evaluated again for the download run.
    /// </summary>
    public async Task<SourceResolutionResult> ResolveAudioSourceAsync(
        string source,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var detection = await _detector.DetectYtDlpAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!detection.IsAvailable || string.IsNullOrEmpty(detection.ExecutablePath))
        {
            // Unlike GetSourceInfoAsync, a missing yt-dlp is a failure here, using the detector's
            // error details when it has any.
            return SourceResolutionResult.Failure(detection.ErrorDetails ?? "yt-dlp is not available on this system.");
        }

        var info = await GetSourceInfoAsync(source, cancellationToken).ConfigureAwait(false);

        // A fresh GUID per call gives an output template like musicmanager_dl_<32 hex
        // digits>.%(ext)s in the temp folder; yt-dlp fills in the extension, and the prefix is
        // later used to find or delete every file this run wrote.
        string runId = Guid.NewGuid().ToString("N");
        string tempTemplate = Path.Combine(Path.GetTempPath(), $"musicmanager_dl_{runId}.%(ext)s");
        string tempPrefix = $"musicmanager_dl_{runId}";

        string certArg = await GetCertificateArgumentAsync(cancellationToken).ConfigureAwait(false);
        string jsRuntimeArg = await GetJsRuntimeArgumentAsync(cancellationToken).ConfigureAwait(false);
        string ffmpegArg = await GetFFmpegLocationArgumentAsync(cancellationToken).ConfigureAwait(false);

        // -f "ba/b" asks for the best audio-only format and falls back to the best combined
        // format; --newline puts each progress update on its own line so the output handler sees
        // it, and -- ends option parsing before the URL.
        var startInfo = new ProcessStartInfo
        {
            FileName = detection.ExecutablePath,
            Arguments = $"{certArg}{jsRuntimeArg}{ffmpegArg}--extractor-args \"youtube:player_client=android,web,ios\" -f \"ba/b\" --no-playlist --newline -o \"{tempTemplate}\" -- \"{EscapeUrlArgument(source)}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        var stderrBuilder = new StringBuilder();

        // Runs for each stdout line; a line such as "[download]  42.5% of 3.10MiB" reports 42.5 to
        // the progress sink, parsed with the invariant culture so the decimal point is read the
        // same under any locale.
        process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                var match = ProgressRegex().Match(e.Data);
                if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var pct))
                {
                    progress?.Report(pct);
                }
            }
        };

        // stderr is collected in full so a non-zero exit can be classified and reported.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                stderrBuilder.AppendLine(e.Data);
            }
        };

        try
        {
            process.Start();
            // Asynchronous line reading is started after Start and before the wait, so the
            // handlers above receive every line.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Ignore cleanup exceptions
            }
            // Partial downloads matching the run prefix are removed before the cancellation
            // propagates.
            CleanupTempFiles(tempPrefix);
            throw;
        }

        // A failed run removes its temp files and returns a failure whose message comes from
        // BuildFailureMessage rather than throwing.
        if (process.ExitCode != 0)
        {
            CleanupTempFiles(tempPrefix);
            string stderr = stderrBuilder.ToString().Trim();
            _logger?.LogError("yt-dlp download failed with code {Code}: {Error}", process.ExitCode, stderr);
            return SourceResolutionResult.Failure(BuildFailureMessage(process.ExitCode, stderr));
        }

        // Find the written file
        var tempFiles = Directory.GetFiles(Path.GetTempPath(), tempPrefix + ".*");
        // An exit code of zero with no matching file still counts as failure.
        if (tempFiles.Length == 0)
        {
            return SourceResolutionResult.Failure("Download finished but target audio file was not found.");
        }

        // Prefer audio extensions over thumbnails (.webp, .jpg, .png)
        string actualFile = tempFiles.FirstOrDefault(f => AudioExtensions.Contains(Path.GetExtension(f))) ?? tempFiles[0];
        // isTemporaryFile marks the file as living in the temp folder; it is not deleted here on
        // success.
        var resolved = new ResolvedAudioSource(actualFile, info, isTemporaryFile: true);
        // The metadata from the first yt-dlp run is attached even when that run failed, in which
        // case it holds only the source URL.
        return SourceResolutionResult.Success(resolved);
    }

    /// <summary>
    /// Reads only top-level string and number properties of the yt-dlp JSON and ignores the rest;
    /// malformed JSON returns the same URL-only result as other failures.
    /// </summary>
    private static SourceInfo ParseSourceInfoJson(string source, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            string? title = null;
            if (root.TryGetProperty("title", out var titleElem) && titleElem.ValueKind == JsonValueKind.String)
            {
                title = titleElem.GetString();
            }

            string? uploader = null;
            // The performer comes from artist when present as a string, otherwise from uploader,
            // otherwise from channel.
            if (root.TryGetProperty("artist", out var artistElem) && artistElem.ValueKind == JsonValueKind.String)
            {
                uploader = artistElem.GetString();
            }
            else if (root.TryGetProperty("uploader", out var uploaderElem) && uploaderElem.ValueKind == JsonValueKind.String)
            {
                uploader = uploaderElem.GetString();
            }
            else if (root.TryGetProperty("channel", out var channelElem) && channelElem.ValueKind == JsonValueKind.String)
            {
                uploader = channelElem.GetString();
            }

            TimeSpan? duration = null;
            // duration is in seconds and may be fractional, e.g. 215.5 becomes 3 minutes 35.5
            // seconds; a non-numeric value leaves it null.
            if (root.TryGetProperty("duration", out var durElem) && durElem.ValueKind == JsonValueKind.Number && durElem.TryGetDouble(out var durationSeconds))
            {
                duration = TimeSpan.FromSeconds(durationSeconds);
            }

            string? thumbnail = null;
            if (root.TryGetProperty("thumbnail", out var thumbElem) && thumbElem.ValueKind == JsonValueKind.String)
            {
                thumbnail = thumbElem.GetString();
            }

            return new SourceInfo
            {
                SourceUri = source,
                SourceType = SourceType.RemoteUrl,
                Title = title,
                ArtistOrUploader = uploader,
                Duration = duration,
                ThumbnailUrl = thumbnail
            };
        }
        catch
        {
            return new SourceInfo
            {
                SourceUri = source,
                SourceType = SourceType.RemoteUrl
            };
        }
    }

    /// <summary>
    /// Trims the URL and percent-encodes double quotes so it cannot close the quoted argument it is
    /// placed in, e.g. a"b becomes a%22b.
    /// </summary>
    private static string EscapeUrlArgument(string source)
    {
        return source.Trim().Replace("\"", "%22");
    }

    /// <summary>
    /// Deletes every temp-folder file named with the run prefix plus an extension; every error,
    /// whether per file or in listing, is swallowed so cleanup never replaces the outcome being
    /// reported.
    /// </summary>
    private static void CleanupTempFiles(string prefix)
    {
        try
        {
            var files = Directory.GetFiles(Path.GetTempPath(), $"{prefix}.*");
            foreach (var file in files)
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Captures the percentage number after [download], with an optional decimal part.
    /// </summary>
    [GeneratedRegex(@"\[download\]\s+(\d+(?:\.\d+)?)%")]
    private static partial Regex ProgressRegex();

    /// <summary>
    /// Extensions that count as audio when choosing among the run's files; anything else, such as a
    /// thumbnail image, is only taken when no audio file matched.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".m4a", ".opus", ".ogg", ".flac", ".wav", ".aac", ".webm", ".mp4", ".mkv"
    };
}
