using System.Diagnostics;

namespace MusicManager.Infrastructure.Metadata.MusicBrainz;

/// <summary>
/// Spaces MusicBrainz requests at least one second apart, as the service asks of its clients.
/// One instance is meant to be shared by every client in the process.
/// </summary>
public sealed class MusicBrainzRateLimiter
{
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(1);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private long? _lastRequestTimestamp;

    /// <summary>
    /// Waits until a request may be sent; callers queue on the gate, so concurrent requests are
    /// released one per interval.
    /// </summary>
    public async Task WaitAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_lastRequestTimestamp.HasValue)
            {
                var remaining = MinimumInterval - Stopwatch.GetElapsedTime(_lastRequestTimestamp.Value);
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, cancellationToken).ConfigureAwait(false);
                }
            }

            _lastRequestTimestamp = Stopwatch.GetTimestamp();
        }
        finally
        {
            _gate.Release();
        }
    }
}
