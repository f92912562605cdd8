/*
 * Finds a working JavaScript runtime executable and reports its type, path and version. An
 * explicit path is tested on its own, with no fallback. Without one, the code builds an ordered
 * list of candidate paths: the app's own folders, then the usual Node.js, Deno and Bun install
 * folders, then every PATH entry. Duplicates are removed, keeping each path's first position. Each
 * candidate that exists on disk is started with "--version" under a three-second limit, and the
 * first one that exits with code 0 and prints some output wins.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;

namespace MusicManager.Infrastructure.Audio;

/// <summary>
/// Sucht auf dem lokalen Windows-System nach verfügbaren JavaScript-Laufzeitumgebungen (Node.js, Deno, QuickJS, Bun).
/// </summary>
public sealed class JsRuntimeDetector : IJsRuntimeDetector
{
    /// <summary>
    /// Optional logger; every log call uses ?. so the detector also works without one.
    /// </summary>
    private readonly ILogger<JsRuntimeDetector>? _logger;

    public JsRuntimeDetector(ILogger<JsRuntimeDetector>? logger = null)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public string BundledRuntimeDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MusicManager",
        "js-runtime");

    /// <inheritdoc />
    public async Task<JsRuntimeDetectionResult> DetectJsRuntimeAsync(string? explicitPath = null, CancellationToken cancellationToken = default)
    {
        // 1. Expliziter Pfad aus App-Einstellung
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            // Strips surrounding quotes and spaces, so a path copied with quotes around it still
            // passes File.Exists.
            var trimmedPath = explicitPath.Trim('"', ' ');
            if (File.Exists(trimmedPath))
            {
                // The runtime type comes from the file name alone, for example "deno" gives Deno,
                // because a user-chosen file has no fixed location to judge by.
                var typeFromPath = InferTypeFromFileName(Path.GetFileNameWithoutExtension(trimmedPath).ToLowerInvariant());
                var result = await TestCandidateAsync(typeFromPath, trimmedPath, cancellationToken).ConfigureAwait(false);
                if (result.IsAvailable)
                {
                    return result;
                }
            }
            // An explicit path that is missing or fails its test ends detection here; the
            // automatic search below runs only when no explicit path is set. The message shows the
            // path as it was given, before trimming.
            return JsRuntimeDetectionResult.NotFound($"Die angegebene JavaScript-Engine '{explicitPath}' wurde nicht gefunden oder ist ungültig.");
        }

        // 2. Automatische Suche in gängigen Standardpfaden
        var candidates = GetCandidateExecutables(explicitPath);

        // Candidates are tried in list order and the search stops at the first success, so the
        // order built in GetCandidateExecutables sets the priority.
        foreach (var (type, path) in candidates)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Only files that exist are started, so the many PATH combinations that don't exist
            // cost only a file check.
            if (File.Exists(path))
            {
                var result = await TestCandidateAsync(type, path, cancellationToken).ConfigureAwait(false);
                if (result.IsAvailable)
                {
                    _logger?.LogInformation("Found valid JavaScript runtime '{Type}' at '{Path}' (Version: {Version}).", type, path, result.Version);
                    return result;
                }
            }
        }

        // Reached when the list is empty or every existing candidate failed or timed out; errors
        // from single candidates are not passed on here.
        _logger?.LogInformation("No JavaScript runtime (Node.js, Deno, QuickJS, Bun) was found in standard search locations.");
        return JsRuntimeDetectionResult.NotFound("Keine JavaScript-Laufzeitumgebung (Node.js, Deno, QuickJS oder Bun) gefunden. YouTube erfordert für bestimmte Titel eine JS-Engine zur Signatur-Entschlüsselung.");
    }

    /// <summary>
    /// Returns (type, full path) pairs in priority order with no duplicate paths
    /// (case-insensitive). Entries are added only when their base folder resolves to a non-empty
    /// string, and existence is checked later by the caller.
    /// </summary>
    private static IReadOnlyList<(string Type, string Path)> GetCandidateExecutables(string? explicitPath)
    {
        var candidates = new List<(string Type, string Path)>();

        if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath))
        {
            var typeFromPath = InferTypeFromFileName(Path.GetFileNameWithoutExtension(explicitPath).ToLowerInvariant());
            candidates.Add((typeFromPath, explicitPath));
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;

        // 1. Portable / Anwendungseigene Bereiche (höchste Priorität)
        if (!string.IsNullOrEmpty(localAppData))
        {
            // Both app-owned folders under LocalApplicationData are checked first; the second one
            // matches BundledRuntimeDirectory.
            var ytDlpRuntimes = Path.Combine(localAppData, "MusicManager", "yt-dlp");
            AddCandidatesInDirectory(candidates, ytDlpRuntimes);

            var jsRuntimes = Path.Combine(localAppData, "MusicManager", "js-runtime");
            AddCandidatesInDirectory(candidates, jsRuntimes);
        }

        if (!string.IsNullOrEmpty(baseDir))
        {
            // The application's own folder and its "tools" subfolder come next, so a runtime
            // shipped beside the app beats a global install.
            AddCandidatesInDirectory(candidates, baseDir);
            AddCandidatesInDirectory(candidates, Path.Combine(baseDir, "tools"));
        }

        // 2. Globale Node.js Installationspfade
        if (!string.IsNullOrEmpty(programFiles))
        {
            candidates.Add(("Node.js", Path.Combine(programFiles, "nodejs", "node.exe")));
        }
        if (!string.IsNullOrEmpty(programFilesX86))
        {
            candidates.Add(("Node.js", Path.Combine(programFilesX86, "nodejs", "node.exe")));
        }
        if (!string.IsNullOrEmpty(localAppData))
        {
            candidates.Add(("Node.js", Path.Combine(localAppData, "Programs", "nodejs", "node.exe")));
        }
        if (!string.IsNullOrEmpty(appData))
        {
            candidates.Add(("Node.js", Path.Combine(appData, "npm", "node.exe")));
        }

        // 3. Deno
        if (!string.IsNullOrEmpty(userProfile))
        {
            candidates.Add(("Deno", Path.Combine(userProfile, ".deno", "bin", "deno.exe")));
        }
        if (!string.IsNullOrEmpty(localAppData))
        {
            candidates.Add(("Deno", Path.Combine(localAppData, "deno", "bin", "deno.exe")));
        }

        // 4. Bun
        if (!string.IsNullOrEmpty(userProfile))
        {
            candidates.Add(("Bun", Path.Combine(userProfile, ".bun", "bin", "bun.exe")));
        }

        // 5. Systemweiter PATH
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(pathEnv))
        {
            // Splits PATH with the platform separator, trims each entry and drops empty ones, so
            // an entry like " " adds no candidates.
            var paths = pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var p in paths)
            {
                // A PATH entry that Path.Combine rejects is skipped, and the rest of PATH is still
                // searched.
                try
                {
                    // Each PATH folder adds five names in a fixed order: node, deno, qjs, quickjs,
                    // bun.
                    candidates.Add(("Node.js", Path.Combine(p, "node.exe")));
                    candidates.Add(("Deno", Path.Combine(p, "deno.exe")));
                    candidates.Add(("QuickJS", Path.Combine(p, "qjs.exe")));
                    candidates.Add(("QuickJS", Path.Combine(p, "quickjs.exe")));
                    candidates.Add(("Bun", Path.Combine(p, "bun.exe")));
                }
                catch
                {
                    // Ignoriere ungültige Pfade aus PATH
                }
            }
        }

        // Entfernen von Duplikaten (case-insensitive) bei Beibehaltung der Priorität
        var distinctCandidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string Type, string Path)>();

        foreach (var candidate in candidates)
        {
            if (distinctCandidates.Add(candidate.Path))
            {
                result.Add(candidate);
            }
        }

        return result;
    }

    /// <summary>
    /// Adds the five known executable names for one folder without checking whether the folder
    /// exists.
    /// </summary>
    private static void AddCandidatesInDirectory(List<(string Type, string Path)> list, string dir)
    {
        list.Add(("Node.js", Path.Combine(dir, "node.exe")));
        list.Add(("Deno", Path.Combine(dir, "deno.exe")));
        list.Add(("QuickJS", Path.Combine(dir, "qjs.exe")));
        list.Add(("QuickJS", Path.Combine(dir, "quickjs.exe")));
        list.Add(("Bun", Path.Combine(dir, "bun.exe")));
    }

    /// <summary>
    /// Checks substrings in a fixed order, so the first match wins: "node" gives Node.js, "qjs" or
    /// "quickjs" gives QuickJS, and a name such as "engine" with no match gives the generic
    /// "JavaScript Runtime".
    /// </summary>
    private static string InferTypeFromFileName(string name)
    {
        if (name.Contains("node", StringComparison.OrdinalIgnoreCase)) return "Node.js";
        if (name.Contains("deno", StringComparison.OrdinalIgnoreCase)) return "Deno";
        if (name.Contains("qjs", StringComparison.OrdinalIgnoreCase) || name.Contains("quickjs", StringComparison.OrdinalIgnoreCase)) return "QuickJS";
        if (name.Contains("bun", StringComparison.OrdinalIgnoreCase)) return "Bun";
        return "JavaScript Runtime";
    }

    /// <summary>
    /// Runs the candidate with "--version" and turns every outcome into a result. Success needs
    /// exit code 0 and some output. A timeout or a start error gives NotFound, and only
    /// cancellation by the caller is thrown.
    /// </summary>
    private static async Task<JsRuntimeDetectionResult> TestCandidateAsync(string type, string candidatePath, CancellationToken cancellationToken)
    {
        try
        {
            // The linked source fires on either the caller's token or the three-second limit. The
            // catch filters below use the caller's token to tell the two apart.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(3));

            var psi = new ProcessStartInfo
            {
                FileName = candidatePath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = psi };
            process.Start();

            // Both pipes are read while the process runs, before waiting for exit, so a full
            // output buffer can't block the child and stall WaitForExitAsync.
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
                // Rethrown so the outer filters decide: a timeout becomes NotFound, while
                // cancellation by the caller propagates.
                throw;
            }

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            // Deno und QuickJS geben manchmal die Version über stderr aus, Node.js über stdout
            var outputText = !string.IsNullOrWhiteSpace(stdout) ? stdout : stderr;

            // Output alone is not enough. A candidate that prints text but exits non-zero is
            // rejected with its exit code.
            if (process.ExitCode == 0 && !string.IsNullOrWhiteSpace(outputText))
            {
                // Only the first non-empty line is kept as the version. For example, output
                // "x\r\ny\r\n" is trimmed and split, and the version is "x".
                var firstLine = outputText.Trim().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).First();
                return JsRuntimeDetectionResult.Found(type, candidatePath, firstLine);
            }

            return JsRuntimeDetectionResult.NotFound($"Laufzeit '{candidatePath}' beendete mit Code {process.ExitCode}.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the three-second limit reaches this filter, because caller cancellation fails
            // the condition and is excluded from the next catch too.
            return JsRuntimeDetectionResult.NotFound($"Zeitüberschreitung bei der Prüfung von '{candidatePath}'.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Covers failures such as a file that can't be started, so one bad candidate doesn't
            // stop the search.
            return JsRuntimeDetectionResult.NotFound($"Fehler beim Ausführen von '{candidatePath}': {ex.Message}");
        }
    }
}
