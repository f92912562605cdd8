namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Exceptions;

/// <summary>
/// Repräsentiert einen Timeout-Fehler beim Zugriff auf die CoverArtArchive-API.
/// </summary>
public class CoverArtArchiveTimeoutException : CoverArtArchiveException
{
    /// <summary>
    /// Signals that a request or its retries ran out of time.
    /// </summary>
    public CoverArtArchiveTimeoutException(string message) : base(message)
    {
    }

    public CoverArtArchiveTimeoutException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
