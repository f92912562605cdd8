/*
 * Error kinds for a safe file write result; None is the zero value.
 */
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Models;

public enum SafeFileWriteErrorKind
{
    None = 0,
    FileNotFound = 1,
    FileLocked = 2,
    AccessDenied = 3,
    ValidationFailed = 4,
    Unknown = 5,
    InternalError = 6,
    InvalidInput = 7,
    Cancelled = 8
}
