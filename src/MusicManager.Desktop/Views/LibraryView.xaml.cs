/*
 * Library list code-behind; a row double-click runs the view model's edit command for the selected
 * track.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MusicManager.Desktop.ViewModels;

namespace MusicManager.Desktop.Views;

public partial class LibraryView : System.Windows.Controls.UserControl
{
    public LibraryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Checks CanExecute first, so a double-click does nothing when the command is disabled or the
    /// data context is another type.
    /// </summary>
    private void TrackRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LibraryViewModel viewModel &&
            viewModel.EditSelectedTrackCommand.CanExecute(null))
        {
            viewModel.EditSelectedTrackCommand.Execute(null);
        }
    }
}
