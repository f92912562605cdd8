using System.Net;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Exceptions;

/// <summary>
/// Repräsentiert einen API-Fehler von CoverArtArchive beim Ausführen einer Suche.
/// </summary>
public class CoverArtArchiveApiException : CoverArtArchiveException
{
    /// <summary>
    /// HTTP-Statuscode der fehlgeschlagenen Anfrage.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// Carries the HTTP status so callers can tell, for example, rate limiting from other server
    /// errors.
    /// </summary>
    public CoverArtArchiveApiException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public CoverArtArchiveApiException(string message, HttpStatusCode statusCode, Exception innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
