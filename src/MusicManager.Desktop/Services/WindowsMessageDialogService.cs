using System.Windows;

namespace MusicManager.Desktop.Services;

/// <summary>
/// <see cref="IMessageDialogService"/> auf der MessageBox von WPF.
/// </summary>
public sealed class WindowsMessageDialogService : IMessageDialogService
{
    public void ShowError(string message, string title)
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public bool ShowConfirmation(string message, string title)
    {
        // Only Yes maps to true; No or any other result counts as not confirmed.
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}
