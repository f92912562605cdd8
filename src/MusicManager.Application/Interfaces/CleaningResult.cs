namespace MusicManager.Application.Interfaces;

/// <summary>
/// The cleaned title, and whether the original had to be kept because cleaning left nothing.
/// </summary>
public readonly record struct CleaningResult(string Cleaned, bool UsedFallback)
{
    public static implicit operator CleaningResult((string Cleaned, bool UsedFallback) result) =>
        new(result.Cleaned, result.UsedFallback);
}
