namespace MusicManager.Application.Abstractions;

/// <summary>
/// Represents the result of an automated tool download and installation process.
/// </summary>
public sealed record ToolInstallResult
{
    /// <summary>
    /// Gets a value indicating whether the installation was successful.
    /// </summary>
    public required bool IsSuccess { get; init; }

    /// <summary>
    /// Gets the error message detailing any failure.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets a value indicating whether the failure was caused by an SSL certificate validation error during the download.
    /// </summary>
    public bool IsCertificateError { get; init; }
    /// <summary>
    /// Creates a successful tool installation result.
    /// </summary>
    /// <returns>A success result.</returns>
    public static ToolInstallResult Success()
    {
        // IsCertificateError defaults to false, so a success result never reports a certificate
        // problem.
        return new ToolInstallResult { IsSuccess = true };
    }

    /// <summary>
    /// Creates a failed tool installation result with an error message.
    /// </summary>
    /// <param name="errorMessage">The failure description.</param>
    /// <param name="isCertificateError">Whether the failure was caused by an SSL certificate error.</param>
    /// <returns>A failure result.</returns>
    public static ToolInstallResult Failure(string errorMessage, bool isCertificateError = false)
    {
        // The certificate flag is only ever set on failures; callers can offer the
        // SkipSslCertificateValidationForDownloads retry only when this is true, because other
        // failures would not be helped by it.
        return new ToolInstallResult 
        { 
            IsSuccess = false, 
            ErrorMessage = errorMessage,
            IsCertificateError = isCertificateError
        };
    }
}
