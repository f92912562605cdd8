/*
 * Checks that JsonSettingsService saves UserSettings to a JSON file and reads them back, and that
 * it falls back to defaults when the file cannot be parsed. xUnit builds a new instance for each
 * test, so each test gets its own temporary directory and settings file.
 */
using MusicManager.Application.Models;
using MusicManager.Infrastructure.Settings;

namespace MusicManager.Tests;

public class SettingsTests
{
    private readonly string _path = Path.Combine(TestFiles.NewDirectory(), "settings.json");

    [Fact]
    public async Task SavedSettings_LoadBack()
    {
        var settings = new UserSettings { TargetOutputDirectory = "/music/out", TargetBitrate = AudioBitrate.Cbr192, MaxQueueConcurrency = 4, AutoTag = false };

        await new JsonSettingsService(_path).SaveSettingsAsync(settings);

        // A second service instance reads the file, so the comparison depends on what reached disk
        // and not on state held by the saving instance.
        Assert.Equal(settings, await new JsonSettingsService(_path).GetSettingsAsync());
    }

    [Fact]
    public async Task MalformedFile_GivesDefaults()
    {
        // Truncated JSON fails to parse. The test expects the service's defaults instead of an
        // exception.
        await File.WriteAllTextAsync(_path, "{ not json");
        var service = new JsonSettingsService(_path);

        Assert.Equal(service.GetDefaultSettings(), await service.GetSettingsAsync());
    }
}
