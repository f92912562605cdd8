/*
 * Holds the window's child view models and switches the visible view through CurrentView, whose
 * changes drive the four Is...View flags the view binds to. The Show commands set the mode; for
 * Library and Settings they also start a first load when the target looks unloaded and is not
 * busy. OpenFileAsync and the OpenInEditorRequested callbacks wired in the constructor both end by
 * loading a Track into TrackEditor and switching to the editor. IsBusy, ErrorMessage, HasError and
 * StatusMessage carry the load state, and IsBusy also gates OpenFileCommand.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MusicManager.Application.Abstractions;
using MusicManager.Domain.Entities;
using MusicManager.Desktop.Services;

namespace MusicManager.Desktop.ViewModels;

/// <summary>
/// Hauptansichtsmodell des Fensters.
/// Enthält den Dateiauswahldialog und die Navigation zwischen den Ansichten.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly ILoadTrackService _loadTrackService;
    private readonly IFileDialogService _fileDialogService;

    [ObservableProperty]
    private TrackEditorViewModel _trackEditor;

    [ObservableProperty]
    private LibraryViewModel _library;

    [ObservableProperty]
    private QueueViewModel _queue;

    [ObservableProperty]
    private SettingsViewModel _settings;

    /// <summary>
    /// Each change re-raises all four Is...View properties, so the bindings on them refresh
    /// together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrackEditorView))]
    [NotifyPropertyChangedFor(nameof(IsLibraryView))]
    [NotifyPropertyChangedFor(nameof(IsQueueView))]
    [NotifyPropertyChangedFor(nameof(IsSettingsView))]
    private MainViewMode _currentView;

    public bool IsTrackEditorView => CurrentView == MainViewMode.TrackEditor;
    public bool IsLibraryView => CurrentView == MainViewMode.Library;
    public bool IsQueueView => CurrentView == MainViewMode.Queue;
    public bool IsSettingsView => CurrentView == MainViewMode.Settings;

    /// <summary>
    /// Changing this re-queries CanOpenFile, which disables OpenFileCommand while a load runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenFileCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// This is set next to ErrorMessage but not derived from it, so both must be updated together.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _statusMessage = "Bereit";

    /// <summary>
    /// Initialisiert die Viewmodels.
    /// Alle Dependencies werden injiziert.
    /// </summary>
    public MainViewModel(
        ILoadTrackService loadTrackService,
        IFileDialogService fileDialogService,
        TrackEditorViewModel trackEditor,
        LibraryViewModel library,
        QueueViewModel queue,
        SettingsViewModel settings)
    {
        _loadTrackService = loadTrackService ?? throw new ArgumentNullException(nameof(loadTrackService));
        _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
        _trackEditor = trackEditor ?? throw new ArgumentNullException(nameof(trackEditor));
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _queue = queue ?? throw new ArgumentNullException(nameof(queue));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Event-Brücke: Öffne Track im Editor, sobald er in Library oder Queue angefordert wird
        _library.OpenInEditorRequested = OnOpenTrackInEditorRequested;
        _queue.OpenInEditorRequested = OnOpenTrackInEditorRequested;
    }

    /// <summary>
    /// Navigiert zum Bibliotheks-Grid.
    /// </summary>
    [RelayCommand]
    private async Task ShowLibraryAsync()
    {
        CurrentView = MainViewMode.Library;
        // An empty list while not busy is taken to mean the library was never loaded, so a
        // populated or loading library is left alone; a library that is genuinely empty is
        // reloaded on every visit.
        if (Library.Tracks.Count == 0 && !Library.IsBusy)
        {
            await Library.LoadTracksCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Navigiert zur Track-Bearbeitung.
    /// </summary>
    [RelayCommand]
    private void ShowTrackEditor()
    {
        CurrentView = MainViewMode.TrackEditor;
    }

    /// <summary>
    /// Navigiert zur Aufgabenliste.
    /// </summary>
    [RelayCommand]
    private void ShowQueue()
    {
        CurrentView = MainViewMode.Queue;
    }

    /// <summary>
    /// Navigiert zu den Einstellungen.
    /// </summary>
    [RelayCommand]
    private async Task ShowSettingsAsync()
    {
        CurrentView = MainViewMode.Settings;
        // An empty TargetOutputDirectory is taken as the sign that settings were never loaded; the
        // IsBusy check avoids starting a second load while one runs.
        if (string.IsNullOrEmpty(Settings.TargetOutputDirectory) && !Settings.IsBusy)
        {
            await Settings.LoadSettingsCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// This is the target of the Library and Queue callbacks; it fills the editor before switching,
    /// so the view opens on the requested track.
    /// </summary>
    private void OnOpenTrackInEditorRequested(Track track)
    {
        TrackEditor.LoadFromTrack(track);
        CurrentView = MainViewMode.TrackEditor;
    }

    private bool CanOpenFile() => !IsBusy;

    /// <summary>
    /// Öffnet den Datei-Dialog und lädt die gewählte MP3-Datei asynchron.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenFile))]
    public async Task OpenFileAsync(CancellationToken cancellationToken = default)
    {
        // The filter uses description|pattern pairs: MP3 files first, then all files.
        var filePath = _fileDialogService.OpenFileDialog(
            "MP3 Audio (*.mp3)|*.mp3|All Files (*.*)|*.*",
            "MP3-Audiodatei öffnen");

        // A cancelled dialog gives a null or blank path; the method returns before IsBusy or any
        // message is touched.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // IsBusy is set before the await, so CanOpenFile disables the command and a second click
        // cannot start a parallel load.
        IsBusy = true;
        ErrorMessage = null;
        HasError = false;
        StatusMessage = $"Lade '{Path.GetFileName(filePath)}'...";

        try
        {
            var result = await _loadTrackService.LoadTrackAsync(filePath, cancellationToken);
            // Both checks are needed, because a success flag with a null Track is treated as a
            // failure.
            if (result.IsSuccess && result.Track is not null)
            {
                TrackEditor.LoadFromTrack(result.Track);
                CurrentView = MainViewMode.TrackEditor;
                StatusMessage = $"Datei erfolgreich geladen: {Path.GetFileName(filePath)}";
                ErrorMessage = null;
                HasError = false;
            }
            else
            {
                // A generic text is used when the service reports a failure without a message.
                ErrorMessage = result.ErrorMessage ?? "Fehler beim Laden der Audiodatei.";
                HasError = true;
                StatusMessage = "Fehler beim Laden der Datei.";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as an error, so ErrorMessage and HasError stay as they
            // were cleared at the start of the load.
            StatusMessage = "Ladevorgang abgebrochen.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Unerwarteter Fehler: {ex.Message}";
            HasError = true;
            StatusMessage = "Fehler aufgetreten.";
        }
        finally
        {
            // This runs on every path, including cancellation and exceptions, so the command is
            // always re-enabled.
            IsBusy = false;
        }
    }
}
