/*
 * Backs a settings screen by copying user settings between the settings service and bindable
 * properties: loading fills the properties, saving validates them and writes a new settings
 * object, and resetting fills them from the service's defaults without saving. It also reports and
 * installs three external tools (FFmpeg, yt-dlp and a JavaScript runtime) through an optional tool
 * service, with separate progress and status text for each tool. IsBusy is the shared gate that
 * disables the save and reset commands while loading or saving. StatusMessage, ErrorMessage and
 * HasError are shared by every command, so the last command to finish decides what is shown.
 * Loading and each install end by re-checking tool status, which refreshes the availability,
 * version and path properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;
using MusicManager.Desktop.Services;

namespace MusicManager.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Source of stored and default settings for load, save and reset; it is not null-checked, so
    /// the constructor relies on the caller to supply it.
    /// </summary>
    private readonly ISettingsService _settingsService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IMessageDialogService _messageDialogService;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property without the underscore that
    /// raises change notification. The fields from here to the auto-tag flag mirror UserSettings
    /// one-to-one and are copied by ApplySettingsToProperties and SaveSettingsAsync.
    /// </summary>
    [ObservableProperty]
    private string _targetOutputDirectory = string.Empty;

    [ObservableProperty]
    private AudioBitrate _targetBitrate;

    [ObservableProperty]
    private string _filenamePattern = string.Empty;

    [ObservableProperty]
    private bool _overwriteExistingFiles;

    [ObservableProperty]
    private int _preferredArtworkSize;

    [ObservableProperty]
    private bool _autoSearchMetadata;

    [ObservableProperty]
    private bool _autoDownloadArtwork;

    [ObservableProperty]
    private bool _autoTag;

    /// <summary>
    /// Not limited while editing; it is clamped to 0..1 only when saved, so 1.3 is stored as 1.0
    /// while the property still holds 1.3.
    /// </summary>
    [ObservableProperty]
    private double _minimumAutoAcceptConfidence;

    /// <summary>
    /// Clamped to 1..8 only when saved, so an entered 0 is stored as 1 and 12 as 8.
    /// </summary>
    [ObservableProperty]
    private int _maxQueueConcurrency;

    /// <summary>
    /// Changing IsBusy makes the UI re-query CanSave, so both save and reset are disabled while a
    /// load or save is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetDefaultsCommand))]
    private bool _isBusy;

    /// <summary>
    /// HasStatusMessage is computed, so it needs this explicit notification to refresh whenever the
    /// message changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Kept in step with ErrorMessage by SetError and ClearMessages; install certificate failures
    /// set both fields directly.
    /// </summary>
    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// The tool availability, version and path fields are written only by CheckToolsStatusAsync and
    /// stay at their defaults when no tool service is supplied.
    /// </summary>
    [ObservableProperty]
    private bool _isFfmpegAvailable;

    [ObservableProperty]
    private string? _ffmpegVersion;

    [ObservableProperty]
    private string? _ffmpegPath;

    [ObservableProperty]
    private bool _isYtDlpAvailable;

    [ObservableProperty]
    private string? _ytDlpVersion;

    [ObservableProperty]
    private string? _ytDlpPath;

    [ObservableProperty]
    private bool _isJsRuntimeAvailable;

    [ObservableProperty]
    private string? _jsRuntimeName;

    [ObservableProperty]
    private string? _jsRuntimeVersion;

    [ObservableProperty]
    private string? _jsRuntimePath;

    /// <summary>
    /// Install progress is treated as a percentage: a report of 42.6 is shown as "Herunterladen:
    /// 43%".
    /// </summary>
    [ObservableProperty]
    private bool _isInstallingFfmpeg;

    [ObservableProperty]
    private double _ffmpegInstallProgress;

    [ObservableProperty]
    private string? _ffmpegInstallStatus;

    [ObservableProperty]
    private bool _isInstallingYtDlp;

    [ObservableProperty]
    private double _ytDlpInstallProgress;

    [ObservableProperty]
    private string? _ytDlpInstallStatus;

    [ObservableProperty]
    private bool _isInstallingJsRuntime;

    [ObservableProperty]
    private double _jsRuntimeInstallProgress;

    [ObservableProperty]
    private string? _jsRuntimeInstallStatus;

    /// <summary>
    /// The view model does not act on this flag itself; it only passes it through load, reset and
    /// save.
    /// </summary>
    [ObservableProperty]
    private bool _skipSslCertificateValidationForDownloads;

    /// <summary>
    /// Optional. When it is null, every tool command returns at once and the tool properties are
    /// never filled.
    /// </summary>
    private readonly IExternalToolService? _toolService;

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// These option lists are fixed in the constructor and do not limit what is loaded; a stored
    /// value outside a list is still assigned to its property.
    /// </summary>
    public IReadOnlyList<AudioBitrate> AvailableBitrates { get; }
    public IReadOnlyList<int> AvailableArtworkSizes { get; }
    public IReadOnlyList<int> AvailableConcurrencyOptions { get; }

    public SettingsViewModel(
        ISettingsService settingsService,
        IFileDialogService fileDialogService,
        IMessageDialogService messageDialogService,
        IExternalToolService? toolService = null)
    {
        _settingsService = settingsService;
        _fileDialogService = fileDialogService;
        _messageDialogService = messageDialogService;
        _toolService = toolService;

        AvailableBitrates = new[] { AudioBitrate.Cbr128, AudioBitrate.Cbr192, AudioBitrate.Cbr256, AudioBitrate.Cbr320 };
        AvailableArtworkSizes = new[] { 500, 1000, 1500, 3000 };
        AvailableConcurrencyOptions = new[] { 1, 2, 3, 4, 5, 6, 8 };
    }

    /// <summary>
    /// Copies every field of the status result into the bindable properties. A failure becomes a
    /// shared error message and is not rethrown, so callers such as LoadSettingsAsync and the
    /// install finally blocks continue normally.
    /// </summary>
    [RelayCommand]
    public async Task CheckToolsStatusAsync()
    {
        if (_toolService == null) return;

        try
        {
            var status = await _toolService.CheckToolsStatusAsync();
            IsFfmpegAvailable = status.IsFfmpegAvailable;
            FfmpegVersion = status.FfmpegVersion;
            FfmpegPath = status.FfmpegPath;

            IsYtDlpAvailable = status.IsYtDlpAvailable;
            YtDlpVersion = status.YtDlpVersion;
            YtDlpPath = status.YtDlpPath;

            IsJsRuntimeAvailable = status.IsJsRuntimeAvailable;
            JsRuntimeName = status.JsRuntimeName;
            JsRuntimeVersion = status.JsRuntimeVersion;
            JsRuntimePath = status.JsRuntimePath;
        }
        catch (Exception ex)
        {
            SetError("Fehler beim Prüfen der Werkzeuge: " + ex.Message);
        }
    }

    /// <summary>
    /// Marks FFmpeg as installing, passes a progress reporter to the tool service, writes a success
    /// or failure status, then clears the installing flag and refreshes tool status. The yt-dlp and
    /// JS runtime installs follow the same steps with their own properties.
    /// </summary>
    [RelayCommand]
    public async Task InstallFfmpegAsync()
    {
        if (_toolService == null) return;

        IsInstallingFfmpeg = true;
        FfmpegInstallProgress = 0;
        FfmpegInstallStatus = "Lade FFmpeg (ffmpeg.exe) herunter...";

        // Progress<T> posts callbacks to the context captured at creation. A report queued just
        // before the download finishes could therefore run after the final status is written and
        // overwrite it; this flag makes those late reports do nothing.
        bool isDone = false;
        var progress = new Progress<double>(p =>
        {
            if (isDone) return;
            FfmpegInstallProgress = p;
            FfmpegInstallStatus = $"Herunterladen: {p:F0}%";
        });

        try
        {
            var result = await _toolService.DownloadAndInstallFfmpegAsync(progress);
            // Set before the final status is written so that any pending progress callback cannot
            // replace it.
            isDone = true;
            if (result.IsSuccess)
            {
                FfmpegInstallStatus = "FFmpeg erfolgreich installiert!";
                StatusMessage = "FFmpeg wurde erfolgreich heruntergeladen und einsatzbereit eingerichtet.";
            }
            else
            {
                FfmpegInstallStatus = result.ErrorMessage ?? "Installation fehlgeschlagen. Bitte prüfe deine Verbindung.";
                // Only certificate failures are raised to the shared error banner; other failures
                // appear only in this tool's status text.
                if (result.IsCertificateError)
                {
                    HasError = true;
                    ErrorMessage = result.ErrorMessage;
                }
            }
        }
        catch (Exception ex)
        {
            // Set here as well, because an exception skips the assignment in the try block.
            isDone = true;
            FfmpegInstallStatus = "Fehler: " + ex.Message;
        }
        finally
        {
            // Leaves the installing flag set for one more second before clearing it. The re-check
            // afterwards updates availability and version whether the install succeeded or failed.
            await Task.Delay(1000);
            IsInstallingFfmpeg = false;
            await CheckToolsStatusAsync();
        }
    }

    /// <summary>
    /// Same sequence as InstallFfmpegAsync, using the yt-dlp properties and the tool service's
    /// yt-dlp download.
    /// </summary>
    [RelayCommand]
    public async Task InstallYtDlpAsync()
    {
        if (_toolService == null) return;

        IsInstallingYtDlp = true;
        YtDlpInstallProgress = 0;
        YtDlpInstallStatus = "Lade yt-dlp.exe herunter...";

        bool isDone = false;
        var progress = new Progress<double>(p =>
        {
            if (isDone) return;
            YtDlpInstallProgress = p;
            YtDlpInstallStatus = $"Herunterladen: {p:F0}%";
        });

        try
        {
            var result = await _toolService.DownloadAndInstallYtDlpAsync(progress);
            isDone = true;
            if (result.IsSuccess)
            {
                YtDlpInstallStatus = "yt-dlp erfolgreich installiert!";
                StatusMessage = "yt-dlp wurde erfolgreich heruntergeladen und einsatzbereit eingerichtet.";
            }
            else
            {
                YtDlpInstallStatus = result.ErrorMessage ?? "Installation fehlgeschlagen. Bitte prüfe deine Verbindung.";
                if (result.IsCertificateError)
                {
                    HasError = true;
                    ErrorMessage = result.ErrorMessage;
                }
            }
        }
        catch (Exception ex)
        {
            isDone = true;
            YtDlpInstallStatus = "Fehler: " + ex.Message;
        }
        finally
        {
            await Task.Delay(1000);
            IsInstallingYtDlp = false;
            await CheckToolsStatusAsync();
        }
    }

    /// <summary>
    /// Same sequence as InstallFfmpegAsync, using the JS runtime properties and the tool service's
    /// JavaScript engine download.
    /// </summary>
    [RelayCommand]
    public async Task InstallJsRuntimeAsync()
    {
        if (_toolService == null) return;

        IsInstallingJsRuntime = true;
        JsRuntimeInstallProgress = 0;
        JsRuntimeInstallStatus = "Lade QuickJS JavaScript-Engine (qjs.exe) herunter...";

        bool isDone = false;
        var progress = new Progress<double>(p =>
        {
            if (isDone) return;
            JsRuntimeInstallProgress = p;
            JsRuntimeInstallStatus = $"Herunterladen: {p:F0}%";
        });

        try
        {
            var result = await _toolService.DownloadAndInstallJsRuntimeAsync(progress);
            isDone = true;
            if (result.IsSuccess)
            {
                JsRuntimeInstallStatus = "QuickJS erfolgreich installiert!";
                StatusMessage = "JavaScript-Engine (QuickJS) wurde erfolgreich heruntergeladen und einsatzbereit eingerichtet.";
            }
            else
            {
                JsRuntimeInstallStatus = result.ErrorMessage ?? "Installation fehlgeschlagen. Bitte prüfe deine Verbindung.";
                if (result.IsCertificateError)
                {
                    HasError = true;
                    ErrorMessage = result.ErrorMessage;
                }
            }
        }
        catch (Exception ex)
        {
            isDone = true;
            JsRuntimeInstallStatus = "Fehler: " + ex.Message;
        }
        finally
        {
            await Task.Delay(1000);
            IsInstallingJsRuntime = false;
            await CheckToolsStatusAsync();
        }
    }

    /// <summary>
    /// Clears old messages and blocks save/reset while it runs. The token only reaches
    /// GetSettingsAsync; on cancellation the properties stay unchanged and no message is shown.
    /// </summary>
    [RelayCommand]
    public async Task LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        ClearMessages();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow raise notifications there.
            var settings = await _settingsService.GetSettingsAsync(cancellationToken).ConfigureAwait(true);
            ApplySettingsToProperties(settings);
            // Runs after the settings are applied; its own errors are caught inside it, so the
            // success message below is still set.
            await CheckToolsStatusAsync();
            StatusMessage = "Einstellungen erfolgreich geladen.";
        }
        catch (OperationCanceledException)
        {
            // Cancelled
        }
        catch (Exception ex)
        {
            SetError("Fehler beim Laden der Einstellungen: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Validation runs before IsBusy is set and before messages are cleared. A rejected save
    /// therefore leaves any earlier status text and does not disable the commands.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Simple validations
        if (string.IsNullOrWhiteSpace(TargetOutputDirectory))
        {
            SetError("Bitte gib ein gültiges Zielverzeichnis an.");
            return;
        }

        if (string.IsNullOrWhiteSpace(FilenamePattern))
        {
            SetError("Das Dateinamensmuster darf nicht leer sein.");
            return;
        }

        IsBusy = true;
        ClearMessages();

        try
        {
            // Trimming and clamping affect only the saved object; the bound properties keep what
            // the user entered.
            var settings = new UserSettings
            {
                TargetOutputDirectory = TargetOutputDirectory.Trim(),
                TargetBitrate = TargetBitrate,
                FilenamePattern = FilenamePattern.Trim(),
                OverwriteExistingFiles = OverwriteExistingFiles,
                PreferredArtworkSize = PreferredArtworkSize,
                AutoSearchMetadata = AutoSearchMetadata,
                AutoDownloadArtwork = AutoDownloadArtwork,
                AutoTag = AutoTag,
                MinimumAutoAcceptConfidence = Math.Clamp(MinimumAutoAcceptConfidence, 0.0, 1.0),
                MaxQueueConcurrency = Math.Clamp(MaxQueueConcurrency, 1, 8),
                SkipSslCertificateValidationForDownloads = SkipSslCertificateValidationForDownloads
            };

            await _settingsService.SaveSettingsAsync(settings, cancellationToken).ConfigureAwait(true);
            StatusMessage = "Einstellungen wurden erfolgreich gespeichert.";
        }
        catch (OperationCanceledException)
        {
            // Cancelled
        }
        catch (Exception ex)
        {
            SetError("Fehler beim Speichern der Einstellungen: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the properties with the service defaults in memory only; nothing is persisted until
    /// SaveSettingsAsync runs. It shares CanSave, so it is disabled while busy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public void ResetDefaults()
    {
        ClearMessages();
        var defaults = _settingsService.GetDefaultSettings();
        ApplySettingsToProperties(defaults);
        StatusMessage = "Standardeinstellungen wiederhergestellt. Klicke auf 'Speichern', um sie zu übernehmen.";
    }

    [RelayCommand]
    public void BrowseOutputDirectory()
    {
        // The current directory is passed as the dialog's starting folder. A null or blank result,
        // as when the dialog is cancelled, leaves it unchanged.
        var selectedPath = _fileDialogService.SelectFolderDialog(TargetOutputDirectory, "Zielordner für MP3s auswählen");
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            TargetOutputDirectory = selectedPath;
        }
    }

    /// <summary>
    /// Busy is the only condition checked; validation happens inside SaveSettingsAsync.
    /// </summary>
    private bool CanSave() => !IsBusy;

    /// <summary>
    /// Assigns every setting without validation or clamping; each setter raises its own change
    /// notification.
    /// </summary>
    private void ApplySettingsToProperties(UserSettings settings)
    {
        TargetOutputDirectory = settings.TargetOutputDirectory;
        TargetBitrate = settings.TargetBitrate;
        FilenamePattern = settings.FilenamePattern;
        OverwriteExistingFiles = settings.OverwriteExistingFiles;
        PreferredArtworkSize = settings.PreferredArtworkSize;
        AutoSearchMetadata = settings.AutoSearchMetadata;
        AutoDownloadArtwork = settings.AutoDownloadArtwork;
        AutoTag = settings.AutoTag;
        MinimumAutoAcceptConfidence = settings.MinimumAutoAcceptConfidence;
        MaxQueueConcurrency = settings.MaxQueueConcurrency;
        SkipSslCertificateValidationForDownloads = settings.SkipSslCertificateValidationForDownloads;
    }

    /// <summary>
    /// Resets both the status and error displays, including the HasError flag.
    /// </summary>
    private void ClearMessages()
    {
        StatusMessage = null;
        ErrorMessage = null;
        HasError = false;
    }

    /// <summary>
    /// Sets the message and flag together but leaves StatusMessage as it is.
    /// </summary>
    private void SetError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }
}
