/*
 * Runs the processing queue end to end on generated tone files and on a local HTTP server.
 * MusicBrainz and the Cover Art Archive answer from test data, and the constructor calls
 * TestFiles.PutStubsOnPath first. NewQueueAsync wires source providers, conversion, tag reading,
 * metadata and artwork search, download, tag writing and the library into one pipeline.
 * FinishedAsync waits, through the ItemUpdated event, until an item reaches a final state. The
 * tests check the output file's name, folder and tags, the library entry, the failure messages,
 * and cancel, retry and remove.
 */
using System.Net;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Application.Services;
using MusicManager.Infrastructure.Artwork;
using MusicManager.Infrastructure.Audio;
using MusicManager.Infrastructure.IO;
using MusicManager.Infrastructure.Sources;

namespace MusicManager.Tests;

/// <summary>
/// The queue end to end: sources become tagged MP3s in the output folder and the library.
/// </summary>
public class QueueTests
{
    /// <summary>
    /// The track number 3 and the ISRC checked later are not among these tags. They come only from
    /// the MusicBrainz test data, so finding them in the output shows the search result was
    /// written.
    /// </summary>
    private static readonly string[] Tags = ["title=Morning Light", "artist=Anna Berg feat. Tom Lind", "album=First Album", "date=2019"];

    private readonly string _directory = TestFiles.NewDirectory();
    private readonly QueueOptions _options;

    public QueueTests()
    {
        _options = new QueueOptions { TargetOutputDirectory = Path.Combine(_directory, "out") };
        TestFiles.PutStubsOnPath();
    }

    /// <summary>The queue wired as App.ConfigureServices wires it, with the web services answered from test data.</summary>
    private async Task<(ProcessingQueueService Queue, LibraryService Library)> NewQueueAsync()
    {
        var ffmpeg = new FfmpegDetector();
        // Only local files and web links have providers. An ftp link matches neither, which the
        // tests use to make an item fail.
        var registry = new SourceProviderRegistry([
            new LocalFileSourceProvider(),
            new WebMediaSourceProvider(new YtDlpDetector(), jsRuntimeDetector: new JsRuntimeDetector(), ffmpegDetector: ffmpeg)]);
        var library = await LibraryTests.NewLibraryAsync(_directory);
        var pipeline = new TrackProcessingPipeline(
            registry,
            new FfmpegAudioConversionService(ffmpeg),
            new TagLibAudioTagReader(),
            MetadataSearchTests.Service(MetadataSearchTests.MusicBrainz()),
            ArtworkSearchTests.Service(new AnsweringHandler(_ => ArtworkSearchTests.Release())),
            new HttpArtworkDownloadService(new HttpClient(new AnsweringHandler(_ => ArtworkSearchTests.Image()))),
            new WriteTagsService(new TagLibAudioTagWriter(new TemporaryCopySafeFileWriteStrategy())),
            library);
        return (new ProcessingQueueService(pipeline), library);
    }

    /// <summary>Runs the action and waits for the item it concerns to reach a final state.</summary>
    private static async Task<QueueItemInfo> FinishedAsync(ProcessingQueueService queue, Func<Task<Guid>> action)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises ItemUpdated while it holds the lock.
        var finished = new TaskCompletionSource<QueueItemInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        Guid? id = null;
        var seen = new List<QueueItemInfo>();
        // The handler is attached before the action runs because the item may finish before the
        // action returns its id. Until then, every update is kept in seen.
        queue.ItemUpdated += (_, e) =>
        {
            lock (seen)
            {
                seen.Add(e.Item);
                var done = seen.FirstOrDefault(i => i.Id == id && i.FinishedAt is not null);
                if (done is not null)
                {
                    finished.TrySetResult(done);
                }
            }
        };
        var itemId = await action();
        // Setting the id and checking seen under the handler's lock means an item that finished
        // before this point is found here. One that finishes later is caught by the handler.
        lock (seen)
        {
            id = itemId;
            var done = seen.FirstOrDefault(i => i.Id == id && i.FinishedAt is not null);
            if (done is not null)
            {
                finished.TrySetResult(done);
            }
        }
        // The 60 second limit turns a queue that never finishes into a TimeoutException.
        return await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    private async Task<QueueItemInfo> RunAsync(ProcessingQueueService queue, string source, QueueOptions? options = null) =>
        await FinishedAsync(queue, async () =>
        {
            // Processing is started after each add, and the test's options are used unless others
            // are given.
            var item = await queue.AddItemAsync(source, options ?? _options);
            await queue.StartProcessingAsync();
            return item.Id;
        });

    private static async Task AssertTaggedAndListedAsync(QueueItemInfo item, LibraryService library, string expectedName)
    {
        Assert.True(item.Status == QueueItemStatus.Completed, item.ErrorMessage);
        Assert.Equal(expectedName, Path.GetFileName(item.FilePath));
        var tags = await new TagLibAudioTagReader().ReadTagsAsync(item.FilePath!);
        // The track number and ISRC exist only in the search result, so these values show the
        // matched metadata reached the file.
        Assert.Equal(("Morning Light", "First Album", 3u, "DEA123456789"), (tags.Metadata!.Title, tags.Metadata.Album, tags.Metadata.TrackNumber, tags.Metadata.Isrc));
        // The embedded cover must be the exact bytes the image answer served.
        Assert.Equal(TestFiles.Cover, tags.EmbeddedArtwork!.Data);
        var listed = await library.GetTrackByFilePathAsync(item.FilePath!);
        Assert.Equal("Morning Light", listed!.Metadata.Title);
    }

    [Fact]
    public async Task LocalWav_BecomesATaggedMp3_InTheOutputFolderAndTheLibrary()
    {
        var (queue, library) = await NewQueueAsync();
        var wav = TestFiles.Tone(_directory, "recording.wav", 3, Tags);

        var item = await RunAsync(queue, wav);

        // TagLib reads no performer from a WAV's INFO list, so the file is named after the title alone.
        await AssertTaggedAndListedAsync(item, library, "Morning Light.mp3");
        Assert.Equal(Path.Combine(_directory, "out"), Path.GetDirectoryName(item.FilePath));
        // The source WAV is expected to stay in place, because the queue writes a new file in the
        // output folder.
        Assert.True(File.Exists(wav));
    }

    [Fact]
    public async Task WebLink_IsDownloadedWithYtDlp_AndEndsTheSameWay_AndFailuresCarryTheirMessage()
    {
        var (queue, library) = await NewQueueAsync();
        var wav = await File.ReadAllBytesAsync(TestFiles.Tone(_directory, "served.wav", 3, Tags));
        using var server = new MediaServer(wav);

        // A direct link reports no duration, so the best match scores 0.75 and needs a lower threshold.
        var downloaded = await RunAsync(queue, server.Url("morning-light.wav"), _options with { MinimumAutoAcceptConfidence = 0.75 });
        var notFound = await RunAsync(queue, server.Url("missing.wav"));
        var unhandled = await RunAsync(queue, "ftp://localhost/morning-light.wav");

        // For the link, the expected name follows the link's file name rather than the tagged
        // title used for the local WAV.
        await AssertTaggedAndListedAsync(downloaded, library, "morning-light.mp3");
        Assert.Equal(QueueItemStatus.Failed, notFound.Status);
        // The text "HTTP Error 404" is expected in the message, so the download tool's error
        // output reaches the queue item.
        Assert.Contains("HTTP Error 404", notFound.ErrorMessage);
        Assert.Equal(QueueItemStatus.Failed, unhandled.Status);
        Assert.Contains("No source provider found", unhandled.ErrorMessage);
    }

    [Fact]
    public async Task WebLinkInfo_WithoutANumericDuration_KeepsTitleAndUploader()
    {
        var ytDlp = Path.Combine(_directory, "yt-dlp.exe");
        // The script prints fixed JSON with a null duration. The provider is expected to keep the
        // title and uploader and leave Duration null instead of failing.
        await File.WriteAllTextAsync(ytDlp, "#!/bin/sh\necho '{\"title\": \"Morning Light\", \"uploader\": \"Anna Berg\", \"duration\": null}'\n");
        File.SetUnixFileMode(ytDlp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // FoundYtDlp skips detection and hands the script over as yt-dlp.
        var info = await new WebMediaSourceProvider(new FoundYtDlp(ytDlp)).GetSourceInfoAsync("https://example.org/live");

        Assert.Equal(("Morning Light", "Anna Berg", null), (info.Title, info.ArtistOrUploader, info.Duration));
    }

    [Fact]
    public async Task Queue_ItemCancelledWhilePending_ThenRetried_RunsOnce()
    {
        var (queue, _) = await NewQueueAsync();
        var wav = TestFiles.Tone(_directory, "recording.wav", 3, Tags);
        var runs = 0;
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.ItemUpdated += (_, e) =>
        {
            // Each entry into ResolvingSource counts as one run. Cancelling, retrying and then
            // starting must give exactly one.
            if (e.Item.Status == QueueItemStatus.ResolvingSource)
            {
                Interlocked.Increment(ref runs);
            }
            if (e.Item.Status == QueueItemStatus.Completed)
            {
                completed.TrySetResult();
            }
        };

        var item = await queue.AddItemAsync(wav, _options);
        // Cancel and retry both happen before StartProcessingAsync, so processing starts with the
        // item pending again.
        await queue.CancelItemAsync(item.Id);
        await queue.RetryItemAsync(item.Id);
        await queue.StartProcessingAsync();
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));
        await queue.DisposeAsync();

        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task Queue_CancelsPending_RetriesFailed_AndRemovesOnlyFinishedItems()
    {
        var (queue, _) = await NewQueueAsync();
        var pending = await queue.AddItemAsync("ftp://localhost/a.wav", _options);

        // A pending item cannot be removed, and a second cancel of the same item returns false.
        Assert.False(await queue.RemoveItemAsync(pending.Id));
        Assert.True(await queue.CancelItemAsync(pending.Id));
        Assert.False(await queue.CancelItemAsync(pending.Id));
        var failed = await RunAsync(queue, "ftp://localhost/b.wav");
        // The retry is passed as the action so FinishedAsync collects only updates after it. The
        // ftp link then fails a second time.
        var retried = await FinishedAsync(queue, async () =>
        {
            Assert.True(await queue.RetryItemAsync(failed.Id));
            return failed.Id;
        });

        // The cancelled item stays listed with Cancelled status until it is removed.
        Assert.Equal(QueueItemStatus.Cancelled, (await queue.GetQueueItemsAsync()).Single(i => i.Id == pending.Id).Status);
        Assert.Equal(QueueItemStatus.Failed, retried.Status);
        Assert.True(await queue.RemoveItemAsync(pending.Id));
        Assert.True(await queue.RemoveItemAsync(failed.Id));
        Assert.Empty(await queue.GetQueueItemsAsync());
    }

    /// <summary>Reports yt-dlp at the given path.</summary>
    private sealed class FoundYtDlp(string path) : IYtDlpDetector
    {
        /// <summary>
        /// Returns a found result with version "test" for any explicit path.
        /// </summary>
        public Task<YtDlpDetectionResult> DetectYtDlpAsync(string? explicitPath = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(YtDlpDetectionResult.Found(path, "test"));
    }

    /// <summary>Serves one audio file under any name ending in "morning-light.wav"; every other path is a 404.</summary>
    private sealed class MediaServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly int _port = FreePort();

        public MediaServer(byte[] content)
        {
            _listener.Prefixes.Add($"http://localhost:{_port}/");
            _listener.Start();
            // The accept loop runs in the background, and its task is not awaited. It runs while
            // the listener is listening.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Only the end of the path is checked, so any folder in front of
                    // "/morning-light.wav" is served.
                    var found = context.Request.Url!.AbsolutePath.EndsWith("/morning-light.wav");
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentType = "audio/wav";
                    // A HEAD request gets the status and length but no body, because only GET
                    // writes the bytes.
                    context.Response.ContentLength64 = found ? content.Length : 0;
                    if (found && context.Request.HttpMethod == "GET")
                    {
                        await context.Response.OutputStream.WriteAsync(content);
                    }
                    context.Response.Close();
                }
            });
        }

        public string Url(string name) => $"http://localhost:{_port}/media/{name}";

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the HttpListener to use.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Closing the listener ends the accept loop's listening state.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
