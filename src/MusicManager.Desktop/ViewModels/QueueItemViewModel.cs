/*
 * Wraps one queue entry's QueueItemInfo snapshot as an observable object for XAML binding. The
 * constructor fills it through UpdateFrom, and later UpdateFrom calls refresh the same instance in
 * place. Each backing field's generated property also raises change notifications for the computed
 * properties that read it, so the German status texts, the tooltip and the action flags stay
 * current. The computed members store nothing and are recalculated from the fields on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MusicManager.Application.Models;
using System;
using System.Text;

namespace MusicManager.Desktop.ViewModels;

public sealed partial class QueueItemViewModel : ObservableObject
{
    [ObservableProperty]
    private Guid _id;

    /// <summary>
    /// Most computed members read Status. A new computed property that depends on it needs its own
    /// NotifyPropertyChangedFor here, or bound views keep showing the old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusDisplay))]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    [NotifyPropertyChangedFor(nameof(CanOpenInEditor))]
    [NotifyPropertyChangedFor(nameof(CanOpenInExplorer))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyPropertyChangedFor(nameof(IsCompleted))]
    [NotifyPropertyChangedFor(nameof(DisplayOperationOrError))]
    [NotifyPropertyChangedFor(nameof(IsIndeterminate))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private QueueItemStatus _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIndeterminate))]
    private double _progressPercentage;

    [ObservableProperty]
    private double? _speedRatio;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayOperationOrError))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private string? _currentOperation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(DisplayOperationOrError))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTitle))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private string? _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayArtist))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private string? _artist;

    /// <summary>
    /// FilePath together with a Completed status decides whether the editor and explorer actions
    /// are offered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenInExplorer))]
    [NotifyPropertyChangedFor(nameof(CanOpenInEditor))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private string? _filePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTitle))]
    [NotifyPropertyChangedFor(nameof(TooltipDetails))]
    private string _source = string.Empty;

    [ObservableProperty]
    private DateTimeOffset _createdAt;

    [ObservableProperty]
    private DateTimeOffset? _finishedAt;

    // --- Computed Properties for XAML Binding ---

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// Counts every in-progress status, Pending included, as cancellable. Completed, Failed,
    /// Cancelled and any status not listed give false.
    /// </summary>
    public bool CanCancel => Status is QueueItemStatus.Pending or QueueItemStatus.ResolvingSource or QueueItemStatus.Downloading or QueueItemStatus.Converting or QueueItemStatus.SearchingMetadata or QueueItemStatus.SearchingArtwork or QueueItemStatus.WritingTags;
    public bool CanRetry => Status is QueueItemStatus.Failed or QueueItemStatus.Cancelled;
    public bool CanRemove => Status is QueueItemStatus.Failed or QueueItemStatus.Completed or QueueItemStatus.Cancelled;
    public bool CanOpenInEditor => Status == QueueItemStatus.Completed && !string.IsNullOrEmpty(FilePath);
    public bool CanOpenInExplorer => Status == QueueItemStatus.Completed && !string.IsNullOrEmpty(FilePath);
    /// <summary>
    /// Means work has started: the item is cancellable but no longer Pending.
    /// </summary>
    public bool IsActive => CanCancel && Status != QueueItemStatus.Pending;
    public bool IsFailed => Status == QueueItemStatus.Failed;
    public bool IsCompleted => Status == QueueItemStatus.Completed;
    /// <summary>
    /// Downloading at 0 percent gives true, so the bar has no known fill yet; Pending at 0 gives
    /// false because the item is not active.
    /// </summary>
    public bool IsIndeterminate => IsActive && ProgressPercentage <= 0;

    /// <summary>
    /// Falls back to Source, then to a dash when both are blank. Title " " with Source "abc" gives
    /// "abc".
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) 
        ? (string.IsNullOrWhiteSpace(Source) ? "–" : Source) 
        : Title;

    public string DisplayArtist => string.IsNullOrWhiteSpace(Artist) ? string.Empty : Artist;

    /// <summary>
    /// Failed items show their error, or a generic message if it is blank. Every other status shows
    /// CurrentOperation, falling back to StatusDisplay.
    /// </summary>
    public string DisplayOperationOrError => IsFailed 
        ? (string.IsNullOrWhiteSpace(ErrorMessage) ? "Fehler bei der Verarbeitung" : ErrorMessage)
        : (string.IsNullOrWhiteSpace(CurrentOperation) ? StatusDisplay : CurrentOperation);

    /// <summary>
    /// The source and status lines always appear; the others only when their value is non-empty.
    /// </summary>
    public string TooltipDetails
    {
        get
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Quelle: {Source}");
            sb.AppendLine($"Status: {StatusDisplay}");
            if (!string.IsNullOrEmpty(Title)) sb.AppendLine($"Titel: {Title}");
            if (!string.IsNullOrEmpty(Artist)) sb.AppendLine($"Künstler: {Artist}");
            if (!string.IsNullOrEmpty(FilePath)) sb.AppendLine($"Dateipfad: {FilePath}");
            if (!string.IsNullOrEmpty(ErrorMessage)) sb.AppendLine($"Fehlerdetails: {ErrorMessage}");
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// The default arm shows the enum member's name for any status without a German text.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        QueueItemStatus.Pending => "Wartend",
        QueueItemStatus.ResolvingSource => "Quelle auflösen...",
        QueueItemStatus.Downloading => "Herunterladen...",
        QueueItemStatus.Converting => "Audio konvertieren...",
        QueueItemStatus.SearchingMetadata => "Metadaten suchen...",
        QueueItemStatus.SearchingArtwork => "Cover suchen...",
        QueueItemStatus.WritingTags => "Tags schreiben...",
        QueueItemStatus.Completed => "Fertig",
        QueueItemStatus.Failed => "Fehler",
        QueueItemStatus.Cancelled => "Abgebrochen",
        _ => Status.ToString()
    };

    public QueueItemViewModel(QueueItemInfo info)
    {
        UpdateFrom(info);
    }

    /// <summary>
    /// Each generated setter notifies only when the value changes, so reapplying an unchanged
    /// snapshot raises no events. Fields are assigned one at a time, so a handler that runs partway
    /// through can see new and old values mixed.
    /// </summary>
    public void UpdateFrom(QueueItemInfo info)
    {
        Id = info.Id;
        Source = info.Source;
        Status = info.Status;
        ProgressPercentage = info.ProgressPercentage;
        SpeedRatio = info.SpeedRatio;
        CurrentOperation = info.CurrentOperation;
        ErrorMessage = info.ErrorMessage;
        Title = info.Title;
        Artist = info.Artist;
        FilePath = info.FilePath;
        CreatedAt = info.CreatedAt;
        FinishedAt = info.FinishedAt;
    }
}
