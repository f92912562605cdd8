namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Exceptions;

/// <summary>
/// Repräsentiert einen generischen Fehler beim Zugriff auf die CoverArtArchive-API.
/// </summary>
public class CoverArtArchiveException : Exception
{
    /// <summary>
    /// Base for all Cover Art Archive failures; API and timeout errors derive from it.
    /// </summary>
    public CoverArtArchiveException(string message) : base(message)
    {
    }

    public CoverArtArchiveException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
