using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Domain.Entities;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Desktop.ViewModels;

/// <summary>
/// Bearbeitet die Tags eines Tracks: Felder ändern, Metadaten und Cover online suchen und
/// übernehmen, und alles in die Datei und die Bibliothek schreiben.
/// </summary>
public sealed partial class TrackEditorViewModel : ObservableObject
{
    private readonly ISearchMetadataService _searchMetadataService;
    private readonly ISearchArtworkService _searchArtworkService;
    private readonly IArtworkDownloadService _artworkDownloadService;
    private readonly IWriteTagsService _writeTagsService;
    private readonly ILibraryService _libraryService;
    private readonly ILogger<TrackEditorViewModel>? _logger;

    /// <summary>
    /// The cover that is embedded on save: the file's own, or one applied from the candidates.
    /// </summary>
    private ArtworkData? _artwork;

    /// <summary>
    /// The release of the last applied metadata candidate; the cover search looks it up.
    /// </summary>
    private string? _selectedReleaseId;

    /// <summary>
    /// Every service is required and checked here. The logger is optional, so every log call goes
    /// through the null-conditional operator.
    /// </summary>
    public TrackEditorViewModel(
        ISearchMetadataService searchMetadataService,
        ISearchArtworkService searchArtworkService,
        IArtworkDownloadService artworkDownloadService,
        IWriteTagsService writeTagsService,
        ILibraryService libraryService,
        ILogger<TrackEditorViewModel>? logger = null)
    {
        _searchMetadataService = searchMetadataService ?? throw new ArgumentNullException(nameof(searchMetadataService));
        _searchArtworkService = searchArtworkService ?? throw new ArgumentNullException(nameof(searchArtworkService));
        _artworkDownloadService = artworkDownloadService ?? throw new ArgumentNullException(nameof(artworkDownloadService));
        _writeTagsService = writeTagsService ?? throw new ArgumentNullException(nameof(writeTagsService));
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _logger = logger;
    }

    /// <summary>
    /// Search, cover search and save all need a loaded track, so changing it re-evaluates those
    /// three commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchMetadataCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchArtworkCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private Track? _currentTrack;

    [ObservableProperty]
    private string? _filePath;

    [ObservableProperty]
    private string _durationDisplay = "--:--";

    [ObservableProperty]
    private string? _title;

    [ObservableProperty]
    private string? _artist;

    [ObservableProperty]
    private string? _albumArtist;

    [ObservableProperty]
    private string? _album;

    [ObservableProperty]
    private string? _composer;

    [ObservableProperty]
    private string? _genre;

    /// <summary>
    /// Numbers are edited as text, so a field can be cleared; they are parsed on search and save.
    /// </summary>
    [ObservableProperty]
    private string? _year;

    [ObservableProperty]
    private string? _trackNumber;

    [ObservableProperty]
    private string? _totalTracks;

    [ObservableProperty]
    private string? _discNumber;

    [ObservableProperty]
    private string? _totalDiscs;

    [ObservableProperty]
    private string? _isrc;

    [ObservableProperty]
    private bool _isCompilation;

    [ObservableProperty]
    private string? _comment;

    [ObservableProperty]
    private ImageSource? _artworkImage;

    public ObservableCollection<MetadataCandidateItemViewModel> MetadataCandidates { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyMetadataCandidateCommand))]
    private MetadataCandidateItemViewModel? _selectedMetadataCandidate;

    public ObservableCollection<ArtworkCandidateItemViewModel> ArtworkCandidates { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyArtworkCandidateCommand))]
    private ArtworkCandidateItemViewModel? _selectedArtworkCandidate;

    /// <summary>
    /// Every command's CanExecute reads this flag, so all five are notified when it changes. While
    /// it is true, no command can start from the UI, which keeps operations one at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchMetadataCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyMetadataCandidateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchArtworkCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplyArtworkCandidateCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "Keine Datei geladen.";

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Kept in step with ErrorMessage only through SetError and ClearMessages.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// Shows the track in the editor; candidates and messages of the previous track are cleared.
    /// </summary>
    public void LoadFromTrack(Track track)
    {
        ArgumentNullException.ThrowIfNull(track);

        CurrentTrack = track;
        FilePath = track.FilePath;
        // The colon is escaped because TimeSpan custom formats need it. Only the minutes component
        // is shown, so 1 h 5 min 30 s displays as 05:30.
        DurationDisplay = track.Duration.HasValue ? track.Duration.Value.ToString(@"mm\:ss") : "--:--";
        ApplyMetadataToFields(track.Metadata);
        _artwork = track.EmbeddedArtwork;
        // A cover with no bytes gets no preview, but _artwork still holds it for the save.
        ArtworkImage = track.EmbeddedArtwork is { Data.Length: > 0 } artwork
            ? ArtworkCandidateItemViewModel.CreateBitmapImage(artwork.Data)
            : null;
        // Reset so the cover search never uses the release remembered from the previous track.
        _selectedReleaseId = null;

        // The selections are cleared before the lists, so the apply commands are disabled before
        // their items disappear.
        SelectedMetadataCandidate = null;
        MetadataCandidates.Clear();
        SelectedArtworkCandidate = null;
        ArtworkCandidates.Clear();
        ClearMessages();
        StatusMessage = $"'{Path.GetFileName(track.FilePath)}' geladen.";
    }

    private bool CanUseTrack() => CurrentTrack is not null && !IsBusy;

    /// <summary>
    /// Sucht Metadaten-Kandidaten zu den aktuellen Feldern.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseTrack))]
    private async Task SearchMetadataAsync(CancellationToken cancellationToken)
    {
        // Validation runs before IsBusy is set. Invalid input leaves the previous candidates and
        // the busy state untouched, and the error is already shown.
        if (!TryBuildMetadata(out var metadata))
        {
            return;
        }

        IsBusy = true;
        ClearMessages();
        StatusMessage = "Suche Metadaten...";
        SelectedMetadataCandidate = null;
        MetadataCandidates.Clear();

        try
        {
            var request = new MetadataSearchRequest(metadata, CurrentTrack?.Duration, FilePath);
            var result = await _searchMetadataService.SearchAsync(request, cancellationToken);
            if (!result.IsSuccess)
            {
                SetError(result.ErrorMessage ?? "Die Metadatensuche ist fehlgeschlagen.");
                StatusMessage = "Fehler bei der Metadatensuche.";
                return;
            }

            foreach (var candidate in result.Candidates)
            {
                MetadataCandidates.Add(new MetadataCandidateItemViewModel(candidate));
            }

            // An empty result is still a success and reports "0 Kandidat(en) gefunden.".
            StatusMessage = $"{MetadataCandidates.Count} Kandidat(en) gefunden.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation sets no error; only the status changes.
            StatusMessage = "Suche abgebrochen.";
        }
        catch (Exception ex)
        {
            // Details go to the log only; the user sees a generic message.
            _logger?.LogError(ex, "Unexpected error while searching metadata for '{FilePath}'.", FilePath);
            SetError("Die Metadatensuche konnte nicht durchgeführt werden.");
            StatusMessage = "Fehler bei der Metadatensuche.";
        }
        finally
        {
            // IsBusy is reset on every path, including the early return on a failed result.
            IsBusy = false;
        }
    }

    private bool CanApplyMetadataCandidate() => SelectedMetadataCandidate is not null && !IsBusy;

    /// <summary>
    /// Übernimmt die Metadaten des gewählten Kandidaten in die Felder; sein Release wird für die
    /// Coversuche gemerkt.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyMetadataCandidate))]
    private void ApplyMetadataCandidate()
    {
        if (SelectedMetadataCandidate is null) return;

        var candidate = SelectedMetadataCandidate.Candidate;
        ApplyMetadataToFields(candidate.Metadata);
        // Only the MusicBrainzReleaseId key is read. A candidate without it clears the remembered
        // release.
        _selectedReleaseId = candidate.ProviderIdentifiers.TryGetValue("MusicBrainzReleaseId", out var releaseId) ? releaseId : null;
        ClearMessages();
        StatusMessage = "Kandidat übernommen. Zum Schreiben in die Datei speichern.";
    }

    /// <summary>
    /// Sucht Cover für das Release des übernommenen Kandidaten.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseTrack))]
    private async Task SearchArtworkAsync(CancellationToken cancellationToken)
    {
        // No field validation here. The search runs on whatever release id, artist and album are
        // present, even when all are null.
        IsBusy = true;
        ClearMessages();
        StatusMessage = "Suche Cover...";
        SelectedArtworkCandidate = null;
        ArtworkCandidates.Clear();

        try
        {
            var request = new ArtworkSearchRequest(ReleaseId: _selectedReleaseId, Artist: Text(Artist), Album: Text(Album));
            var result = await _searchArtworkService.SearchAsync(request, cancellationToken);
            if (!result.IsSuccess)
            {
                SetError(result.ErrorMessage ?? "Die Coversuche ist fehlgeschlagen.");
                StatusMessage = "Fehler bei der Coversuche.";
                return;
            }

            // Each item loads its own thumbnail through the download service.
            foreach (var candidate in result.Candidates)
            {
                ArtworkCandidates.Add(new ArtworkCandidateItemViewModel(candidate, _artworkDownloadService));
            }

            StatusMessage = $"{ArtworkCandidates.Count} Cover gefunden.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Suche abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error while searching artwork for release '{ReleaseId}'.", _selectedReleaseId);
            SetError("Die Coversuche konnte nicht durchgeführt werden.");
            StatusMessage = "Fehler bei der Coversuche.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanApplyArtworkCandidate() => SelectedArtworkCandidate is not null && !IsBusy;

    /// <summary>
    /// Lädt das gewählte Cover herunter; es wird beim Speichern eingebettet.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyArtworkCandidate))]
    private async Task ApplyArtworkCandidateAsync(CancellationToken cancellationToken)
    {
        // Execute can be called without checking CanExecute first, so the selection is checked
        // again.
        if (SelectedArtworkCandidate is null) return;

        // Captured before the await, so the log refers to this candidate even if the selection
        // changes meanwhile.
        var candidate = SelectedArtworkCandidate.Candidate;
        IsBusy = true;
        ClearMessages();
        StatusMessage = "Lade Cover herunter...";

        try
        {
            // _artwork is replaced only by a completed download. After a failure or cancel, the
            // previous cover stays in place.
            _artwork = await _artworkDownloadService.DownloadArtworkAsync(candidate.Url, candidate.Type, cancellationToken);
            ArtworkImage = ArtworkCandidateItemViewModel.CreateBitmapImage(_artwork.Data);
            StatusMessage = "Cover übernommen. Zum Einbetten speichern.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Download abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error while downloading artwork '{Url}'.", candidate.Url);
            // Unlike the other handlers, this one shows the exception text to the user.
            SetError($"Das Cover konnte nicht heruntergeladen werden: {ex.Message}");
            StatusMessage = "Fehler beim Herunterladen des Covers.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Schreibt die Felder und das Cover in die Datei und aktualisiert danach den Bibliothekseintrag.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUseTrack))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        if (CurrentTrack is null || !TryBuildMetadata(out var metadata))
        {
            return;
        }

        // Captured so that the file written and the entity updated belong to the same track across
        // the awaits.
        var track = CurrentTrack;
        IsBusy = true;
        ClearMessages();
        StatusMessage = "Speichere Tags...";

        try
        {
            // The file is written first. The entity and the library change only after this write
            // succeeds.
            var result = await _writeTagsService.WriteTagsAsync(track.FilePath, metadata, _artwork!, cancellationToken);
            if (!result.IsSuccess)
            {
                SetError(result.ErrorMessage ?? "Die Tags konnten nicht gespeichert werden.");
                StatusMessage = "Fehler beim Speichern.";
                return;
            }

            // The entity takes the new values before the library update. If that update fails, the
            // in-memory track still matches the file.
            track.Metadata = metadata;
            track.EmbeddedArtwork = _artwork;
            var libraryResult = await _libraryService.AddOrUpdateTrackAsync(track, cancellationToken);
            if (!libraryResult.IsSuccess)
            {
                SetError($"Die Tags wurden gespeichert, aber die Bibliothek konnte nicht aktualisiert werden: {libraryResult.ErrorMessage}");
            }

            // Reached even when the library update failed; in that case the error message is shown
            // next to this status.
            StatusMessage = "Tags erfolgreich gespeichert.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Speichern abgebrochen.";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error while saving tags to '{FilePath}'.", track.FilePath);
            SetError("Die Tags konnten nicht gespeichert werden.");
            StatusMessage = "Fehler beim Speichern.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyMetadataToFields(TrackMetadata metadata)
    {
        Title = metadata.Title;
        Artist = metadata.Artist;
        AlbumArtist = metadata.AlbumArtist;
        Album = metadata.Album;
        Composer = metadata.Composer;
        Genre = metadata.Genre;
        // Invariant culture so that the text round-trips through Number, which parses with the
        // same culture.
        Year = metadata.Year?.ToString(CultureInfo.InvariantCulture);
        TrackNumber = metadata.TrackNumber?.ToString(CultureInfo.InvariantCulture);
        TotalTracks = metadata.TotalTracks?.ToString(CultureInfo.InvariantCulture);
        DiscNumber = metadata.DiscNumber?.ToString(CultureInfo.InvariantCulture);
        TotalDiscs = metadata.TotalDiscs?.ToString(CultureInfo.InvariantCulture);
        Isrc = metadata.Isrc;
        IsCompilation = metadata.IsCompilation;
        Comment = metadata.Comment;
    }

    /// <summary>
    /// Builds the metadata from the fields; a number that does not parse, or a value the
    /// TrackMetadata constructor refuses (a year out of range, a malformed ISRC), is shown as the
    /// error and nothing is built.
    /// </summary>
    private bool TryBuildMetadata(out TrackMetadata metadata)
    {
        try
        {
            // Number throws while the arguments are evaluated, and TrackMetadata throws
            // ArgumentOutOfRangeException. Both derive from ArgumentException and are caught
            // below.
            metadata = new TrackMetadata(
                title: Text(Title),
                artist: Text(Artist),
                albumArtist: Text(AlbumArtist),
                album: Text(Album),
                composer: Text(Composer),
                genre: Text(Genre),
                year: Number(Year, "Jahr"),
                trackNumber: Number(TrackNumber, "Titelnummer"),
                discNumber: Number(DiscNumber, "CD-Nummer"),
                isrc: Text(Isrc),
                isCompilation: IsCompilation,
                totalTracks: Number(TotalTracks, "Anzahl Titel"),
                totalDiscs: Number(TotalDiscs, "Anzahl CDs"),
                comment: Text(Comment));
            return true;
        }
        catch (ArgumentException ex)
        {
            // Left unset on failure; callers must check the return value before using it.
            metadata = null!;
            SetError(ex.Message);
            StatusMessage = "Ungültige Eingabe.";
            return false;
        }
    }

    /// <summary>
    /// Blank input becomes null; anything else is trimmed, so "  Abbey Road " becomes "Abbey Road".
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static uint? Number(string? value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // NumberStyles.None accepts digits only. "12" parses, while "+12", "-1" and "1.000" throw,
        // and so does any value above 4294967295.
        return uint.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new ArgumentException($"'{value}' ist keine gültige Zahl für das Feld {fieldName}.");
    }

    private void ClearMessages()
    {
        ErrorMessage = null;
        HasError = false;
    }

    private void SetError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }
}
