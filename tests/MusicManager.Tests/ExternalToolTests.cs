/*
 * Tests tool detection and the yt-dlp install. Detection runs against the ffmpeg on this machine,
 * and every download goes to an AnsweringHandler. Each call to Service gives the
 * ExternalToolService a new install directory, so the tests share no installed files.
 */
using System.Net;
using System.Security.Authentication;
using MusicManager.Infrastructure.Audio;

namespace MusicManager.Tests;

public class ExternalToolTests
{
    private static ExternalToolService Service(HttpMessageHandler handler) =>
        new(new FfmpegDetector(), new YtDlpDetector(), new HttpClient(handler), installDirectory: TestFiles.NewDirectory(), jsRuntimeDetector: new JsRuntimeDetector());

    [Fact]
    public async Task ToolStatus_ReportsTheFfmpegOfThisMachine_WithItsVersion()
    {
        // The handler throws if it is called, so any download during the status check fails the
        // test.
        var status = await Service(new AnsweringHandler(_ => throw new InvalidOperationException("no download expected"))).CheckToolsStatusAsync();

        Assert.True(status.IsFfmpegAvailable, status.FfmpegError);
        Assert.Equal("ffmpeg", Path.GetFileName(status.FfmpegPath));
        Assert.Matches(@"^\d+\.\d+", status.FfmpegVersion);
    }

    [Fact]
    public async Task FfmpegDetection_PassesOverAConfiguredProgramThatDoesNotAnswer()
    {
        var hanging = Path.Combine(TestFiles.NewDirectory(), "ffmpeg");
        // This script sleeps 30 seconds instead of answering. The detector is expected to give up
        // on it and return another ffmpeg, which is available but not at this path.
        // SetUnixFileMode limits the test to Unix.
        await File.WriteAllTextAsync(hanging, "#!/bin/sh\nexec sleep 30\n");
        File.SetUnixFileMode(hanging, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var result = await new FfmpegDetector().DetectFFmpegAsync(hanging);

        Assert.True(result.IsAvailable, result.ErrorDetails);
        Assert.NotEqual(hanging, result.ExecutablePath);
    }

    [Fact]
    public async Task Install_WhoseDownloadFails_ReportsAFailure_AndACertificateErrorAsSuch()
    {
        var refused = await Service(new AnsweringHandler(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError))).DownloadAndInstallYtDlpAsync();
        // A certificate failure arrives as an HttpRequestException with an inner
        // AuthenticationException and no status code. The test expects only this case to set
        // IsCertificateError.
        var untrusted = await Service(new AnsweringHandler(_ => throw new HttpRequestException(
            "The SSL connection could not be established, see inner exception.",
            new AuthenticationException("The remote certificate was rejected by the provided RemoteCertificateValidationCallback.")))).DownloadAndInstallYtDlpAsync();

        Assert.False(refused.IsSuccess);
        Assert.False(refused.IsCertificateError);
        // The messages are German, and only their prefixes are matched.
        Assert.StartsWith("Netzwerkfehler", refused.ErrorMessage);
        Assert.False(untrusted.IsSuccess);
        Assert.True(untrusted.IsCertificateError);
        Assert.StartsWith("SSL-Zertifikatsfehler", untrusted.ErrorMessage);
    }
}
