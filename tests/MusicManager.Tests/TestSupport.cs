using System.Diagnostics;
using System.Net;
using System.Text;

namespace MusicManager.Tests;

/// <summary>
/// Temporary folders, audio files made with ffmpeg, and the test data folder.
/// </summary>
internal static class TestFiles
{
    /// <summary>A 1x1 PNG, embedded and served as cover art.</summary>
    public static readonly byte[] Cover = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");

    public static string NewDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "musicmanager-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static string Data(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TestData", name));

    /// <summary>
    /// Writes a sine tone of the given length with ffmpeg; the extension chooses WAV or MP3 (128 kbps),
    /// and each "key=value" becomes a tag.
    /// </summary>
    public static string Tone(string directory, string fileName, int seconds = 3, params string[] tags)
    {
        var path = Path.Combine(directory, fileName);
        var arguments = new List<string> { "-y", "-v", "error", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}" };
        foreach (var tag in tags)
        {
            arguments.AddRange(["-metadata", tag]);
        }
        if (fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            arguments.AddRange(["-codec:a", "libmp3lame", "-b:a", "128k"]);
        }
        arguments.Add(path);

        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        arguments.ForEach(startInfo.ArgumentList.Add);
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    /// <summary>The repository's stubs folder, put in front of PATH so yt-dlp.exe is found there.</summary>
    public static void PutStubsOnPath()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "MusicManager.sln")))
        {
            directory = directory.Parent;
        }
        var stubs = Path.Combine(directory.FullName, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }
    }
}

/// <summary>
/// Answers every request of an HttpClient in the test, in place of MusicBrainz, the Cover Art
/// Archive and download servers, and keeps the requests it saw.
/// </summary>
internal sealed class AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<Uri> Requests { get; } = [];

    public static HttpResponseMessage Json(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests)
        {
            Requests.Add(request.RequestUri!);
        }
        return Task.FromResult(answer(request));
    }
}
