namespace MusicManager.Application.Models;

/// <summary>
/// Represents the outcome of an audio tag write operation.
/// </summary>
public sealed record WriteTagsResult
{
    /// <summary>
    /// Gets a value indicating whether the tags were written successfully.
    /// </summary>
    public required bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the error message if the write operation failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Creates a successful write result.
    /// </summary>
    /// <returns>The success result.</returns>
    public static WriteTagsResult Success()
    {
        // ErrorMessage stays null on success, so callers should test IsSuccess rather than the
        // message.
        return new WriteTagsResult { IsSuccess = true };
    }

    /// <summary>
    /// Creates a failed write result with an error message.
    /// </summary>
    /// <param name="errorMessage">The failure description.</param>
    /// <returns>The failure result.</returns>
    public static WriteTagsResult Failure(string errorMessage)
    {
        // The message is stored as given; nothing here rejects a null or empty string, so a
        // failure can carry no text.
        return new WriteTagsResult { IsSuccess = false, ErrorMessage = errorMessage };
    }
}
