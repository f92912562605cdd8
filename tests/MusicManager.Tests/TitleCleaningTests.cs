/*
 * Tests the three title cleaning modes through ITitleCleaningService. CleanDefault strips
 * decorations such as "(Official Video)". CleanKeepCommon leaves some titles untouched and cleans
 * others. CleanSafe only trims whitespace.
 */
using MusicManager.Application.Interfaces;
using MusicManager.Application.Services;

namespace MusicManager.Tests;

public class TitleCleaningTests
{
    private readonly ITitleCleaningService _service = new TitleCleaningService();

    [Fact]
    public void CleanDefault_StripsDecorations_AndFallsBackWhenNothingIsLeft()
    {
        Assert.Equal(new CleaningResult("Song", false), _service.CleanDefault("Song (Official Video) - Lyric Video"));
        // The whole title is decoration, so stripping would leave nothing. The input is kept and
        // the fallback flag is set.
        Assert.Equal(new CleaningResult("(Official Video)", true), _service.CleanDefault("(Official Video)"));
    }

    [Fact]
    public void CleanKeepCommon_KeepsTitlesWithSignals_AndCleansTheOthers()
    {
        Assert.Equal(new CleaningResult("Sweden - Song (Official Video)", false), _service.CleanKeepCommon("Sweden - Song (Official Video)"));
        // This title is cleaned, so "[HD]" is removed.
        Assert.Equal(new CleaningResult("Some Long Song Title Here", false), _service.CleanKeepCommon("Some Long Song Title Here [HD]"));
    }

    [Fact]
    public void CleanSafe_OnlyTrims()
    {
        var (cleaned, usedFallback) = _service.CleanSafe("  Song (Official Video) ");

        Assert.Equal(("Song (Official Video)", false), (cleaned, usedFallback));
    }
}
