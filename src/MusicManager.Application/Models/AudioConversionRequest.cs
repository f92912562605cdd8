using System;

namespace MusicManager.Application.Models;

/// <summary>
/// Anwendungs-Anfrage an den Converter.
/// </summary>
public sealed record AudioConversionRequest
{
    /// <summary>
    /// Der vollständige Pfad zur Source-Datei (z. B. input.wav).
    /// </summary>
    public required string SourceFilePath { get; init; }

    /// <summary>
    /// Der vollständige Pfad für die Ziel-Datei (z. B. output.mp3).
    /// </summary>
    public string? TargetFilePath { get; init; }

    /// <summary>
    /// Die gewünschte Zielbitrate. Standard ist 320 kbps.
    /// </summary>
    public AudioBitrate TargetBitrate { get; init; } = AudioBitrate.Cbr320;

    /// <summary>
    /// Soll ein unnötiges erneutes Encoding vermieden werden? Standard: true.
    /// </summary>
    public bool AvoidUnnecessaryReEncoding { get; init; } = true;
}
