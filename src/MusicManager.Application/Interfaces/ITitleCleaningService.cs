namespace MusicManager.Application.Interfaces;

/// <summary>
/// Cleans video and upload titles in three strengths, from stripping decorations to keeping the
/// title as it is.
/// </summary>
public interface ITitleCleaningService
{
    CleaningResult CleanDefault(string title);

    CleaningResult CleanKeepCommon(string title);

    CleaningResult CleanSafe(string title);
}
