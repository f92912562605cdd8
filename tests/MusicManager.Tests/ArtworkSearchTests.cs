/*
 * Exercises the artwork search and the artwork download against canned HTTP answers from
 * AnsweringHandler, so no network is used. The static helpers build the release JSON answer, a PNG
 * image answer and a search service with one Cover Art Archive provider, and QueueTests reuses
 * them. The tests check the order of the candidates, the path requested, an empty successful
 * result on 404, a second request after 503, and the download cache.
 */
using System.Net;
using System.Net.Http.Headers;
using MusicManager.Application.Models;
using MusicManager.Application.Services;
using MusicManager.Infrastructure.Artwork;
using MusicManager.Infrastructure.Artwork.CoverArtArchive;

namespace MusicManager.Tests;

/// <summary>
/// The cover search for a release, with the Cover Art Archive answered from test data.
/// </summary>
public class ArtworkSearchTests
{
    internal const string ReleaseId = "9d1b2c3e-5f60-4a7b-8c9d-0e1f2a3b4c01";
    /// <summary>
    /// The first test compares the first candidate's URL to this value, so it must match the front
    /// image entry in the release test data.
    /// </summary>
    internal const string FrontUrl = $"http://coverartarchive.org/release/{ReleaseId}/31415926501.png";

    internal static HttpResponseMessage Release() => AnsweringHandler.Json(TestFiles.Data("coverartarchive-release.json"));

    internal static HttpResponseMessage Image() =>
        new(HttpStatusCode.OK) { Content = new ByteArrayContent(TestFiles.Cover) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } } };

    /// <summary>
    /// A 10 ms first retry delay keeps the busy-server test fast, since that test needs one retry
    /// to reach its second answer.
    /// </summary>
    internal static SearchArtworkService Service(HttpMessageHandler handler) =>
        new([new CoverArtArchiveProvider(new CoverArtArchiveClient(new HttpClient(handler), initialRetryDelay: TimeSpan.FromMilliseconds(10)))]);

    [Fact]
    public async Task Search_ListsFrontCoversFirst()
    {
        var handler = new AnsweringHandler(_ => Release());

        var result = await Service(handler).SearchAsync(new ArtworkSearchRequest(ReleaseId: ReleaseId));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(["Front", "Back", "Booklet"], result.Candidates.Select(c => c.Type));
        Assert.Equal((FrontUrl, ReleaseId), (result.Candidates[0].Url, result.Candidates[0].ReleaseId));
        Assert.Equal($"/release/{ReleaseId}", handler.Requests.Single().AbsolutePath);
    }

    [Fact]
    public async Task Search_ReleaseWithoutCover_GivesNoCandidates_AndABusyServerIsAskedAgain()
    {
        // The 503 comes first and the release second, so the test expects two requests and three
        // candidates from the second answer.
        var answers = new Queue<HttpResponseMessage>([new(HttpStatusCode.ServiceUnavailable), Release()]);
        var busy = new AnsweringHandler(_ => answers.Dequeue());

        var notFound = await Service(new AnsweringHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound))).SearchAsync(new(ReleaseId: ReleaseId));
        var retried = await Service(busy).SearchAsync(new(ReleaseId: ReleaseId));

        Assert.True(notFound.IsSuccess, notFound.ErrorMessage);
        Assert.Empty(notFound.Candidates);
        Assert.Equal(3, retried.Candidates.Count);
        Assert.Equal(2, busy.Requests.Count);
    }

    [Fact]
    public async Task Download_KeepsTheMimeType_AndTheSecondCallComesFromTheCache()
    {
        var handler = new AnsweringHandler(_ => Image());
        var service = new HttpArtworkDownloadService(new HttpClient(handler), new InMemoryArtworkCache());

        var first = await service.DownloadArtworkAsync(FrontUrl, "Front");
        var second = await service.DownloadArtworkAsync(FrontUrl);

        Assert.Equal(TestFiles.Cover, first.Data);
        Assert.Equal(("image/png", "Front"), (first.MimeType, first.Description));
        // Assert.Same expects the cached object itself, and Single shows the second call never
        // reached the handler; it passes no description yet gets "Front" back with the cached
        // result.
        Assert.Same(first, second);
        Assert.Single(handler.Requests);
    }
}
