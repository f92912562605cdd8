/*
 * Settings view code-behind; it only loads its XAML markup.
 */
namespace MusicManager.Desktop.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
