/*
 * Converts an audio file to MP3 by running the FFmpeg executable that IFFmpegDetector resolves.
 * TagLib first reads the source duration and bitrate and decides whether the audio stream can be
 * copied instead of re-encoded. The command line is built as -y, -i, source, codec arguments,
 * target. Stderr lines are buffered and parsed for Duration, time, speed and bitrate to report
 * progress. The wait is bounded by the caller's token and a timeout, and on timeout, nonzero exit
 * or empty output the target is deleted and a failure result returned. On success TagLib re-reads
 * the output to refine duration and bitrate.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// Implements audio conversion to MP3 using FFmpeg process resolution via <see cref="IFFmpegDetector"/>.
/// Leverages asynchronous process actions, captures stderr output streams in real-time for progress parsing.
/// </summary>
public sealed class FfmpegAudioConversionService : IAudioConversionService
{
    private readonly IFFmpegDetector _detector;
    private readonly ILogger<FfmpegAudioConversionService>? _logger;
    /// <summary>
    /// Passed to the detector as its first candidate on every call; null lets detection go straight
    /// to the application, local data and PATH locations.
    /// </summary>
    private readonly string? _configuredFfmpegPath;
    /// <summary>
    /// Upper bound on one FFmpeg run; when it elapses the process is killed and a failure result is
    /// returned instead of an exception.
    /// </summary>
    private readonly TimeSpan _conversionTimeout;

    /// <summary>
    /// Matches FFmpeg's input header line such as "Duration: 00:03:25.46"; it is consulted only
    /// while TagLib has supplied no duration, and group 4 holds a fraction of any length.
    /// </summary>
    private static readonly Regex DurationRegex = new(
        @"Duration:\s*(\d{2}):(\d{2}):(\d{2})\.(\d+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches the running position in FFmpeg status lines such as "time=00:01:02.50"; only lines
    /// with this match produce a progress report.
    /// </summary>
    private static readonly Regex TimeRegex = new(
        @"time=(\d{2}):(\d{2}):(\d{2})\.(\d+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Optional field within a status line, e.g. "speed=1.5x" gives 1.5; missing or unparsable
    /// leaves the reported speed null.
    /// </summary>
    private static readonly Regex SpeedRegex = new(
        @"speed=\s*([\d\.]+)x",
        RegexOptions.Compiled);

    /// <summary>
    /// Optional field within a status line, e.g. "bitrate= 191.8kbits/s", rounded to whole kbps
    /// before reporting.
    /// </summary>
    private static readonly Regex BitrateRegex = new(
        @"bitrate=\s*([\d\.]+)kbits/s",
        RegexOptions.Compiled);

    /// <summary>
    /// Applied when the constructor receives no timeout.
    /// </summary>
    private static readonly TimeSpan DefaultConversionTimeout = TimeSpan.FromMinutes(15);

    public FfmpegAudioConversionService(
        IFFmpegDetector detector,
        ILogger<FfmpegAudioConversionService>? logger = null,
        string? configuredFfmpegPath = null,
        TimeSpan? conversionTimeout = null)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _logger = logger;
        _configuredFfmpegPath = configuredFfmpegPath;
        _conversionTimeout = conversionTimeout ?? DefaultConversionTimeout;
    }

    /// <inheritdoc />
    public async Task<AudioConversionResult> ConvertToMp3Async(
        AudioConversionRequest request,
        IProgress<AudioConversionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Detection runs on every conversion, so a configured path that stops working falls back
        // to the other search locations instead of failing.
        var detectionResult = await _detector.DetectFFmpegAsync(_configuredFfmpegPath, cancellationToken).ConfigureAwait(false);
        if (!detectionResult.IsAvailable || string.IsNullOrWhiteSpace(detectionResult.ExecutablePath))
        {
            var failureMessage = detectionResult.ErrorDetails ?? "FFmpeg executable is not available on this system.";
            _logger?.LogWarning("FFmpeg conversion failed: {Message}", failureMessage);
            return AudioConversionResult.Failure(failureMessage);
        }

        // Checked after detection, so a missing FFmpeg is reported even when the source path is
        // also bad.
        if (string.IsNullOrWhiteSpace(request.SourceFilePath) || !File.Exists(request.SourceFilePath))
        {
            return AudioConversionResult.Failure($"Source audio file not found: '{request.SourceFilePath}'.");
        }

        var targetFilePath = request.TargetFilePath;
        // With no target path a unique file in the temp directory is used, named
        // musicmanager_conv_ plus 32 hex digits and .mp3; the caller only learns this path from
        // the success result.
        if (string.IsNullOrWhiteSpace(targetFilePath))
        {
            var tempDir = Path.GetTempPath();
            targetFilePath = Path.Combine(tempDir, $"musicmanager_conv_{Guid.NewGuid():N}.mp3");
        }

        var targetDirectory = Path.GetDirectoryName(targetFilePath);
        // GetDirectoryName gives an empty string for a bare file name, in which case no directory
        // is created and FFmpeg resolves the name against its working directory.
        if (!string.IsNullOrEmpty(targetDirectory) && !Directory.Exists(targetDirectory))
        {
            Directory.CreateDirectory(targetDirectory);
        }

        // Optional check for direct MP3->MP3 copy optimization
        var isCopyOptimized = false;
        TimeSpan? sourceDuration = null;
        int? sourceBitrate = null;
        // Any TagLib failure, such as an unsupported or unreadable file, is logged at debug level
        // and leaves duration and bitrate null and copying off, so the run still proceeds by
        // re-encoding.
        try
        {
            using var sourceMediaFile = TagLib.File.Create(request.SourceFilePath);
            sourceDuration = sourceMediaFile.Properties?.Duration;
            sourceBitrate = sourceMediaFile.Properties?.AudioBitrate;

            var hasMp3Extension = string.Equals(Path.GetExtension(request.SourceFilePath), ".mp3", StringComparison.OrdinalIgnoreCase);
            // A file counts as MP3 by extension or by TagLib's codec description, so an MP3 with
            // another extension can still be copied; other MPEG audio (AAC, Layer 2) is re-encoded.
            var isMp3Codec = sourceMediaFile.Properties?.Description?.Contains("Layer 3", StringComparison.OrdinalIgnoreCase) == true ||
                         sourceMediaFile.Properties?.Description?.Contains("MP3", StringComparison.OrdinalIgnoreCase) == true;

            if (request.AvoidUnnecessaryReEncoding && (hasMp3Extension || isMp3Codec))
            {
                // Only do copy optimization if the source bitrate quality satisfies or is higher than target.
                if (request.TargetBitrate == AudioBitrate.VbrV0 || (sourceBitrate != null && sourceBitrate.Value >= (int)request.TargetBitrate))
                {
                    // Example: a 320 kbps MP3 with a 192 kbps target is copied, a 128 kbps MP3 is
                    // re-encoded, a VbrV0 target copies any MP3, and an unknown source bitrate
                    // with a constant target re-encodes.
                    isCopyOptimized = true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Could not inspect source properties with TagLib for '{Path}'", request.SourceFilePath);
        }

        var wasReEncoded = !isCopyOptimized;

        // VbrV0 selects LAME quality 0 variable bitrate; other targets use the enum's integer as a
        // constant rate, e.g. 192 gives "-b:a 192k"; copy passes the source stream through
        // unchanged.
        var codecArgs = wasReEncoded
            ? request.TargetBitrate == AudioBitrate.VbrV0
                ? "-codec:a libmp3lame -q:a 0"
                : $"-codec:a libmp3lame -b:a {(int)request.TargetBitrate}k"
            : "-codec:a copy";

        var startInfo = new ProcessStartInfo
        {
            FileName = detectionResult.ExecutablePath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -y lets FFmpeg overwrite an existing target instead of stopping at an overwrite prompt;
        // each argument is added separately, so paths containing spaces need no quoting.
        startInfo.ArgumentList.Add("-y");
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(request.SourceFilePath);
        // Splitting on spaces works because codecArgs holds only fixed tokens and never a path.
        foreach (var codecArg in codecArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            startInfo.ArgumentList.Add(codecArg);
        }
        startInfo.ArgumentList.Add(targetFilePath);

        var stderrBuilder = new StringBuilder();
        // Zero means unknown: the stderr handler then fills it from FFmpeg's Duration line, and
        // percentages stay 0 until it is known.
        TimeSpan totalDuration = sourceDuration ?? TimeSpan.Zero;

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        
        // Stdout is redirected and read with an empty handler, so its data is drained and
        // discarded.
        process.OutputDataReceived += (_, _) => { };
        
        // Called once per stderr line; a null Data marks the end of the stream and is ignored.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null)
                return;

            // The lock guards the buffer whose full text becomes the failure message after a
            // nonzero exit.
            lock (stderrBuilder)
            {
                stderrBuilder.AppendLine(e.Data);
            }

            // Parse duration if not parsed from TagLib
            if (totalDuration == TimeSpan.Zero)
            {
                var durationMatch = DurationRegex.Match(e.Data);
                if (durationMatch.Success && 
                    int.TryParse(durationMatch.Groups[1].Value, out var h) &&
                    int.TryParse(durationMatch.Groups[2].Value, out var m) &&
                    int.TryParse(durationMatch.Groups[3].Value, out var s))
                {
                    var msPart = 0.0;
                    if (double.TryParse(durationMatch.Groups[4].Value, CultureInfo.InvariantCulture, out var parsedMs))
                    {
                        // The fraction is scaled by its digit count, so ".46" gives 46 / 10^2 =
                        // 0.46 s and ".5" gives 5 / 10 = 0.5 s.
                        msPart = parsedMs / Math.Pow(10, durationMatch.Groups[4].Value.Length);
                    }

                    totalDuration = TimeSpan.FromHours(h).Add(TimeSpan.FromMinutes(m)).Add(TimeSpan.FromSeconds(s + msPart));
                }
            }

            // Parse progress
            var timeMatch = TimeRegex.Match(e.Data);
            if (timeMatch.Success &&
                int.TryParse(timeMatch.Groups[1].Value, out var th) &&
                int.TryParse(timeMatch.Groups[2].Value, out var tm) &&
                int.TryParse(timeMatch.Groups[3].Value, out var ts))
            {
                var tMs = 0.0;
                if (double.TryParse(timeMatch.Groups[4].Value, CultureInfo.InvariantCulture, out var parsedTMs))
                {
                    tMs = parsedTMs / Math.Pow(10, timeMatch.Groups[4].Value.Length);
                }

                var currentTime = TimeSpan.FromHours(th).Add(TimeSpan.FromMinutes(tm)).Add(TimeSpan.FromSeconds(ts + tMs));

                double percentage = 0.0;
                if (totalDuration > TimeSpan.Zero)
                {
                    // Example: time=00:01:30.00 against a 3:00 duration gives 90000 / 180000 * 100
                    // = 50; the clamp caps positions past the end at 100.
                    percentage = Math.Clamp((currentTime.TotalMilliseconds / totalDuration.TotalMilliseconds) * 100.0, 0.0, 100.0);
                }

                double? speed = null;
                var speedMatch = SpeedRegex.Match(e.Data);
                if (speedMatch.Success && double.TryParse(speedMatch.Groups[1].Value, CultureInfo.InvariantCulture, out var s))
                {
                    speed = s;
                }

                int? bitrate = null;
                var bitrateMatch = BitrateRegex.Match(e.Data);
                if (bitrateMatch.Success && double.TryParse(bitrateMatch.Groups[1].Value, CultureInfo.InvariantCulture, out var b))
                {
                    bitrate = (int)Math.Round(b);
                }

                // Reports go out from the stderr event thread; a Progress<T> instance posts them
                // to the context captured when it was created.
                progress?.Report(new AudioConversionProgress
                {
                    Percentage = percentage,
                    CurrentTime = currentTime,
                    TotalTime = totalDuration,
                    ProcessingSpeedRatio = speed,
                    CurrentBitrateKbps = bitrate
                });
            }
        };

        // The timeout starts counting here, just before the process starts; the linked token lets
        // either the caller or the timeout end the wait.
        using var timeoutCts = new CancellationTokenSource(_conversionTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The whole process tree is killed so no child keeps writing to the target.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Ignore failures during process kill.
            }

            // A partial output file is removed in both the cancellation and the timeout case.
            if (File.Exists(targetFilePath))
            {
                try { File.Delete(targetFilePath); } catch { }
            }

            // The caller's token decides the outcome: its cancellation is rethrown, otherwise only
            // the timeout can have fired and a failure result is returned.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            _logger?.LogError("FFmpeg conversion timed out after {Timeout} for '{Source}'.", _conversionTimeout, request.SourceFilePath);
            return AudioConversionResult.Failure($"FFmpeg conversion timed out after {_conversionTimeout.TotalMinutes:F1} minutes.");
        }

        // A nonzero exit deletes any partial output and puts the full buffered stderr text into
        // the failure message.
        if (process.ExitCode != 0)
        {
            if (File.Exists(targetFilePath))
            {
                try { File.Delete(targetFilePath); } catch { }
            }

            var errorOutput = stderrBuilder.ToString().Trim();
            _logger?.LogError("FFmpeg conversion process failed with code {Code}: {Error}", process.ExitCode, errorOutput);
            return AudioConversionResult.Failure($"FFmpeg conversion failed (code {process.ExitCode}): {errorOutput}");
        }

        // A zero exit alone is not trusted: a missing or zero-length target is also a failure.
        if (!File.Exists(targetFilePath) || new FileInfo(targetFilePath).Length == 0)
        {
            if (File.Exists(targetFilePath))
            {
                try { File.Delete(targetFilePath); } catch { }
            }

            return AudioConversionResult.Failure("FFmpeg finished but the target audio file was not created or is empty.");
        }

        // Starts from the TagLib or FFmpeg source duration, or zero if neither was found, and is
        // replaced by the output's own duration when TagLib reads one above zero.
        var finalDuration = totalDuration;
        // The requested bitrate is only a fallback: it is 0 for VbrV0 and is replaced by the real
        // value TagLib reads when above zero.
        var finalBitrate = (int)request.TargetBitrate;

        try
        {
            // Reading the finished file gives the real bitrate, e.g. the average produced by VBR
            // or the source rate after a stream copy.
            using var convTagFile = TagLib.File.Create(targetFilePath);
            if (convTagFile.Properties != null)
            {
                if (convTagFile.Properties.Duration > TimeSpan.Zero)
                {
                    finalDuration = convTagFile.Properties.Duration;
                }

                if (convTagFile.Properties.AudioBitrate > 0)
                {
                    finalBitrate = convTagFile.Properties.AudioBitrate;
                }
            }
        }
        catch
        {
            // Ignore errors retrieving final properties, use estimates.
        }

        // wasReEncoded is false exactly when the stream was copied with "-codec:a copy".
        return AudioConversionResult.Success(targetFilePath, finalDuration, finalBitrate, wasReEncoded);
    }
}
