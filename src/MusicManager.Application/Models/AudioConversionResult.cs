using System;

namespace MusicManager.Application.Models;

/// <summary>
/// Endresultat einer abgeschlossenen Audio-Konvertierung.
/// Enthält Pfade, Zeitdauer und Qualitätsinformationen.
/// </summary>
public sealed record AudioConversionResult
{
    /// <summary>
    /// Erfolg?
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Pfad der erzeugten (Ziel-)Datei bei Erfolg.
    /// </summary>
    public string? TargetFilePath { get; init; }

    /// <summary>
    /// Dauer der Audiodatei.
    /// </summary>
    public TimeSpan? Duration { get; init; }

    /// <summary>
    /// Bitrate der Ziel-Datei in Kbps.
    /// </summary>
    public int? OutputBitrateKbps { get; init; }

    /// <summary>
    /// Wurde tatsächlich re-encodiert (true) oder nicht (false)?
    /// </summary>
    public bool WasReEncoded { get; init; }

    /// <summary>
    /// Fehlermeldung im Misserfolgsfall.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Factory-Methode für ein erfolgreiches Ergebnis.
    /// </summary>
    public static AudioConversionResult Success(
        string targetFilePath,
        TimeSpan duration,
        int bitrateKbps,
        bool wasReEncoded) =>
        new()
        {
            IsSuccess = true,
            TargetFilePath = targetFilePath,
            Duration = duration,
            OutputBitrateKbps = bitrateKbps,
            WasReEncoded = wasReEncoded
        };

    /// <summary>
    /// Factory-Methode für ein fehlgeschlagenes Ergebnis.
    /// </summary>
    public static AudioConversionResult Failure(string errorMessage) =>
        new()
        {
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
}
