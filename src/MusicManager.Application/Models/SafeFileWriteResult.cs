namespace MusicManager.Application.Models;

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
