using System;

namespace MusicManager.Application.Models;

/// <summary>
/// Fortschrittsinformation für eine laufende Audio-Konvertierung.
/// </summary>
public sealed record AudioConversionProgress
{
    /// <summary>
    /// Geschätzter Fortschritt in Prozent (0–100).
    /// </summary>
    public double Percentage { get; init; }

    /// <summary>
    /// Die aktuelle verstrichene Zeit in der Source-Datei.
    /// </summary>
    public TimeSpan CurrentTime { get; init; }

    /// <summary>
    /// Die Gesamtdauer der Source-Datei.
    /// </summary>
    public TimeSpan TotalTime { get; init; }

    /// <summary>
    /// Das aktuelle Geschwindigkeits-Verhältnis, falls bekannt.
    /// </summary>
    public double? ProcessingSpeedRatio { get; init; }

    /// <summary>
    /// Die aktuelle Bitrate in Kbps, falls bekannt.
    /// </summary>
    public int? CurrentBitrateKbps { get; init; }
}
