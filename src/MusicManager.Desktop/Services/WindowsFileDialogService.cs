using System.IO;
using Microsoft.Win32;

namespace MusicManager.Desktop.Services;

/// <summary>
/// <see cref="IFileDialogService"/> auf den Standarddialogen von Windows.
/// </summary>
public sealed class WindowsFileDialogService : IFileDialogService
{
    public string? OpenFileDialog(string filter, string title)
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> OpenFilesDialog(string filter, string title)
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title, Multiselect = true };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public string? SelectFolderDialog(string? initialDirectory, string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // A folder that no longer exists is not passed on, so the dialog opens at its default.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
