using System;
using System.IO;
using System.Threading.Tasks;

namespace MusicManager.Application.Models;

/// <summary>
/// Encapsulates a resolved audio input source on the local filesystem, ensuring safe and deterministic cleanup of temporary remote audio items.
/// </summary>
public sealed class ResolvedAudioSource : IAsyncDisposable, IDisposable
{
    /// <summary>Gets the resolved local path to the audio input file.</summary>
    public string LocalFilePath { get; }

    /// <summary>Gets a value indicating whether this file is a temporary file downloaded from a remote URL.</summary>
    public bool IsTemporaryFile { get; }

    /// <summary>Gets the metadata properties inferred from the source.</summary>
    public SourceInfo SourceInfo { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ResolvedAudioSource"/> class.
    /// </summary>
    /// <param name="localFilePath">The resolved local filesystem path.</param>
    /// <param name="sourceInfo">The resolved source information.</param>
    /// <param name="isTemporaryFile">A value indicating whether the resolved file is a temporary download.</param>
    public ResolvedAudioSource(string localFilePath, SourceInfo sourceInfo, bool isTemporaryFile = false)
    {
        // A blank path is rejected here so the disposal logic never has to handle an empty path.
        ArgumentException.ThrowIfNullOrWhiteSpace(localFilePath, nameof(localFilePath));
        LocalFilePath = localFilePath;
        // SourceInfo is always non-null after construction.
        SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
        IsTemporaryFile = isTemporaryFile;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Only temporary downloads are deleted; a local source file given by the user is never
        // removed. The existence check skips the delete when the file is already gone.
        if (IsTemporaryFile && File.Exists(LocalFilePath))
        {
            try
            {
                File.Delete(LocalFilePath);
            }
            catch
            {
                // Swallow cleanup errors during disposal to prevent exception loops in using blocks.
            }
        }
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        // Delegates to the synchronous cleanup, so both disposal paths behave the same and
        // repeated disposal is harmless.
        Dispose();
        return ValueTask.CompletedTask;
    }
}
