using CommunityToolkit.Mvvm.ComponentModel;

using MusicManager.Domain.Entities;
using MusicManager.Domain.Enums;

namespace MusicManager.Desktop.ViewModels;

/// <summary>
/// Wraps a track entity for listing in the UI.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="LibraryTrackItemViewModel"/> class.
/// </remarks>
/// <param name="track">The track entity.</param>
public sealed class LibraryTrackItemViewModel(Track track) : ObservableObject
{
    private Track _track = track ?? throw new ArgumentNullException(nameof(track));

    /// <summary>
    /// Gets the underlying track entity.
    /// </summary>
    public Track Track => _track;

    public Guid Id => _track.Id;

    public string FilePath => _track.FilePath;

    /// <summary>
    /// Null, empty or whitespace-only tags are shown as "-".
    /// </summary>
    public string DisplayTitle =>
        !string.IsNullOrWhiteSpace(_track.Metadata.Title) ? _track.Metadata.Title! : "-";

    public string DisplayArtist =>
        !string.IsNullOrWhiteSpace(_track.Metadata.Artist) ? _track.Metadata.Artist! : "-";

    public string DisplayAlbum =>
        !string.IsNullOrWhiteSpace(_track.Metadata.Album) ? _track.Metadata.Album! : "-";

    public string DisplayGenre =>
        !string.IsNullOrWhiteSpace(_track.Metadata.Genre) ? _track.Metadata.Genre! : "-";

    public string DisplayYear =>
        _track.Metadata.Year.HasValue ? _track.Metadata.Year.Value.ToString() : "-";

    /// <summary>
    /// The mm format drops hours, so a 1:05:30 track shows as 05:30.
    /// </summary>
    public string DisplayDuration =>
        _track.Duration.HasValue ? _track.Duration.Value.ToString(@"mm\:ss") : "--:--";

    public ProcessingStatus Status => _track.Status;

    public DateTimeOffset DateAdded => _track.DateAdded;

    /// <summary>
    /// The "g" format depends on the current culture, for example 3/14/2025 2:05 PM under en-US.
    /// </summary>
    public string DisplayDateAdded =>
        _track.DateAdded.ToLocalTime().ToString("g");

    /// <summary>
    /// Updates this view model with data from a refreshed track entity.
    /// </summary>
    /// <param name="track">The updated track entity.</param>
    public void UpdateFrom(Track track)
    {
        ArgumentNullException.ThrowIfNull(track);
        // The entity is replaced, not copied, so later edits to the passed track show up after the
        // next notification.
        _track = track;
        // An empty property name tells WPF bindings that every property may have changed, so all
        // the derived display values are read again.
        OnPropertyChanged(string.Empty); // Notify all properties changed
    }
}
