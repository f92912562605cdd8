namespace MusicManager.Infrastructure.Artwork.Exceptions;

/// <summary>
/// Repräsentiert einen generischen Fehler bei Artwork-Download-Operationen.
/// </summary>
public class ArtworkDownloadException : Exception
{
    /// <summary>
    /// Base type for artwork download failures, so callers can catch timeouts and other download
    /// errors together.
    /// </summary>
    public ArtworkDownloadException(string message) : base(message)
    {
    }

    public ArtworkDownloadException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
