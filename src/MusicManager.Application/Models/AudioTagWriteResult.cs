namespace MusicManager.Application.Models;

/// <summary>
/// Resultado de escrita de tags em um arquivo de áudio.
/// </summary>
public sealed record AudioTagWriteResult
{
    public bool IsSuccess { get; init; }
    public string? ErrorMessage { get; init; }
    public AudioTagWriteErrorKind ErrorKind { get; init; }

    /// <summary>
    /// ErrorKind keeps its default (Unknown) here, so read it only when IsSuccess is false.
    /// </summary>
    public static AudioTagWriteResult Success() => new() { IsSuccess = true };
    /// <summary>
    /// Callers that omit the kind get Unknown.
    /// </summary>
    public static AudioTagWriteResult Failure(
        string errorMessage,
        AudioTagWriteErrorKind kind = AudioTagWriteErrorKind.Unknown) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage,
        ErrorKind = kind
    };
}
