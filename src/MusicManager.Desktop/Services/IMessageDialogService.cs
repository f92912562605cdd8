namespace MusicManager.Desktop.Services;

/// <summary>
/// Zeigt Fehlermeldungen und Rückfragen an den Benutzer.
/// </summary>
public interface IMessageDialogService
{
    void ShowError(string message, string title);

    /// <summary>
    /// Returns true only when the user confirms.
    /// </summary>
    bool ShowConfirmation(string message, string title);
}
