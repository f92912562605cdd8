namespace MusicManager.Desktop.Services;

/// <summary>
/// Öffnet Datei- und Ordnerdialoge, damit die Viewmodels keine Fenster kennen müssen.
/// </summary>
public interface IFileDialogService
{
    /// <summary>
    /// Returns the chosen file, or null when the dialog is cancelled.
    /// </summary>
    string? OpenFileDialog(string filter, string title);

    /// <summary>
    /// Returns the chosen files; a cancelled dialog gives an empty list.
    /// </summary>
    IReadOnlyList<string> OpenFilesDialog(string filter, string title);

    /// <summary>
    /// Returns the chosen folder, or null when the dialog is cancelled.
    /// </summary>
    string? SelectFolderDialog(string? initialDirectory, string title);
}
