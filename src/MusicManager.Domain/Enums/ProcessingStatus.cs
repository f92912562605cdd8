namespace MusicManager.Domain.Enums;

/// <summary>
/// Entspricht der Spalte ProcessingStatus (INTEGER).
/// </summary>
public enum ProcessingStatus
{
    /// <summary>Reserviert für die Zukunft.</summary>
    None = 0,

    /// <summary>Aus Datenbank geladen, aber unverarbeitet (nach einem Neustart).</summary>
    Loaded = 1,

    /// <summary>Wird gerade verarbeitet.</summary>
    Processing = 2,

    /// <summary>Verarbeitung abgeschlossen (Metadaten gelesen UND beide Hashes berechnet).</summary>
    Processed = 3,

    /// <summary>Fehlerzustand.</summary>
    Error = 4
}
