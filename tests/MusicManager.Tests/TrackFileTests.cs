/*
 * Runs tag reading and writing against real MP3s that ffmpeg generates in a fresh temporary
 * directory for each test. LoadTrackService over TagLibAudioTagReader turns a file into a track
 * with metadata, embedded cover, duration and status. WriteTagsService over TagLibAudioTagWriter
 * and TemporaryCopySafeFileWriteStrategy stores metadata and artwork, which are then read back
 * with the reader. The failure cases expect an unsuccessful result for a missing file, a blank
 * path or bytes TagLib cannot parse. A failed write must leave the file's content and the
 * directory listing unchanged.
 */
using MusicManager.Application.Services;
using MusicManager.Domain.Enums;
using MusicManager.Domain.ValueObjects;
using MusicManager.Infrastructure.Audio;
using MusicManager.Infrastructure.IO;

namespace MusicManager.Tests;

/// <summary>
/// Opening a file into the editor and saving edited tags into it.
/// </summary>
public class TrackFileTests
{
    private readonly string _directory = TestFiles.NewDirectory();

    [Fact]
    public async Task LoadTrack_ReadsTagsCoverAndDuration()
    {
        var path = TestFiles.Tone(_directory, "song.mp3", 3, "title=Morning Light", "artist=Anna Berg", "album=First Album", "date=2019");
        // ffmpeg writes only text tags, so the cover is added with TagLib directly. The using
        // block releases the file before the service opens it.
        using (var file = TagLib.File.Create(path))
        {
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(TestFiles.Cover)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/png" }];
            file.Save();
        }
        var service = new LoadTrackService(new TagLibAudioTagReader());

        var result = await service.LoadTrackAsync(path);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var track = result.Track!;
        // Compares all four fields in one assertion. The "date=2019" tag is expected back as the
        // year.
        Assert.Equal(("Morning Light", "Anna Berg", "First Album", 2019u), (track.Metadata.Title, track.Metadata.Artist, track.Metadata.Album, track.Metadata.Year));
        Assert.Equal(TestFiles.Cover, track.EmbeddedArtwork!.Data);
        Assert.Equal("image/png", track.EmbeddedArtwork.MimeType);
        // ffmpeg was asked for 3 seconds. The 2.5 to 3.5 range leaves room for MP3 frame rounding
        // and encoder padding.
        Assert.InRange(track.Duration!.Value.TotalSeconds, 2.5, 3.5);
        Assert.Equal(ProcessingStatus.Processed, track.Status);
    }

    [Fact]
    public async Task LoadTrack_MissingFileOrBlankPath_Fails()
    {
        var service = new LoadTrackService(new TagLibAudioTagReader());

        Assert.False((await service.LoadTrackAsync(Path.Combine(_directory, "missing.mp3"))).IsSuccess);
        Assert.False((await service.LoadTrackAsync("  ")).IsSuccess);
    }

    [Fact]
    public async Task WriteTags_WritesMetadataAndCover_ThatReadBack()
    {
        var path = TestFiles.Tone(_directory, "song.mp3");
        var metadata = new TrackMetadata(
            title: "Morning Light", artist: "Anna Berg", albumArtist: "Anna Berg", album: "First Album",
            composer: "Tom Lind", genre: "Pop", year: 2019, trackNumber: 3, discNumber: 1, isrc: "DEA123456789",
            isCompilation: true, totalTracks: 10, totalDiscs: 2, comment: "neu");
        var service = new WriteTagsService(new TagLibAudioTagWriter(new TemporaryCopySafeFileWriteStrategy()));

        var result = await service.WriteTagsAsync(path, metadata, new ArtworkData(TestFiles.Cover, "image/png"));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var readBack = await new TagLibAudioTagReader().ReadTagsAsync(path);
        Assert.Equal(metadata, readBack.Metadata);
        Assert.Equal(TestFiles.Cover, readBack.EmbeddedArtwork!.Data);
        // Only song.mp3 may remain, so any temporary copy made during the write must be gone after
        // success.
        Assert.Equal(["song.mp3"], Directory.GetFiles(_directory).Select(Path.GetFileName));
    }

    [Fact]
    public async Task WriteTags_FileTagLibCannotParse_IsLeftAsItWas()
    {
        var path = Path.Combine(_directory, "broken.mp3");
        await File.WriteAllTextAsync(path, "no audio in here");
        var service = new WriteTagsService(new TagLibAudioTagWriter(new TemporaryCopySafeFileWriteStrategy()));

        // null! passes no artwork while silencing the nullable warning.
        var result = await service.WriteTagsAsync(path, new TrackMetadata(title: "X"), null!);

        Assert.False(result.IsSuccess);
        // The file keeps its original text, so the failed write did not touch it.
        Assert.Equal("no audio in here", await File.ReadAllTextAsync(path));
        Assert.Equal(["broken.mp3"], Directory.GetFiles(_directory).Select(Path.GetFileName));
    }
}
