/*
 * Finds a working yt-dlp by building an ordered list of candidate paths and testing each file that
 * exists. The candidates are the explicit path, the app folder and its tools subfolder, two
 * LocalAppData locations, and every PATH entry. Testing runs the file with --version. The first
 * candidate that exits with 0 and prints non-blank output is returned as Found. Per-candidate
 * failures and timeouts become NotFound results, and the search moves on to the next path. Only
 * cancellation by the caller escapes as an exception.
 */
using System.Diagnostics;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using Microsoft.Extensions.Logging;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// Detects the <c>yt-dlp</c> executable on the local filesystem.
/// </summary>
public sealed class YtDlpDetector : IYtDlpDetector
{
    private readonly ILogger<YtDlpDetector>? _logger;

    public YtDlpDetector(ILogger<YtDlpDetector>? logger = null)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<YtDlpDetectionResult> DetectYtDlpAsync(
        string? explicitPath = null,
        CancellationToken cancellationToken = default)
    {
        var candidates = GetCandidatePaths(explicitPath);

        foreach (var candidate in candidates)
        {
            // Cancellation is checked between candidates, so a cancelled search stops before
            // launching the next process.
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Paths that do not exist are skipped without starting a process.
            if (!File.Exists(candidate))
            {
                continue;
            }

            var result = await TestCandidateAsync(candidate, cancellationToken).ConfigureAwait(false);
            // The reason a tested candidate failed is discarded; only the first working candidate
            // is returned.
            if (result.IsAvailable)
            {
                _logger?.LogInformation("Found valid yt-dlp executable at '{Path}' (Version: {Version}).", candidate, result.Version);
                return result;
            }
        }

        _logger?.LogWarning("yt-dlp executable was not found in any standard search location.");
        // This generic result is returned even when some candidates existed but failed their
        // version check.
        return YtDlpDetectionResult.NotFound(
            "yt-dlp was not found. Please install yt-dlp or place 'yt-dlp.exe' in the application folder or under %LOCALAPPDATA%\\MusicManager\\yt-dlp.");
    }

    /// <summary>
    /// List order is search priority, because the caller returns the first candidate that works.
    /// </summary>
    private static IReadOnlyList<string> GetCandidatePaths(string? explicitPath)
    {
        var candidates = new List<string>();

        // 1. Explicit path, if provided
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // The explicit path is added exactly as given and is only checked for existence later.
            candidates.Add(explicitPath);
        }

        // 2. Next to the executable
        var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
        if (!string.IsNullOrEmpty(appBaseDir))
        {
            // Only the file name "yt-dlp.exe" is looked for in every location.
            candidates.Add(Path.Combine(appBaseDir, "yt-dlp.exe"));
            candidates.Add(Path.Combine(appBaseDir, "tools", "yt-dlp.exe"));
        }

        // 3. In the local application data folder
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
        {
            candidates.Add(Path.Combine(localAppData, "MusicManager", "yt-dlp", "yt-dlp.exe"));
            candidates.Add(Path.Combine(localAppData, "MusicManager", "yt-dlp.exe"));
        }

        // 4. System PATH
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(pathEnv))
        {
            // PATH is split on the platform separator, with blank entries dropped and whitespace
            // trimmed from each entry.
            var paths = pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var path in paths)
            {
                // If Path.Combine throws for one entry, only that entry is skipped.
                try
                {
                    candidates.Add(Path.Combine(path, "yt-dlp.exe"));
                }
                catch
                {
                    // Skip invalid path entries safely
                }
            }
        }

        // Distinct keeps the first occurrence, so priority order survives. For example, a PATH
        // entry equal to the app folder with different letter case adds no second test.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Runs "yt-dlp --version" and treats exit code 0 with non-blank output as a working
    /// executable; any other outcome but the caller's cancellation becomes a NotFound result
    /// instead of an exception.
    /// </summary>
    private static async Task<YtDlpDetectionResult> TestCandidateAsync(string candidatePath, CancellationToken cancellationToken)
    {
        try
        {
            // The linked token ends the check when either the caller cancels or the 3-second limit
            // passes.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            
            // Set a safety timeout for version query (3 seconds)
            cts.CancelAfter(TimeSpan.FromSeconds(3));

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = candidatePath,
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // If the file cannot be started, the exception is caught by the outer handler and the
            // candidate becomes NotFound.
            process.Start();

            // Both pipes are read concurrently before waiting for exit, so a full output buffer
            // cannot stall the child. Standard error is read only to drain it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);

            try
            {
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A candidate that does not answer in time is killed, so it does not keep running
                // once the Process object is disposed.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Rethrowing lets the outer filters decide: a timeout becomes NotFound, while
                // caller cancellation propagates.
                throw;
            }

            var exitCode = process.ExitCode;
            var stdout = await stdoutTask.ConfigureAwait(false);

            if (exitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
            {
                // Trimming removes the trailing newline from the printed version.
                var version = stdout.Trim();
                return YtDlpDetectionResult.Found(candidatePath, version);
            }

            // A non-zero exit code, or exit code 0 with blank output, is reported as NotFound.
            return YtDlpDetectionResult.NotFound($"Executable at '{candidatePath}' returned exit code {exitCode}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Timed-out version query check
            return YtDlpDetectionResult.NotFound($"Execution of '{candidatePath} --version' timed out.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, such as a file that is not executable, becomes NotFound with the
            // exception message.
            return YtDlpDetectionResult.NotFound($"Failed to execute '{candidatePath}': {ex.Message}");
        }
    }
}
