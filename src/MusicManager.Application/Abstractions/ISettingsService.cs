/*
 * Contract to load and save UserSettings asynchronously; GetDefaultSettings returns defaults
 * synchronously and takes no cancellation token.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ISettingsService
{
    Task<UserSettings> GetSettingsAsync(
        CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(
        UserSettings settings,
        CancellationToken cancellationToken = default);

    UserSettings GetDefaultSettings();
}
