/*
 * Signals an artwork download that ran out of time. Because it derives from
 * ArtworkDownloadException, handlers for that base type also catch it.
 */
namespace MusicManager.Infrastructure.Artwork.Exceptions;

/// <summary>
/// Repräsentiert einen Timeout-Fehler bei Artwork-Download-Operationen.
/// </summary>
public class ArtworkDownloadTimeoutException : ArtworkDownloadException
{
    public ArtworkDownloadTimeoutException(string message) : base(message)
    {
    }

    public ArtworkDownloadTimeoutException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
