namespace MusicManager.Desktop.Views;

public partial class QueueView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The XAML declares only a URL text box; everything else comes from bindings.
    /// </summary>
    public QueueView()
    {
        InitializeComponent();
    }
}
