/*
 * Finds a usable FFmpeg executable by checking candidate locations in a fixed order and returning
 * the first that passes validation: the explicit path, three paths under the application base
 * directory, two under local application data, each PATH directory, and finally the first line
 * printed by where.exe or which. A candidate counts only if the file exists and running it with
 * -version within three seconds prints text matching "ffmpeg version"; the captured token becomes
 * the version in the Found result. Failed candidates are skipped without error, and only the
 * caller's cancellation escapes; otherwise the search ends with a NotFound result.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// Discovers the FFmpeg executable path by scanning explicitly configured paths,
/// common install locations, application-local tool paths, and the system PATH.
/// </summary>
public sealed class FfmpegDetector : IFFmpegDetector
{
    private static readonly Regex VersionRegex = new(
        @"ffmpeg version\s+([^\s,]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <inheritdoc />
    public async Task<FFmpegDetectionResult> DetectFFmpegAsync(string? explicitPath = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // 1. Try explicit path first
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // Quotes and spaces are stripped from both ends so a pasted quoted path is accepted;
            // an explicit path that is missing or fails validation does not end the search.
            var trimmedPath = explicitPath.Trim('"', ' ');
            if (File.Exists(trimmedPath))
            {
                var result = await ValidateExecutableAsync(trimmedPath, cancellationToken).ConfigureAwait(false);
                if (result.IsAvailable)
                {
                    return result;
                }
            }
        }

        // The executable name differs by platform because only Windows uses the .exe suffix.
        var executableName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg";

        // 2. Check application local directory paths
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // Copies placed beside the application are checked before any machine-wide install, in the
        // order listed.
        var localPaths = new[]
        {
            Path.Combine(baseDirectory, executableName),
            Path.Combine(baseDirectory, "tools", "ffmpeg", executableName),
            Path.Combine(baseDirectory, "runtimes", "ffmpeg", executableName)
        };

        foreach (var localPath in localPaths)
        {
            if (File.Exists(localPath))
            {
                var result = await ValidateExecutableAsync(localPath, cancellationToken).ConfigureAwait(false);
                if (result.IsAvailable)
                {
                    return result;
                }
            }
        }

        // 3. Check common local application data or installation folders
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // GetFolderPath yields an empty string when the folder is not defined on this system, so
        // this step is skipped.
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            var localAppDataPaths = new[]
            {
                Path.Combine(localAppData, "MusicManager", "ffmpeg", "bin", executableName),
                Path.Combine(localAppData, "MusicManager", "ffmpeg", executableName)
            };

            foreach (var localAppDataPath in localAppDataPaths)
            {
                if (File.Exists(localAppDataPath))
                {
                    var result = await ValidateExecutableAsync(localAppDataPath, cancellationToken).ConfigureAwait(false);
                    if (result.IsAvailable)
                    {
                        return result;
                    }
                }
            }
        }

        // 4. Check system PATH entries directly
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrWhiteSpace(pathEnv))
        {
            // PATH uses ';' on Windows and ':' elsewhere; removing empty and trimming entries
            // drops blank segments such as the one in "a;;b".
            var separator = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':';
            var paths = pathEnv.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var dir in paths)
            {
                // Errors for a single PATH entry are swallowed so the scan continues; the filter
                // lets cancellation, which ValidateExecutableAsync rethrows only for the caller's
                // token, escape.
                try
                {
                    var candidatePath = Path.Combine(dir, executableName);
                    if (File.Exists(candidatePath))
                    {
                        var result = await ValidateExecutableAsync(candidatePath, cancellationToken).ConfigureAwait(false);
                        if (result.IsAvailable)
                        {
                            return result;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Ignore invalid directory formats inside PATH
                }
            }
        }

        // 5. Resolve via system PATH lookup tools (where on Windows, which on Unix)
        var discoveredPath = await FindExecutableInPathCommandAsync(executableName, cancellationToken).ConfigureAwait(false);
        // This step only adds something when the lookup tool finds a match the direct PATH scan
        // missed, such as a name resolution the tool performs itself.
        if (!string.IsNullOrWhiteSpace(discoveredPath) && File.Exists(discoveredPath))
        {
            var result = await ValidateExecutableAsync(discoveredPath, cancellationToken).ConfigureAwait(false);
            if (result.IsAvailable)
            {
                return result;
            }
        }

        // Reached only when every location failed; details of individual candidate failures are
        // not carried into this message.
        return FFmpegDetectionResult.NotFound("FFmpeg executable was not found in specified path, application directory, local app data, or system PATH.");
    }

    /// <summary>
    /// Runs where.exe or which with a two-second limit and returns the first output line when the
    /// tool exits with 0 and that line names an existing file; otherwise null.
    /// </summary>
    private static async Task<string?> FindExecutableInPathCommandAsync(string executableName, CancellationToken cancellationToken)
    {
        // A missing lookup tool, a failed start or the two-second limit all end in null; the
        // filter lets the exception propagate once the caller's token is cancelled.
        try
        {
            var command = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "where.exe" : "which";
            var startInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = executableName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(2));

            // Only the first line is read, since where.exe can list several matches and the first
            // is the one PATH order would pick.
            var outputTask = process.StandardOutput.ReadLineAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);

            var line = await outputTask.ConfigureAwait(false);
            if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(line))
            {
                var trimmed = line.Trim();
                if (File.Exists(trimmed))
                {
                    return trimmed;
                }
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Ignore timeouts or failures in path finding utilities; the caller's cancellation
            // propagates.
        }

        return null;
    }

    /// <summary>
    /// Starts the candidate with -version and returns Found with the parsed version, or NotFound
    /// with a reason for a start failure, a three-second timeout or output without a version line.
    /// </summary>
    private static async Task<FFmpegDetectionResult> ValidateExecutableAsync(string candidatePath, CancellationToken cancellationToken)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = candidatePath,
                Arguments = "-version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Three seconds is the most a single candidate may take, covering both process exit
            // and reading its streams.
            cts.CancelAfter(TimeSpan.FromSeconds(3));

            // Both streams are read before waiting so neither redirected pipe can fill and stall
            // the process.
            var outputTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var errorTask = process.StandardError.ReadToEndAsync(cts.Token);

            try
            {
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A candidate that does not answer in time is killed, so it does not keep running
                // once the Process object is disposed.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            var output = await outputTask.ConfigureAwait(false);
            var error = await errorTask.ConfigureAwait(false);
            // Stdout and stderr are joined so the version line is found on whichever stream the
            // executable writes it to.
            var combinedOutput = output + Environment.NewLine + error;

            // Any exit code is accepted if the output holds the version line, e.g. an exit code of
            // 1 with "ffmpeg version" on stderr still counts as found.
            if (process.ExitCode == 0 || !string.IsNullOrWhiteSpace(combinedOutput))
            {
                var match = VersionRegex.Match(combinedOutput);
                if (match.Success)
                {
                    var detectedVersion = match.Groups[1].Value.Trim();
                    return FFmpegDetectionResult.Found(candidatePath, detectedVersion);
                }
            }

            return FFmpegDetectionResult.NotFound($"The executable at '{candidatePath}' failed validation or did not return a valid FFmpeg version string.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; the 3-second limit ends in the NotFound
            // result below, so the search goes on with the next location.
            throw;
        }
        catch (Exception ex)
        {
            // Start failures, such as a file that is not executable, become NotFound with the
            // exception message so the search moves on.
            return FFmpegDetectionResult.NotFound($"Failed to execute '{candidatePath}': {ex.Message}");
        }
    }
}
