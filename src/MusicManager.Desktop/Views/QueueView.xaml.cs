/*
 * Queue view code-behind; it only loads its XAML markup.
 */
namespace MusicManager.Desktop.Views;

public partial class QueueView : System.Windows.Controls.UserControl
{
    public QueueView()
    {
        InitializeComponent();
    }
}
