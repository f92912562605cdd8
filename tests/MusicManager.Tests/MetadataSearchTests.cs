/*
 * Tests the metadata search with MusicBrainz answered from a JSON test file, and tests the scoring
 * rules of MetadataMatcher directly. Service builds one MusicBrainz provider for each handler
 * given, so a test can mix failing and working providers, and the search and the matcher share one
 * normalizer. The search tests check the query sent, the order and scores of the candidates, and
 * how failures of some or all providers are reported. MatchingRulesTests checks the score of each
 * criterion and how titles and artists are cleaned.
 */
using System.Net;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Application.Services;
using MusicManager.Domain.ValueObjects;
using MusicManager.Infrastructure.Metadata.MusicBrainz;

namespace MusicManager.Tests;

/// <summary>
/// The editor's and the queue's metadata search, with MusicBrainz answered from test data.
/// </summary>
public class MetadataSearchTests
{
    internal static AnsweringHandler MusicBrainz() =>
        new(_ => AnsweringHandler.Json(TestFiles.Data("musicbrainz-recordings.json")));

    internal static SearchMetadataService Service(params HttpMessageHandler[] musicBrainzHandlers)
    {
        var normalizer = new MetadataNormalizer();
        // Each handler gets its own HttpClient and client, so a failing provider and a working one
        // in the same test keep separate answers and request logs.
        IMetadataProvider[] providers = [.. musicBrainzHandlers.Select(h => new MusicBrainzMetadataProvider(new MusicBrainzClient(new HttpClient(h))))];
        return new SearchMetadataService(providers, normalizer, new MetadataMatcher(normalizer));
    }

    [Fact]
    public async Task Search_ReturnsScoredSortedCandidates_WithTheirMusicBrainzIds()
    {
        var handler = MusicBrainz();
        // The title carries video noise and the artist a featured credit. The ISRC is present, so
        // the query assertion expects the search to be made by ISRC alone.
        var request = new MetadataSearchRequest(
            new TrackMetadata(title: "Morning Light (Official Video)", artist: "Anna Berg feat. Tom Lind", isrc: "DEA123456789"),
            TimeSpan.FromSeconds(3));

        var result = await Service(handler).SearchAsync(request);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Contains("query=isrc%3ADEA123456789", handler.Requests.Single().Query);
        // The candidates come back sorted by confidence, with the ISRC match first.
        Assert.Equal(["First Album", "Greatest Hits", "Live in Town"], result.Candidates.Select(c => c.Metadata.Album));
        var best = result.Candidates[0];
        Assert.Equal(1.0, best.Confidence);
        Assert.Equal(
            new TrackMetadata(title: "Morning Light", artist: "Anna Berg feat. Tom Lind", album: "First Album", year: 2019,
                trackNumber: 3, discNumber: 1, totalTracks: 10, isrc: "DEA123456789"),
            best.Metadata);
        Assert.Equal(TimeSpan.FromSeconds(3), best.Duration);
        Assert.Equal("5b8e1c3a-7f2d-4c61-9a0e-2d4f6b8a1c01", best.ProviderIdentifiers["MusicBrainzRecordingId"]);
        Assert.Equal("9d1b2c3e-5f60-4a7b-8c9d-0e1f2a3b4c01", best.ProviderIdentifiers["MusicBrainzReleaseId"]);
        // The year 3019 is refused by TrackMetadata and left out; the candidate stays.
        Assert.Null(result.Candidates[1].Metadata.Year);
        // The third album's candidate is expected to score at most 0.6.
        Assert.InRange(result.Candidates[2].Confidence, 0.0, 0.6);
    }

    [Fact]
    public async Task Search_OneProviderFailing_IsAWarning_EveryProviderFailing_IsAFailure()
    {
        var failing = new AnsweringHandler(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        var working = MusicBrainz();
        var request = new MetadataSearchRequest(new TrackMetadata(title: "Morning Light", artist: "Anna Berg"));

        // HttpClient reports a timeout as a TaskCanceledException. The test expects it to become
        // one warning, like the 500, and not to end the search.
        var timingOut = new AnsweringHandler(_ => throw new TaskCanceledException());

        var partly = await Service(failing, working).SearchAsync(request);
        var failed = await Service(failing).SearchAsync(request);
        var partlyTimedOut = await Service(timingOut, MusicBrainz()).SearchAsync(request);

        // With one provider of two failing, the search succeeds with the working provider's three
        // candidates and one warning. With the only provider failing, it fails and still carries
        // one warning.
        Assert.True(partly.IsSuccess);
        Assert.Single(partly.Warnings);
        Assert.Equal(3, partly.Candidates.Count);
        Assert.True(partlyTimedOut.IsSuccess);
        Assert.Single(partlyTimedOut.Warnings);
        // Without an ISRC, the query joins the quoted recording title and artist with AND. It is
        // unescaped before comparing.
        Assert.Contains("recording:\"Morning Light\" AND artist:\"Anna Berg\"", Uri.UnescapeDataString(working.Requests.Single().Query));
        Assert.False(failed.IsSuccess);
        Assert.Single(failed.Warnings);
    }
}

/// <summary>
/// The rules the scoring of candidates rests on.
/// </summary>
public class MatchingRulesTests
{
    private readonly MetadataNormalizer _normalizer = new();

    private MetadataMatchResult Match(TrackMetadata request, TrackMetadata candidate) =>
        new MetadataMatcher(_normalizer).Match(new MetadataSearchRequest(request), new MetadataCandidate(candidate, "Test", 0.5));

    /// <summary>
    /// Single throws unless exactly one evidence entry has the criterion's name, so each criterion
    /// is expected once per match.
    /// </summary>
    private static double Score(MetadataMatchResult result, string criterion) =>
        result.Evidence.Single(e => e.Criterion == criterion).Score;

    [Fact]
    public void Isrc_MatchAdds_ConflictSubtracts()
    {
        // ISRCs are compared ignoring case. A match adds 0.50, and two ISRCs that are both present
        // but differ subtract 0.40.
        Assert.Equal(0.50, Score(Match(new(isrc: "DEA123456789"), new(isrc: "dea123456789")), "ISRC"));
        Assert.Equal(-0.40, Score(Match(new(isrc: "DEA123456789"), new(isrc: "DEA123456780")), "ISRC"));
    }

    [Fact]
    public void Credits_WithSeveralArtists_MatchInAnyOrder_AndByTheMainArtist()
    {
        // The same two names in another order with other separators score the full 0.30. A
        // featured credit matching only the main artist scores 0.28, and different artists score
        // −0.20.
        Assert.Equal(0.30, Score(Match(new(artist: "Anna Berg & Tom Lind"), new(artist: "Tom Lind, Anna Berg")), "Artist"));
        Assert.Equal(0.28, Score(Match(new(artist: "Anna Berg feat. Tom Lind"), new(artist: "Anna Berg")), "Artist"));
        Assert.Equal(-0.20, Score(Match(new(artist: "Anna Berg"), new(artist: "Tom Lind")), "Artist"));
    }

    [Fact]
    public void VersionTags_ThatDiffer_AreAConflict()
    {
        Assert.True(Match(new(title: "Morning Light (Remix)"), new(title: "Morning Light")).HasVersionConflict);
        // "(Live)" and "- Live" are read as the same version tag, while a remix tag set against a
        // title with no tag is a conflict.
        Assert.False(Match(new(title: "Morning Light (Live)"), new(title: "Morning Light - Live")).HasVersionConflict);
        Assert.Equal(["Extended Mix"], _normalizer.Normalize(new TrackMetadata(title: "Morning Light (Extended Mix)")).VersionTags);
    }

    [Fact]
    public void VideoNoise_IsRemovedFromTitlesAndArtists()
    {
        var normalized = _normalizer.Normalize(new TrackMetadata(title: "Morning Light (Official Video) - Lyrics", artist: "Anna Berg - Topic"));

        Assert.Equal(("Anna Berg", "Morning Light"), (normalized.Artist, normalized.Title));
        // "[HD]" is removed before comparing, so the title scores the full 0.30.
        Assert.Equal(0.30, Score(Match(new(title: "Morning Light [HD]"), new(title: "Morning Light")), "Title"));
    }
}
