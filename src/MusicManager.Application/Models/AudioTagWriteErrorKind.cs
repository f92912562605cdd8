namespace MusicManager.Application.Models;

/// <summary>
/// Tipo de erro tipado para falhas na escrita de tags de áudio.
/// Permite que o VM ajuste UX sem depender de texto de exceção do FFmpeg.
/// </summary>
public enum AudioTagWriteErrorKind
{
    /// <summary>
    /// Unknown is the default value, so successful write results also report it.
    /// </summary>
    Unknown,
    Cancelled,
    Timeout,
    FFmpegMissing,
    InvalidInput,
    UnsupportedFormat,
    None,
    FileNotFound,
    FileLocked,
    AccessDenied,
    CorruptOrUnsupportedFormat,
    ValidationFailed,
}
