namespace MusicManager.Application.Models;

/// <summary>
/// Shares its first codes with SafeFileWriteErrorKind, but code 4 differs between them.
/// </summary>
public enum AudioTagWriteErrorKind
{
    None = 0,
    FileNotFound = 1,
    FileLocked = 2,
    AccessDenied = 3,
    CorruptOrUnsupportedFormat = 4,
    Unknown = 5
}
