/*
 * Contract that runs a mutation callback, then an optional validation callback, each given a path
 * string, against a target file and reports a SafeFileWriteResult.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ISafeFileWriteStrategy
{
    Task<SafeFileWriteResult> ExecuteAsync(
        string targetFilePath,
        Func<string, CancellationToken, Task> mutateAsync,
        Func<string, CancellationToken, Task<bool>> validateAsync = null,
        CancellationToken cancellationToken = default);
}
