/*
 * Contract for a source handler that has an id and a priority. CanHandle tests a source string,
 * and the async methods return source info or resolve audio with optional progress.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ISourceProvider
{
    string ProviderId { get; }

    int Priority { get; }

    bool CanHandle(string source);

    Task<SourceInfo> GetSourceInfoAsync(
        string source,
        CancellationToken cancellationToken = default);

    Task<SourceResolutionResult> ResolveAudioSourceAsync(
        string source,
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default);
}
