namespace MusicManager.Application.Models;

/// <summary>
/// Categorization of potential file system transactional failures.
/// </summary>
public enum SafeFileWriteErrorKind
{
    /// <summary>Unknown error.</summary>
    Unknown = 0,

    /// <summary>Target file is locked by another process.</summary>
    FileLocked = 1,

    /// <summary>Disk is full or the OS reported an I/O fault.</summary>
    OutOfSpaceOrIoError = 2,

    /// <summary>Data integrity verification failed after writing.</summary>
    VerificationFailed = 3
}

/// <summary>
/// Represents the result of a transactional file write operation.
/// </summary>
public sealed record SafeFileWriteResult
{
    /// <summary>Gets a value indicating whether the transactional write was successful.</summary>
    public bool IsSuccess { get; init; }

    /// <summary>Gets the error message on failure, or null on success.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Gets the categorized error kind.</summary>
    public SafeFileWriteErrorKind ErrorKind { get; init; }

    /// <summary>
    /// Creates a successful write result.
    /// </summary>
    /// <returns>A successful <see cref="SafeFileWriteResult"/> instance.</returns>
    public static SafeFileWriteResult Success() => new() { IsSuccess = true };

    /// <summary>
    /// Creates a failed write result with a specified error message and kind.
    /// </summary>
    /// <param name="errorMessage">The human-readable error message.</param>
    /// <param name="kind">The kind of error encountered.</param>
    /// <returns>A failed <see cref="SafeFileWriteResult"/> instance.</returns>
    public static SafeFileWriteResult Failure(string errorMessage, SafeFileWriteErrorKind kind = SafeFileWriteErrorKind.Unknown) =>
        new() { IsSuccess = false, ErrorMessage = errorMessage, ErrorKind = kind };
}
