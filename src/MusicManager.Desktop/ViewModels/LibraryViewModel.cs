/*
 * The view model backs the library screen. It loads or searches tracks through the library
 * service, wraps each Track in a LibraryTrackItemViewModel, and exposes them as an observable
 * collection together with a count and status and error text. Commands act on the selected track:
 * remove it after confirmation, rescan its tags, show its file in Explorer, or re-read it from
 * disk and pass it to OpenInEditorRequested. IsBusy is set at the start of each async operation
 * and cleared in finally. Through CanExecute it gates every command except OpenInExplorer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;
using MusicManager.Desktop.Services;

namespace MusicManager.Desktop.ViewModels;

/// <summary>
/// ViewModel responsible for the library view, providing track listing,
/// search and navigation into the track editor.
/// </summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// Source for listing, searching, removing, rescanning and fetching single tracks by id.
    /// </summary>
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Used only by EditSelectedTrackAsync to re-read a track file from disk before editing.
    /// </summary>
    private readonly ILoadTrackService _loadTrackService;
    private readonly IMessageDialogService _messageDialogService;
    /// <summary>
    /// Optional; every call uses the null-conditional operator, so a null logger just skips
    /// logging.
    /// </summary>
    private readonly ILogger<LibraryViewModel>? _logger;

    public LibraryViewModel(
        ILibraryService libraryService,
        ILoadTrackService loadTrackService,
        IMessageDialogService messageDialogService,
        ILogger<LibraryViewModel>? logger = null)
    {
        // Required services throw ArgumentNullException when missing, while the logger may stay
        // null.
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _loadTrackService = loadTrackService ?? throw new ArgumentNullException(nameof(loadTrackService));
        _messageDialogService = messageDialogService ?? throw new ArgumentNullException(nameof(messageDialogService));
        _logger = logger;
        // Assigns the backing field so bindings see an empty, non-null list before the first load,
        // without raising PropertyChanged during construction.
        _tracks = new ObservableCollection<LibraryTrackItemViewModel>();
    }

    /// <summary>
    /// Gets or sets an action invoked when the user requests editing of a track.
    /// Set by MainViewModel to navigate to the track editor.
    /// </summary>
    public Action<Track>? OpenInEditorRequested { get; set; }

    /// <summary>
    /// Load and search replace the whole collection, which raises a change for Tracks; removal
    /// mutates the existing collection in place instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<LibraryTrackItemViewModel> _tracks;

    /// <summary>
    /// Each selection change re-evaluates the four selection-based commands, so their buttons
    /// enable or disable right away.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedTrackCommand))]
    [NotifyCanExecuteChangedFor(nameof(RescanSelectedTrackCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenInExplorerCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedTrackCommand))]
    private LibraryTrackItemViewModel? _selectedTrack;
    /// <summary>
    /// Changing the text starts nothing by itself; a search runs only when SearchCommand executes.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Re-evaluates six commands whenever busy state flips; OpenInExplorer is not listed because
    /// its CanExecute ignores IsBusy.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadTracksCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedTrackCommand))]
    [NotifyCanExecuteChangedFor(nameof(RescanSelectedTrackCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedTrackCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "Bereit";

    /// <summary>
    /// Set together with ErrorMessage; the async operations clear both before they start work.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Mirrors Tracks.Count after each load, search or successful removal.
    /// </summary>
    [ObservableProperty]
    private int _totalTrackCount;

    // ── Commands ──

    bool CanLoadOrSearch() => !IsBusy;

    /// <summary>Loads all tracks from the library (no search filter).</summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrSearch))]
    public async Task LoadTracksAsync(CancellationToken cancellationToken = default)
    {
        // Disables the gated commands at once so the UI cannot start an overlapping operation.
        IsBusy = true;
        StatusMessage = "Lade Bibliothek...";
        ErrorMessage = null;
        HasError = false;

        try
        {
            var tracks = await _libraryService.GetAllTracksAsync(cancellationToken);
            ApplyTracks(tracks);
            // Reads the count only after ApplyTracks has updated it.
            StatusMessage = $"{TotalTrackCount} Track(s) geladen.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when this call's own token was cancelled; a cancellation exception from
            // another source falls through to the generic error handler.
            StatusMessage = "Ladevorgang abgebrochen.";
        }
        catch (Exception ex)
        {
            // Exception details go to the log only, while the user sees a fixed message.
            _logger?.LogError(ex, "Unexpected error while loading library tracks.");
            ErrorMessage = "Die Bibliothek konnte nicht geladen werden.";
            HasError = true;
            StatusMessage = "Fehler beim Laden.";
        }
        finally
        {
            // Runs on every path, so the commands are re-enabled after success, failure or
            // cancellation.
            IsBusy = false;
        }
    }

    /// <summary>Searches tracks by the text in <see cref="SearchText"/> using TrackSearchFilter.</summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrSearch))]
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        // An empty or whitespace-only query loads the full library instead; for example, "   "
        // shows all tracks.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            // LoadTracksAsync manages IsBusy and status itself, so this method returns immediately
            // afterwards.
            await LoadTracksAsync(cancellationToken);
            return;
        }

        IsBusy = true;
        StatusMessage = $"Suche nach '{SearchText}'...";
        ErrorMessage = null;
        HasError = false;

        try
        {
            // Only SearchText is supplied; every other filter parameter keeps its default.
            var filter = new TrackSearchFilter(
                SearchText: SearchText);

            var results = await _libraryService.SearchTracksAsync(filter, cancellationToken);
            ApplyTracks(results);
            // For example, three results for "Queen" yield "3 Treffer für 'Queen'.".
            StatusMessage = $"{TotalTrackCount} Treffer für '{SearchText}'.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            StatusMessage = "Suche abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error while searching library tracks.");
            ErrorMessage = "Die Suche konnte nicht durchgeführt werden.";
            HasError = true;
            StatusMessage = "Fehler bei der Suche.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Clears the search text and reloads all tracks.</summary>
    [RelayCommand(CanExecute = nameof(CanLoadOrSearch))]
    public async Task ClearSearchAsync(CancellationToken cancellationToken = default)
    {
        // Clears the box first so the text and the unfiltered list agree; LoadTracksAsync never
        // reads SearchText.
        SearchText = string.Empty;
        await LoadTracksAsync(cancellationToken);
    }

    bool CanActOnSelectedTrack() => SelectedTrack is not null && !IsBusy;

    /// <summary>
    /// Removes the selected track from the library (DB only, file stays).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanActOnSelectedTrack))]
    public async Task RemoveSelectedTrackAsync(CancellationToken cancellationToken = default)
    {
        // Guards direct calls that bypass CanExecute.
        if (SelectedTrack is null) return;

        // Captured because SelectedTrack can change during the dialog or the await, and every
        // later step must target the same item.
        var trackToRemove = SelectedTrack;

        // Declining returns before any state changes, so status and error text stay as they were.
        if (!_messageDialogService.ShowConfirmation(
            $"Soll der Track '{trackToRemove.DisplayTitle}' wirklich aus der Bibliothek entfernt werden?",
            "Track entfernen"))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        HasError = false;
        StatusMessage = "Entferne Track...";

        try
        {
            // Failure is reported through IsSuccess and ErrorMessage rather than by an exception.
            var result = await _libraryService.RemoveTrackAsync(trackToRemove.Id, cancellationToken);
            if (result.IsSuccess)
            {
                // Removes in place instead of reloading, then recomputes the count from the
                // remaining items.
                Tracks.Remove(trackToRemove);
                TotalTrackCount = Tracks.Count;

                // Clears the selection only if it still points at the removed item, keeping any
                // newer selection.
                if (SelectedTrack == trackToRemove)
                {
                    SelectedTrack = null;
                }

                StatusMessage = "Track aus der Bibliothek entfernt.";
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "Der Track konnte nicht entfernt werden.";
                HasError = true;
                StatusMessage = "Fehler beim Entfernen.";
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            StatusMessage = "Vorgang abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error while removing track '{TrackId}'.", trackToRemove.Id);
            ErrorMessage = "Der Track konnte nicht entfernt werden.";
            HasError = true;
            StatusMessage = "Fehler beim Entfernen.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-reads metadata from the track's file on disk and updates the database.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanActOnSelectedTrack))]
    public async Task RescanSelectedTrackAsync(CancellationToken cancellationToken = default)
    {
        // Guards direct calls that bypass CanExecute.
        if (SelectedTrack is null) return;

        var trackToRescan = SelectedTrack;

        IsBusy = true;
        ErrorMessage = null;
        HasError = false;
        StatusMessage = "Lese Tags neu ein...";

        try
        {
            // The rescan result carries no track, so a second call fetches the updated record.
            var result = await _libraryService.RescanTrackAsync(trackToRescan.Id, cancellationToken);
            if (result.IsSuccess)
            {
                var updatedTrack = await _libraryService.GetTrackByIdAsync(trackToRescan.Id, cancellationToken);
                // If the track can no longer be found, the item stays unchanged but success is
                // still reported.
                if (updatedTrack is not null)
                {
                    // Updates the existing item in place, so its position in the list and the
                    // selection are preserved.
                    trackToRescan.UpdateFrom(updatedTrack);
                }
                StatusMessage = "Tags erfolgreich neu eingelesen.";
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "Die Tags konnten nicht neu eingelesen werden.";
                HasError = true;
                StatusMessage = "Fehler beim Neueinlesen.";
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            StatusMessage = "Vorgang abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error while rescanning track '{TrackId}'.", trackToRescan.Id);
            ErrorMessage = "Die Tags konnten nicht neu eingelesen werden.";
            HasError = true;
            StatusMessage = "Fehler beim Neueinlesen.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Not gated by IsBusy, so Explorer can be opened while another operation is running.
    /// </summary>
    bool CanOpenInExplorer() => SelectedTrack is not null;

    /// <summary>
    /// Opens the folder containing the selected track's file in Windows Explorer.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenInExplorer))]
    public void OpenInExplorer()
    {
        if (SelectedTrack is null) return;

        try
        {
            var filePath = SelectedTrack.FilePath;

            // A missing file produces a message here instead of starting Explorer with a path it
            // cannot select.
            if (!File.Exists(filePath))
            {
                // Sets only the error, leaving StatusMessage as it was.
                ErrorMessage = $"Die Datei '{filePath}' existiert nicht auf dem Datenträger.";
                HasError = true;
                return;
            }

            // Use explorer.exe /select, to highlight the file.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Logs the path and shows a fixed message if starting the process throws.
            _logger?.LogError(ex, "Unexpected error while opening file '{FilePath}' in Explorer.", SelectedTrack.FilePath);
            ErrorMessage = "Die Datei konnte nicht im Explorer angezeigt werden.";
            HasError = true;
        }
    }

    /// <summary>
    /// Same rule as CanActOnSelectedTrack, kept as its own method for this command.
    /// </summary>
    bool CanEditSelectedTrack() => SelectedTrack is not null && !IsBusy;

    /// <summary>
    /// Re-reads the selected track from disk and navigates to the track editor with
    /// complete metadata (including embedded artwork). Falls back to cached library
    /// metadata (without artwork) if the re-read fails.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditSelectedTrack))]
    public async Task EditSelectedTrackAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedTrack is null) return;

        // Path and cached Track are captured before awaiting, so a later selection change cannot
        // alter which track opens.
        var filePath = SelectedTrack.FilePath;
        // Cached library metadata without artwork, used when the fresh read fails or throws.
        var fallbackTrack = SelectedTrack.Track;

        IsBusy = true;
        ErrorMessage = null;
        HasError = false;

        try
        {
            // Re-reads tags and artwork from the file rather than relying on the database copy.
            var freshResult = await _loadTrackService.LoadTrackAsync(filePath, cancellationToken);

            // Re-read can take seconds (tag + artwork extraction). Abort without jump-back if cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            // Needs both success and a non-null Track; anything else takes the fallback path.
            if (freshResult.IsSuccess && freshResult.Track is not null)
            {
                // Navigating to the editor with the fresh track (includes artwork).
                OpenInEditorRequested?.Invoke(freshResult.Track);
            }
            else
            {
                _logger?.LogWarning(
                    "Failed to re-read track '{FilePath}' from disk before opening in editor: {ErrorMessage}. Falling back to cached library metadata without artwork.",
                    filePath,
                    freshResult.ErrorMessage);

                // The error is shown, yet the editor still opens with the cached track.
                ErrorMessage = freshResult.ErrorMessage ?? "Die Datei konnte nicht neu eingelesen werden.";
                HasError = true;
                OpenInEditorRequested?.Invoke(fallbackTrack);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller aborted — do not switch the active view.
        }
        catch (Exception ex)
        {
            // Unexpected errors also fall back to the cached track; only cancellation suppresses
            // navigation.
            _logger?.LogError(ex, "Unexpected error while opening track '{FilePath}' in editor.", filePath);
            ErrorMessage = "Die Datei konnte nicht geöffnet werden.";
            HasError = true;
            OpenInEditorRequested?.Invoke(fallbackTrack);
        }
        finally
        {
            // Runs on every path, so the commands are re-enabled even if navigation or the re-read
            // fails.
            IsBusy = false;
        }
    }

    private void ApplyTracks(IReadOnlyList<Track> tracks)
    {
        // Wraps each Track in a new item view model, keeping the service's order; the previous
        // item instances are dropped.
        Tracks = new ObservableCollection<LibraryTrackItemViewModel>(tracks.Select(t => new LibraryTrackItemViewModel(t)));
        // Keeps the count in sync with the new collection so status messages can report it.
        TotalTrackCount = Tracks.Count;
    }
}
