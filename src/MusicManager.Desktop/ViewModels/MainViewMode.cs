namespace MusicManager.Desktop.ViewModels;

/// <summary>
/// Die Ansichten des Hauptfensters; TrackEditor ist der Standardwert, mit dem das Fenster öffnet.
/// </summary>
public enum MainViewMode
{
    TrackEditor,
    Library,
    Queue,
    Settings
}
