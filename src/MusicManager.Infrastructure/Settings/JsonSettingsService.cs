/*
 * Loads and saves user settings as indented JSON in a file, by default settings.json in a
 * MusicManager folder under local application data. Both operations take the same one-slot
 * semaphore, so within one instance a read never overlaps a write. Reads fall back to default
 * settings when the file is missing, holds JSON null or cannot be parsed, while write failures are
 * logged and rethrown. Enums are stored by name, and property names are matched case-insensitively
 * on read.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;

namespace MusicManager.Infrastructure.Settings;

/// <summary>
/// Persistent implementation of <see cref="ISettingsService"/> storing JSON file under LocalApplicationData.
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private readonly string _settingsFilePath;
    private readonly ILogger<JsonSettingsService>? _logger;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// An initial and maximum count of 1 makes this a mutex around the settings file; every wait is
    /// released in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public JsonSettingsService(string? settingsFilePath = null, ILogger<JsonSettingsService>? logger = null)
    {
        _settingsFilePath = settingsFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MusicManager",
            "settings.json");
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    public UserSettings GetDefaultSettings() => new();

    public async Task<UserSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        await _fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return GetDefaultSettings();
            }

            await using var stream = File.OpenRead(_settingsFilePath);
            var settings = await JsonSerializer.DeserializeAsync<UserSettings>(stream, _jsonOptions, cancellationToken).ConfigureAwait(false);
            // A file containing just the JSON literal null deserializes to null and is replaced by
            // defaults.
            return settings ?? GetDefaultSettings();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A broken or unreadable file does not stop the caller: a warning is logged and
            // defaults are returned, while cancellation above still propagates.
            _logger?.LogWarning(ex, "Failed to load settings from {Path}. Falling back to default settings.", _settingsFilePath);
            return GetDefaultSettings();
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task SaveSettingsAsync(UserSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var directory = Path.GetDirectoryName(_settingsFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Serializing to a uniquely named temp file first means a failed or cancelled
            // serialization leaves the existing settings file intact.
            var tempFilePath = $"{_settingsFilePath}.tmp.{Guid.NewGuid():N}";
            await using (var stream = File.Create(tempFilePath))
            {
                await JsonSerializer.SerializeAsync(stream, settings, _jsonOptions, cancellationToken).ConfigureAwait(false);
            }

            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead; in both cases the temp file ends up as the settings file.
            if (File.Exists(_settingsFilePath))
            {
                File.Replace(tempFilePath, _settingsFilePath, null);
            }
            else
            {
                File.Move(tempFilePath, _settingsFilePath);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save settings to {Path}.", _settingsFilePath);
            throw;
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
