/*
 * Tests LibraryService over a real SQLite file in a new directory for each test instance.
 * NewLibraryAsync builds a pooled context factory and runs the initializer on it. It then wraps
 * the repository and the TagLib reader in the service, and QueueTests uses it too. The tests cover
 * adding, search by text and by year, rescanning from the file's tags, removal, a repeated path,
 * and removing an unknown id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using MusicManager.Application.Models;
using MusicManager.Application.Services;
using MusicManager.Domain.Entities;
using MusicManager.Domain.Enums;
using MusicManager.Domain.ValueObjects;
using MusicManager.Infrastructure.Audio;
using MusicManager.Infrastructure.Persistence;

namespace MusicManager.Tests;

public class LibraryTests
{
    private readonly string _directory = TestFiles.NewDirectory();

    /// <summary>A library on a new database file, set up as the program starts it.</summary>
    internal static async Task<LibraryService> NewLibraryAsync(string directory)
    {
        var options = new DatabaseOptions { DatabasePath = Path.Combine(directory, "db", "library.db") };
        var factory = new PooledDbContextFactory<MusicManagerDbContext>(
            new DbContextOptionsBuilder<MusicManagerDbContext>().UseSqlite(options.ConnectionString).Options);
        // The initializer runs on the same factory before the repository is built, so the database
        // exists before the service queries it.
        await new SqliteDatabaseInitializer(factory, options).InitializeAsync();
        return new LibraryService(new SqliteTrackRepository(factory), new TagLibAudioTagReader());
    }

    [Fact]
    public async Task Library_AddsSearchesRescansAndRemovesTracks()
    {
        var library = await NewLibraryAsync(_directory);
        // Only alpha has a real file. Its tags differ from the metadata stored below: the title
        // adds "(Remaster)" and there is no year, which is what the rescan checks later.
        var file = TestFiles.Tone(_directory, "alpha.mp3", 2, "title=Alpha Song (Remaster)", "artist=Anna Berg");
        var alpha = new Track(Guid.NewGuid(), file, new TrackMetadata(title: "Alpha Song", artist: "Anna Berg", year: 1999));
        var beta = new Track(Guid.NewGuid(), Path.Combine(_directory, "beta.mp3"), new TrackMetadata(title: "Beta", artist: "Tom Lind", year: 2005));

        Assert.True((await library.AddOrUpdateTrackAsync(alpha)).IsSuccess);
        Assert.True((await library.AddOrUpdateTrackAsync(beta)).IsSuccess);

        Assert.Equal([alpha.Id], (await library.SearchTracksAsync(new TrackSearchFilter(SearchText: "alpha"))).Select(t => t.Id));
        // The search text "1999" finds alpha, so a text search is expected to match the year as
        // well as the title.
        Assert.Equal([alpha.Id], (await library.SearchTracksAsync(new TrackSearchFilter(SearchText: "1999"))).Select(t => t.Id));
        // Beta's path points at no file, yet filtering on the year 2005 still finds it, because
        // searches read only the stored metadata.
        Assert.Equal([beta.Id], (await library.SearchTracksAsync(new TrackSearchFilter(Year: 2005))).Select(t => t.Id));

        Assert.True((await library.RescanTrackAsync(alpha.Id)).IsSuccess);
        var rescanned = await library.GetTrackByIdAsync(alpha.Id);
        Assert.Equal("Alpha Song (Remaster)", rescanned!.Metadata.Title);
        // The year 1999 is gone after the rescan, so the file's tags replace the stored metadata
        // rather than being merged into it.
        Assert.Null(rescanned.Metadata.Year);
        Assert.Equal(ProcessingStatus.Processed, rescanned.Status);

        Assert.True((await library.RemoveTrackAsync(alpha.Id)).IsSuccess);
        Assert.Equal([beta.Id], (await library.GetAllTracksAsync()).Select(t => t.Id));
    }

    [Fact]
    public async Task Library_SamePathAgain_UpdatesTheEntryUnderItsId()
    {
        var library = await NewLibraryAsync(_directory);
        var path = Path.Combine(_directory, "song.mp3");
        var first = new Track(Guid.NewGuid(), path, new TrackMetadata(title: "Old"));
        await library.AddOrUpdateTrackAsync(first);

        // The same path comes with a new id. The test expects one row that keeps the first id and
        // takes the new title.
        var result = await library.AddOrUpdateTrackAsync(new Track(Guid.NewGuid(), path, new TrackMetadata(title: "New")));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var stored = Assert.Single(await library.GetAllTracksAsync());
        Assert.Equal((first.Id, "New"), (stored.Id, stored.Metadata.Title));
    }

    [Fact]
    public async Task RemoveTrack_UnknownId_Fails()
    {
        var library = await NewLibraryAsync(_directory);

        Assert.False((await library.RemoveTrackAsync(Guid.NewGuid())).IsSuccess);
    }
}
