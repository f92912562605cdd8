/*
 * Main window whose bindings use the container-injected MainViewModel as data context.
 */
using MusicManager.Desktop.ViewModels;

namespace MusicManager.Desktop;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
