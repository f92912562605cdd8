/*
 * Keeps a WPF-bound list of processing-queue items in step with a queue service, and offers
 * commands to add URLs or audio files, start or stop processing, and act on single items. It loads
 * the existing items once at construction. After that it applies the service's ItemAdded,
 * ItemUpdated and ItemRemoved events, moved onto the UI dispatcher, and recomputes the summary
 * counters after each change. Adding a URL or files, or retrying an item, starts the queue if it
 * is not running, and the queue options are rebuilt from stored settings on each add. A separate
 * path checks for and installs yt-dlp and FFmpeg through an optional tool service and drives a
 * warning banner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Desktop.Services;
using MusicManager.Domain.Entities;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MusicManager.Desktop.ViewModels
{
    public sealed partial class QueueViewModel : ObservableObject
    {
        private readonly IProcessingQueueService _queueService;
        private readonly ILoadTrackService _loadTrackService;
        private readonly IFileDialogService _fileDialogService;
        private readonly IMessageDialogService _messageDialogService;
        /// <summary>
        /// Optional. When it is null, ResolveQueueOptionsAsync returns null and items are queued
        /// with null options.
        /// </summary>
        private readonly ISettingsService? _settingsService;
        /// <summary>
        /// Optional. When it is null, tool checks and installs return at once, so both missing
        /// flags stay false and no tool warning appears.
        /// </summary>
        private readonly IExternalToolService? _toolService;

        [ObservableProperty]
        private ObservableCollection<QueueItemViewModel> _items = new();

        [ObservableProperty]
        private QueueItemViewModel? _selectedItem;

        /// <summary>
        /// Changing the text raises CanExecuteChanged on AddUrlCommand, so the add button re-reads
        /// CanAddUrl as the user types.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(AddUrlCommand))]
        private string _urlInput = string.Empty;

        /// <summary>
        /// Start and stop are mutually exclusive through CanStartQueue and CanStopQueue, so both
        /// commands must be re-evaluated whenever this flips.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartQueueCommand))]
        [NotifyCanExecuteChangedFor(nameof(StopQueueCommand))]
        private bool _isQueueRunning;

        [ObservableProperty]
        private string _statusText = "Warteschlange bereit";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasToolWarning))]
        private bool _isYtDlpMissing;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasToolWarning))]
        private bool _isFfmpegMissing;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasToolWarning))]
        private string? _toolWarningMessage;

        [ObservableProperty]
        private bool _isInstallingTool;

        [ObservableProperty]
        private double _toolInstallProgress;

        [ObservableProperty]
        private string? _toolInstallStatus;

        /// <summary>
        /// The banner needs both a missing tool and a message. A successful install clears the
        /// message, which hides the banner before the follow-up status check runs.
        /// </summary>
        public bool HasToolWarning => (IsYtDlpMissing || IsFfmpegMissing) && !string.IsNullOrWhiteSpace(ToolWarningMessage);

        [ObservableProperty]
        private int _activeItemCount;

        [ObservableProperty]
        private int _pendingItemCount;

        [ObservableProperty]
        private int _completedItemCount;

        [ObservableProperty]
        private int _failedItemCount;

        [ObservableProperty]
        private bool _hasActiveItems;

        [ObservableProperty]
        private string? _currentActivitySummary;

        /// <summary>
        /// Invoked with the loaded track when a queue item's file should be opened in the editor.
        /// </summary>
        public Action<Track>? OpenInEditorRequested { get; set; }

        public QueueViewModel(
            IProcessingQueueService queueService,
            ILoadTrackService loadTrackService,
            IFileDialogService fileDialogService,
            IMessageDialogService messageDialogService,
            ISettingsService? settingsService = null,
            IExternalToolService? toolService = null)
        {
            _queueService = queueService ?? throw new ArgumentNullException(nameof(queueService));
            _loadTrackService = loadTrackService ?? throw new ArgumentNullException(nameof(loadTrackService));
            _fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
            _messageDialogService = messageDialogService ?? throw new ArgumentNullException(nameof(messageDialogService));
            _settingsService = settingsService;
            _toolService = toolService;

            // Subscribing before the initial load lets items that arrive during the load come in
            // through events. The handlers skip or update items whose Id is already listed.
            _queueService.ItemAdded += OnQueueItemAdded;
            _queueService.ItemUpdated += OnQueueItemUpdated;
            _queueService.ItemRemoved += OnQueueItemRemoved;

            // This assigns the backing field directly, so no change notification is raised while
            // the object is still being constructed.
            _isQueueRunning = _queueService.IsRunning;
            // Both calls are started without being awaited, so the constructor returns before the
            // queue contents or tool status are known.
            _ = LoadExistingItemsAsync();
            _ = CheckToolsStatusAsync();
        }

        [RelayCommand]
        public async Task LoadExistingItemsAsync()
        {
            try
            {
                var existingItems = await _queueService.GetQueueItemsAsync();
                // The service call may resume off the UI thread, so the whole rebuild runs through
                // RunOnUi. Clearing first ensures that a repeated load replaces the list rather
                // than appending duplicates.
                RunOnUi(() =>
                {
                    Items.Clear();
                    foreach (var item in existingItems)
                    {
                        Items.Add(new QueueItemViewModel(item));
                    }
                    UpdateQueueCounts();
                });
            }
            catch { /* ignored */ }
        }

        [RelayCommand]
        public async Task CheckToolsStatusAsync()
        {
            // Without a tool service there is nothing to query, so the missing flags and the
            // message keep their current values.
            if (_toolService is null) return;
            try
            {
                var status = await _toolService.CheckToolsStatusAsync();
                IsYtDlpMissing = !status.IsYtDlpAvailable;
                IsFfmpegMissing = !status.IsFfmpegAvailable;

                // yt-dlp takes precedence. When both tools are missing only the yt-dlp message is
                // shown, and the FFmpeg message appears only once yt-dlp is found.
                if (IsYtDlpMissing)
                {
                    ToolWarningMessage = "Für YouTube- und Web-Audio-Downloads wird das Hilfsprogramm 'yt-dlp' benötigt. Du kannst es hier mit einem Klick automatisch installieren.";
                }
                else if (IsFfmpegMissing)
                {
                    ToolWarningMessage = "FFmpeg wurde nicht gefunden. MP3-Konvertierung erfordert FFmpeg im Pfad oder unter %LOCALAPPDATA%\\MusicManager\\ffmpeg.";
                }
                else
                {
                    ToolWarningMessage = null;
                }
            }
            catch { }
        }

        [RelayCommand]
        public async Task InstallYtDlpAsync()
        {
            if (_toolService is null) return;
            // Progress starts at zero so that a second install does not briefly show the
            // percentage left over from the previous run.
            IsInstallingTool = true;
            ToolInstallProgress = 0;
            ToolInstallStatus = "Lade neueste Version von yt-dlp.exe herunter...";

            // Progress<double> posts its reports to the captured context, so a report can arrive
            // after the download call has returned. The isDone flag drops such late reports so
            // they cannot overwrite the final success or error text.
            var isDone = false;
            var progress = new Progress<double>(p =>
            {
                if (isDone) return;
                ToolInstallProgress = p;
                ToolInstallStatus = $"Herunterladen: {p:F0}%";
            });

            try
            {
                var result = await _toolService.DownloadAndInstallYtDlpAsync(progress);
                isDone = true;
                if (result.IsSuccess)
                {
                    ToolInstallStatus = "yt-dlp erfolgreich installiert!";
                    IsYtDlpMissing = false;
                    ToolWarningMessage = null;
                    StatusText = "yt-dlp ist jetzt einsatzbereit. Du kannst Web-Downloads starten.";
                }
                else
                {
                    ToolInstallStatus = result.ErrorMessage ?? "Installation fehlgeschlagen. Bitte prüfe deine Internetverbindung.";
                }
            }
            catch (Exception ex)
            {
                isDone = true;
                ToolInstallStatus = "Fehler: " + ex.Message;
            }
            finally
            {
                // The pause keeps the final status text visible for 1.5 seconds. The re-check then
                // sets the missing flags from what is actually installed, correcting the
                // optimistic values set above.
                await Task.Delay(1500);
                IsInstallingTool = false;
                await CheckToolsStatusAsync();
            }
        }

        [RelayCommand]
        public async Task InstallFfmpegAsync()
        {
            // This follows the same sequence as InstallYtDlpAsync: reset progress, guard late
            // progress reports with isDone, set the result text, then pause and re-check the tool
            // status.
            if (_toolService is null) return;
            IsInstallingTool = true;
            ToolInstallProgress = 0;
            ToolInstallStatus = "Lade FFmpeg herunter...";

            var isDone = false;
            var progress = new Progress<double>(p =>
            {
                if (isDone) return;
                ToolInstallProgress = p;
                ToolInstallStatus = $"Herunterladen: {p:F0}%";
            });

            try
            {
                var result = await _toolService.DownloadAndInstallFfmpegAsync(progress);
                isDone = true;
                if (result.IsSuccess)
                {
                    ToolInstallStatus = "FFmpeg erfolgreich installiert!";
                    IsFfmpegMissing = false;
                    ToolWarningMessage = null;
                    StatusText = "FFmpeg ist jetzt einsatzbereit.";
                }
                else
                {
                    ToolInstallStatus = result.ErrorMessage ?? "Installation fehlgeschlagen. Bitte prüfe deine Internetverbindung.";
                }
            }
            catch (Exception ex)
            {
                isDone = true;
                ToolInstallStatus = "Fehler: " + ex.Message;
            }
            finally
            {
                await Task.Delay(1500);
                IsInstallingTool = false;
                await CheckToolsStatusAsync();
            }
        }

        /// <summary>
        /// Resolves the effective pipeline configuration from the stored application settings,
        /// centralising the mapping so AddUrlAsync and AddFilesAsync cannot diverge.
        /// Falls back to null when no settings service is wired or the settings cannot be read.
        /// </summary>
        private async Task<QueueOptions?> ResolveQueueOptionsAsync()
        {
            // A null result is passed straight to the queue service, which then uses whatever
            // default it applies to null options.
            if (_settingsService is null) return null;

            try
            {
                // ConfigureAwait(false) affects only this method's own continuation. The callers'
                // awaits still resume on their own context before they update bound properties.
                var settings = await _settingsService.GetSettingsAsync().ConfigureAwait(false);

                return new QueueOptions
                {
                    TargetOutputDirectory = settings.TargetOutputDirectory,
                    TargetBitrate = settings.TargetBitrate,
                    AutoSearchMetadata = settings.AutoSearchMetadata,
                    AutoDownloadArtwork = settings.AutoDownloadArtwork,
                    AutoTag = settings.AutoTag,
                    MinimumAutoAcceptConfidence = settings.MinimumAutoAcceptConfidence,
                    MaxConcurrency = settings.MaxQueueConcurrency,
                };
            }
            catch
            {
                // Any failure to read the settings is treated like having no settings service, so
                // adding items still proceeds.
                return null;
            }
        }

        private bool CanAddUrl() => !string.IsNullOrWhiteSpace(UrlInput);

        [RelayCommand(CanExecute = nameof(CanAddUrl))]
        public async Task AddUrlAsync()
        {
            // The trim is needed because CanAddUrl also accepts text with surrounding spaces. The
            // second check protects direct calls that bypass CanExecute.
            var url = UrlInput.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            // The box is cleared before any await. StartQueueAsync calls back into this method
            // when the box is not empty, and leaving the text in place would make that nested
            // start re-add the same URL over and over.
            UrlInput = string.Empty;

            // This is only a hint for http and https input. The URL is still queued even when
            // yt-dlp is missing.
            if (IsYtDlpMissing)
            {
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    StatusText = "Hinweis: 'yt-dlp' wird für Web-Downloads benötigt.";
                }
            }

            var queueOptions = await ResolveQueueOptionsAsync();
            await _queueService.AddItemAsync(url, queueOptions);
            StatusText = "URL zur Warteschlange hinzugefügt.";

            // Adding content starts processing automatically, so the user does not have to press
            // start after each add.
            if (!IsQueueRunning)
            {
                await StartQueueAsync();
            }
        }

        [RelayCommand]
        public async Task AddFilesAsync()
        {
            var files = _fileDialogService.OpenFilesDialog(
                "Audiodateien (*.mp3;*.wav;*.flac;*.m4a;*.ogg;*.opus;*.aac)|*.mp3;*.wav;*.flac;*.m4a;*.ogg;*.opus;*.aac|Alle Dateien (*.*)|*.*",
                "Audiodateien zur Warteschlange hinzufügen");

            // An empty list, for example from a dialog closed without a selection, ends the
            // command without touching the queue or the status text.
            if (files.Count == 0)
            {
                return;
            }

            var queueOptions = await ResolveQueueOptionsAsync();
            await _queueService.AddItemsAsync(files, queueOptions);
            StatusText = $"{files.Count} Datei(en) zur Warteschlange hinzugefügt.";

            if (!IsQueueRunning)
            {
                await StartQueueAsync();
            }
        }

        /// <summary>
        /// Start is only possible while the queue is stopped and stop only while it runs, both
        /// judged by the local IsQueueRunning flag rather than by asking the service.
        /// </summary>
        private bool CanStartQueue() => !IsQueueRunning;

        [RelayCommand(CanExecute = nameof(CanStartQueue))]
        public async Task StartQueueAsync()
        {
            // If there is content in the URL box, add it first
            if (!string.IsNullOrWhiteSpace(UrlInput))
            {
                // Pending text in the URL box is queued before processing starts. AddUrlAsync may
                // itself start the queue when it is not already running.
                await AddUrlAsync();
            }

            // IsQueueRunning is set only after the service call returns. If the call throws, the
            // flag and both commands stay in the stopped state.
            await _queueService.StartProcessingAsync();
            IsQueueRunning = true;
            StatusText = "Verarbeitung gestartet.";
            UpdateQueueCounts();
        }

        private bool CanStopQueue() => IsQueueRunning;

        [RelayCommand(CanExecute = nameof(CanStopQueue))]
        public async Task StopQueueAsync()
        {
            await _queueService.StopProcessingAsync();
            IsQueueRunning = false;
            StatusText = "Verarbeitung angehalten.";
            UpdateQueueCounts();
        }

        [RelayCommand]
        public async Task CancelItemAsync(QueueItemViewModel? item)
        {
            // A null parameter from the binding is ignored. The list changes only when the service
            // raises its events, not here.
            if (item is null) return;
            await _queueService.CancelItemAsync(item.Id);
        }

        [RelayCommand]
        public async Task RetryItemAsync(QueueItemViewModel? item)
        {
            if (item is null) return;
            await _queueService.RetryItemAsync(item.Id);

            // A retried item is only processed while the queue runs, so a stopped queue is started
            // here.
            if (!IsQueueRunning)
            {
                await StartQueueAsync();
            }
        }

        [RelayCommand]
        public async Task RemoveItemAsync(QueueItemViewModel? item)
        {
            if (item is null) return;
            await _queueService.RemoveItemAsync(item.Id);
        }

        [RelayCommand]
        public async Task ClearFinishedAsync()
        {
            // The removable items are copied to a list first. Each RemoveItemAsync can raise
            // ItemRemoved, and on the UI thread RunOnUi removes from Items at once, which would
            // break a live enumeration.
            var itemsToRemove = Items.Where(i => i.CanRemove).ToList();
            foreach (var item in itemsToRemove)
            {
                await _queueService.RemoveItemAsync(item.Id);
            }
        }

        [RelayCommand]
        public async Task OpenInEditorAsync(QueueItemViewModel? item)
        {
            // The file is checked before loading because a finished output may have been moved or
            // deleted since processing.
            if (item?.FilePath is null || !File.Exists(item.FilePath))
            {
                _messageDialogService.ShowError("Die Audiodatei existiert nicht mehr am angegebenen Pfad.", "Datei nicht gefunden");
                return;
            }

            // Success needs both the IsSuccess flag and a Track. Otherwise the service's error
            // text is shown, or a generic one when it gives none.
            var loadResult = await _loadTrackService.LoadTrackAsync(item.FilePath);
            if (loadResult.IsSuccess && loadResult.Track is not null)
            {
                OpenInEditorRequested?.Invoke(loadResult.Track);
            }
            else
            {
                _messageDialogService.ShowError(loadResult.ErrorMessage ?? "Fehler beim Laden des Tracks.", "Fehler");
            }
        }

        [RelayCommand]
        public void OpenInExplorer(QueueItemViewModel? item)
        {
            if (item?.FilePath is null || !File.Exists(item.FilePath))
            {
                _messageDialogService.ShowError("Die Audiodatei existiert nicht mehr am angegebenen Pfad.", "Datei nicht gefunden");
                return;
            }

            try
            {
                // The /select switch opens the containing folder with the file highlighted.
                // Quoting keeps a path with spaces as a single argument.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{item.FilePath}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _messageDialogService.ShowError($"Explorer konnte nicht geöffnet werden: {ex.Message}", "Fehler");
            }
        }

        private void UpdateQueueCounts()
        {
            // Each counter is a full recount over Items. For example, 2 active and 3 pending items
            // give ActiveItemCount 2, PendingItemCount 3 and HasActiveItems true.
            ActiveItemCount = Items.Count(i => i.IsActive);
            PendingItemCount = Items.Count(i => i.Status == QueueItemStatus.Pending);
            CompletedItemCount = Items.Count(i => i.IsCompleted);
            FailedItemCount = Items.Count(i => i.IsFailed);
            HasActiveItems = ActiveItemCount > 0;

            // The summary names only the first active item. With 2 active items it reads "Aktiv
            // (2): " followed by that item's operation or error text.
            if (ActiveItemCount > 0)
            {
                var activeItem = Items.FirstOrDefault(i => i.IsActive);
                CurrentActivitySummary = $"Aktiv ({ActiveItemCount}): {activeItem?.DisplayOperationOrError ?? "In Bearbeitung"}";
            }
            else if (IsQueueRunning && PendingItemCount > 0)
            {
                CurrentActivitySummary = $"Warte auf nächsten Slot ({PendingItemCount} ausstehend)...";
            }
            else if (IsQueueRunning)
            {
                CurrentActivitySummary = "Warteschlange aktiv - bereit für neue Aufgaben";
            }
            else
            {
                CurrentActivitySummary = null;
            }
        }

        private void RunOnUi(Action action)
        {
            // With no WPF Application, for example under a test host, the dispatcher is null and
            // the action runs inline on the calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Off the UI thread the action is queued without waiting, so the caller returns before
            // the collection has changed.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                _ = dispatcher.InvokeAsync(action);
                return;
            }
            action();
        }

        private void OnQueueItemAdded(object? sender, QueueItemEventArgs e)
        {
            RunOnUi(() =>
            {
                // The Id check prevents a second row for the same item when the initial load and
                // this event both deliver it.
                if (Items.All(i => i.Id != e.Item.Id))
                {
                    Items.Add(new QueueItemViewModel(e.Item));
                }
                UpdateQueueCounts();
            });
        }

        private void OnQueueItemUpdated(object? sender, QueueItemEventArgs e)
        {
            RunOnUi(() =>
            {
                // An update for an unknown Id adds a new row, so an update that arrives before its
                // add event, or before the initial load finishes, is not lost.
                var existing = Items.FirstOrDefault(i => i.Id == e.Item.Id);
                if (existing is not null)
                {
                    existing.UpdateFrom(e.Item);
                }
                else
                {
                    Items.Add(new QueueItemViewModel(e.Item));
                }
                UpdateQueueCounts();
            });
        }

        private void OnQueueItemRemoved(object? sender, QueueItemEventArgs e)
        {
            RunOnUi(() =>
            {
                // Removing an Id that is not listed is a no-op, but the counts are still
                // recomputed.
                var existing = Items.FirstOrDefault(i => i.Id == e.Item.Id);
                if (existing is not null)
                {
                    Items.Remove(existing);
                }
                UpdateQueueCounts();
            });
        }
    }
}
