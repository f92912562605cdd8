namespace MusicManager.Application.Models;

/// <summary>
/// Resultado genérico de operação na biblioteca (playlist, track).
/// </summary>
/// <param name="IsSuccess">Indica se a operação foi bem-sucedida.</param>
/// <param name="ErrorMessage">Mensagem de erro em caso de falha.</param>
public sealed record LibraryOperationResult(bool IsSuccess, string? ErrorMessage = null)
{
    /// <summary>
    /// Cria resultado de sucesso.
    /// </summary>
    public static LibraryOperationResult Success() => new(true);

    /// <summary>
    /// Cria resultado de falha com mensagem.
    /// </summary>
    public static LibraryOperationResult Failure(string message) => new(false, message);
}
