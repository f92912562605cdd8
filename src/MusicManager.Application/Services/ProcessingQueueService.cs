/*
 * Runs a work queue that turns track sources into processed tracks. Each entry is kept as a
 * mutable item in a dictionary, with its position in an insertion-ordered id list, and its id is
 * pushed through an unbounded channel to one worker loop. The loop, started by
 * StartProcessingAsync, waits while the queue is stopped and takes one semaphore slot per item. It
 * claims a Pending item and runs the pipeline for it on a background task. Progress and outcomes
 * are written under one shared lock and published as snapshots through the three events.
 * DisposeAsync cancels the service token, then waits for the loop and for running items before
 * disposing the semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MusicManager.Application.Abstractions;
using MusicManager.Application.Models;

namespace MusicManager.Application.Services;

/// <summary>
/// Eine Worker-Warteschlange für asynchrone Track-Verarbeitung.
/// </summary>
public sealed class ProcessingQueueService : IProcessingQueueService, IAsyncDisposable
{
    /// <summary>
    /// Holds the live state of one entry; callers and events only ever receive the copy made by
    /// ToSnapshot, taken after the fields are changed under _lock.
    /// </summary>
    private sealed class InternalQueueItem
    {
        public required Guid Id { get; init; }

        public string Source { get; init; } = string.Empty;

        public QueueOptions Options { get; set; } = new() { TargetOutputDirectory = "" };

        public QueueItemStatus Status { get; set; }

        public double ProgressPercentage { get; set; }

        public double? SpeedRatio { get; set; }

        public string? CurrentOperation { get; set; }

        public string? ErrorMessage { get; set; }

        public string? Title { get; set; }

        public string? Artist { get; set; }

        public string? FilePath { get; set; }

        public required DateTimeOffset CreatedAt { get; init; }

        public DateTimeOffset? FinishedAt { get; set; }

        /// <summary>
        /// Non-null only while ProcessItemAsync has the pipeline running for this item;
        /// CancelItemAsync uses it to tell a running item from one that has not started.
        /// </summary>
        public CancellationTokenSource? Cts { get; set; }

        public QueueItemInfo ToSnapshot() => new()
        {
            Id = Id,
            Source = Source,
            Status = Status,
            ProgressPercentage = ProgressPercentage,
            SpeedRatio = SpeedRatio,
            CurrentOperation = CurrentOperation,
            ErrorMessage = ErrorMessage,
            Title = Title,
            Artist = Artist,
            FilePath = FilePath,
            CreatedAt = CreatedAt,
            FinishedAt = FinishedAt
        };
    }

    private readonly ITrackProcessingPipeline _pipeline;
    private readonly ILogger<ProcessingQueueService>? _logger;

    /// <summary>
    /// _items and _itemOrder are always changed together under _lock; the list supplies the order
    /// GetQueueItemsAsync returns.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, InternalQueueItem> _items = new();
    /// <summary>
    /// Completion tasks of items currently executing, so DisposeAsync can wait for them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _activeTasks = new();
    private readonly List<Guid> _itemOrder = [];
    private readonly object _lock = new();

    /// <summary>
    /// Carries only ids, so the same item may appear more than once; the worker drops ids whose
    /// item is missing or no longer Pending.
    /// </summary>
    private readonly Channel<Guid> _channel = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = false
    });

    /// <summary>
    /// Cancelled only in DisposeAsync; it ends the worker loop and, through the linked token, every
    /// running item.
    /// </summary>
    private readonly CancellationTokenSource _serviceCts = new();
    /// <summary>
    /// Counts free processing slots; one is taken per started item and given back when its run
    /// ends.
    /// </summary>
    private readonly SemaphoreSlim _concurrencySemaphore;
    private Task? _workerLoopTask;
    private bool _isRunning;
    private readonly int _maxConcurrency;

    /// <summary>
    /// While stopped, the worker awaits this uncompleted task; Start completes it and Stop swaps in
    /// a fresh one. Asynchronous continuations keep the worker from resuming inline inside the lock
    /// where TrySetResult is called.
    /// </summary>
    private TaskCompletionSource<bool> _pauseTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event EventHandler<QueueItemEventArgs>? ItemAdded;

    public event EventHandler<QueueItemEventArgs>? ItemUpdated;

    public event EventHandler<QueueItemEventArgs>? ItemRemoved;

    /// <summary>
    /// Initialisiert eine neue Instanz von <see cref="ProcessingQueueService"/>.
    /// </summary>
    /// <param name="pipeline">Die Musikverarbeitungs-Pipeline.</param>
    /// <param name="maxConcurrency">Maximale Anzahl paralleler Verarbeitungsvorgänge.</param>
    /// <param name="logger">Optionaler Logger.</param>
    public ProcessingQueueService(ITrackProcessingPipeline pipeline, int maxConcurrency = 2, ILogger<ProcessingQueueService>? logger = null)
    {
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        // Values below 1 are raised to 1, so maxConcurrency 0 still gives one slot.
        _maxConcurrency = Math.Max(1, maxConcurrency);
        _concurrencySemaphore = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsRunning => _isRunning;

    /// <inheritdoc />
    public Task<QueueItemInfo> AddItemAsync(string source, QueueOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        var effectiveOptions = options ?? new QueueOptions
        {
            TargetOutputDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                "MusicManager")
        };

        var item = new InternalQueueItem
        {
            Id = Guid.NewGuid(),
            Source = source,
            Options = effectiveOptions,
            Status = QueueItemStatus.Pending,
            CreatedAt = DateTimeOffset.UtcNow
        };

        // The lock keeps the dictionary and the order list consistent for readers such as
        // GetQueueItemsAsync and RemoveItemAsync.
        lock (_lock)
        {
            _items[item.Id] = item;
            _itemOrder.Add(item.Id);
        }

        var snapshot = item.ToSnapshot();
        // Raised before the id enters the channel, so subscribers see ItemAdded before any
        // ItemUpdated from processing.
        ItemAdded?.Invoke(this, new QueueItemEventArgs { Item = snapshot });

        // Items are enqueued even while stopped; they wait in the channel until processing starts.
        _channel.Writer.TryWrite(item.Id);

        return Task.FromResult(snapshot);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<QueueItemInfo>> AddItemsAsync(IEnumerable<string> sources, QueueOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);

        var results = new List<QueueItemInfo>();
        foreach (var source in sources)
        {
            // Blank entries are skipped rather than thrown on, so the result can be shorter than
            // the input.
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            var info = await AddItemAsync(source, options, cancellationToken).ConfigureAwait(false);
            results.Add(info);
        }

        return results;
    }

    /// <inheritdoc />
    public Task StartProcessingAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // A second start call is a no-op.
            if (_isRunning)
            {
                return Task.CompletedTask;
            }

            _isRunning = true;
            // Releases a worker that is waiting in its paused state.
            _pauseTcs.TrySetResult(true);

            // Only one loop exists at a time; a new one is created only if none was started or the
            // previous one has ended.
            if (_workerLoopTask == null || _workerLoopTask.IsCompleted)
            {
                _workerLoopTask = Task.Run(WorkerLoopAsync, _serviceCts.Token);
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopProcessingAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isRunning)
            {
                return Task.CompletedTask;
            }

            // Stopping does not cancel running items; the worker only checks _isRunning between
            // items, so they run to completion.
            _isRunning = false;
            _pauseTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> CancelItemAsync(Guid id, CancellationToken cancellationToken = default)
    {
        InternalQueueItem internalItem;
        lock (_lock)
        {
            if (!_items.TryGetValue(id, out internalItem!))
            {
                return Task.FromResult(false);
            }

            // Finished items cannot be cancelled.
            if (internalItem.Status is QueueItemStatus.Completed or QueueItemStatus.Failed or QueueItemStatus.Cancelled)
            {
                return Task.FromResult(false);
            }

            // For a running item, only the token is cancelled; ProcessItemAsync then records
            // Cancelled and raises its own update, so the snapshot raised below may still show the
            // running status.
            if (internalItem.Cts != null)
            {
                try
                {
                    // Cancel can throw, for example on a disposed source; any failure is ignored
                    // and the method still reports true.
                    internalItem.Cts.Cancel();
                }
                catch
                {
                }
            }
            else
            {
                // An item that has not reached the pipeline is marked final here; its id stays in
                // the channel, but the worker skips it as non-Pending, and ProcessItemAsync
                // returns early on Cancelled.
                internalItem.Status = QueueItemStatus.Cancelled;
                internalItem.FinishedAt = DateTimeOffset.UtcNow;
                internalItem.CurrentOperation = "Cancelled by user.";
            }
        }

        ItemUpdated?.Invoke(this, new QueueItemEventArgs { Item = internalItem.ToSnapshot() });
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<bool> RemoveItemAsync(Guid id, CancellationToken cancellationToken = default)
    {
        InternalQueueItem internalItem;
        lock (_lock)
        {
            if (!_items.TryGetValue(id, out internalItem!))
            {
                return Task.FromResult(false);
            }

            // Only finished items may be removed, so a running item is never dropped from under
            // its task.
            if (internalItem.Status != QueueItemStatus.Completed && internalItem.Status != QueueItemStatus.Failed && internalItem.Status != QueueItemStatus.Cancelled)
            {
                return Task.FromResult(false);
            }

            // Any copy of this id still in the channel is skipped later because the lookup fails.
            _items.TryRemove(id, out _);
            _itemOrder.Remove(id);
        }

        ItemRemoved?.Invoke(this, new QueueItemEventArgs { Item = internalItem.ToSnapshot() });
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public async Task<bool> RetryItemAsync(Guid id, CancellationToken cancellationToken = default)
    {
        InternalQueueItem internalItem;
        lock (_lock)
        {
            if (!_items.TryGetValue(id, out internalItem!))
            {
                return false;
            }

            // Completed items are not retried, only Failed or Cancelled ones.
            if (internalItem.Status != QueueItemStatus.Failed && internalItem.Status != QueueItemStatus.Cancelled)
            {
                return false;
            }

            internalItem.Status = QueueItemStatus.Pending;
            internalItem.ProgressPercentage = 0.0;
            internalItem.SpeedRatio = null;
            internalItem.ErrorMessage = null;
            internalItem.CurrentOperation = "Re-queued";
            internalItem.FinishedAt = null;
            internalItem.Cts = null;
        }

        ItemUpdated?.Invoke(this, new QueueItemEventArgs { Item = internalItem.ToSnapshot() });

        // An item cancelled while still pending and then retried ends up with two copies of its id
        // in the channel.
        await _channel.Writer.WriteAsync(internalItem.Id, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<QueueItemInfo>> GetQueueItemsAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // The ContainsKey filter skips order entries that have no item.
            var orderedItems = _itemOrder
                .Where(id => _items.ContainsKey(id))
                .Select(id => _items[id].ToSnapshot())
                .ToList();

            return Task.FromResult<IReadOnlyList<QueueItemInfo>>(orderedItems);
        }
    }

    /// <summary>
    /// Repeats: wait while stopped, wait for an id, take a slot, claim the item, start its run. It
    /// ends on service cancellation or when the channel reports completion.
    /// </summary>
    private async Task WorkerLoopAsync()
    {
        var reader = _channel.Reader;

        while (!_serviceCts.Token.IsCancellationRequested)
        {
            try
            {
                // Either Start completes the pause task or the infinite delay ends as cancelled on
                // dispose; WhenAny does not throw for the cancelled delay.
                if (!_isRunning)
                {
                    var pauseTask = _pauseTcs.Task;
                    var cancelTask = Task.Delay(Timeout.Infinite, _serviceCts.Token);
                    await Task.WhenAny(pauseTask, cancelTask).ConfigureAwait(false);

                    if (_serviceCts.Token.IsCancellationRequested)
                    {
                        break;
                    }
                }

                // Waits for data without consuming it, so a stop in the meantime leaves the id
                // queued.
                if (!await reader.WaitToReadAsync(_serviceCts.Token).ConfigureAwait(false))
                {
                    break;
                }

                // Stop may have been called while waiting; looping back enters the pause wait with
                // the id still queued.
                if (!_isRunning)
                {
                    continue;
                }

                // The slot is taken before reading, so an id leaves the channel only when it can
                // start at once; with all slots busy, ids stay queued.
                await _concurrencySemaphore.WaitAsync(_serviceCts.Token).ConfigureAwait(false);

                // Stopped while waiting for a slot: the slot is returned and nothing is read.
                if (!_isRunning)
                {
                    _concurrencySemaphore.Release();
                    continue;
                }

                // If no id is available after all, the slot is given back and the loop retries.
                if (!reader.TryRead(out var itemId))
                {
                    _concurrencySemaphore.Release();
                    continue;
                }

                InternalQueueItem item;
                lock (_lock)
                {
                    // Removed items and ids of items that are not Pending give their slot back at
                    // once.
                    if (!_items.TryGetValue(itemId, out var currentItem) || currentItem.Status != QueueItemStatus.Pending)
                    {
                        _concurrencySemaphore.Release();
                        continue;
                    }

                    // Taken off Pending at once, so a second copy of the id is dropped as well.
                    currentItem.Status = QueueItemStatus.ResolvingSource;
                    item = currentItem;
                }

                var currentItemId = item.Id;
                // Registered before the run is scheduled, so DisposeAsync sees it even if the task
                // has not started yet.
                var taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _activeTasks[currentItemId] = taskCompletionSource.Task;

                // Not awaited, so the loop can start further items up to the slot limit;
                // ProcessItemAsync handles its own exceptions.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await ProcessItemAsync(item).ConfigureAwait(false);
                    }
                    finally
                    {
                        _activeTasks.TryRemove(currentItemId, out _);
                        taskCompletionSource.TrySetResult(true);

                        try
                        {
                            // The completion source is set before this release, so DisposeAsync
                            // may already have disposed the semaphore by now.
                            _concurrencySemaphore.Release();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Semaphore was disposed during application/service shutdown.
                        }
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the service token from the waits ends the loop.
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged and the loop carries on.
                _logger?.LogError(ex, "Error in ProcessingQueueService worker loop.");
            }
        }
    }

    /// <summary>
    /// Runs one claimed item through the pipeline. The per-item token is linked with the service
    /// token, so either CancelItemAsync or disposal stops the pipeline; both sources are disposed
    /// when the method ends.
    /// </summary>
    private async Task ProcessItemAsync(InternalQueueItem item)
    {
        using var itemCts = new CancellationTokenSource();
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_serviceCts.Token, itemCts.Token);

        lock (_lock)
        {
            // Cancelled between being claimed and this point: this returns before the try, so no
            // final update is raised here; CancelItemAsync already raised one.
            if (item.Status == QueueItemStatus.Cancelled)
            {
                return;
            }

            // Once published, CancelItemAsync cancels this token instead of setting the status
            // itself.
            item.Cts = itemCts;
        }

        // Progress callbacks are posted asynchronously and can arrive after the outcome is
        // written, so late reports on a finished item are ignored.
        var progress = new Progress<TrackProcessingProgress>(p =>
        {
            lock (_lock)
            {
                if (item.Status is QueueItemStatus.Failed or QueueItemStatus.Completed or QueueItemStatus.Cancelled)
                {
                    return;
                }

                // The pipeline's reported status becomes the item status; percentage and operation
                // only change when the report carries them.
                item.Status = p.Status;
                if (p.OverallPercentage.HasValue)
                {
                    item.ProgressPercentage = p.OverallPercentage.Value;
                }
                if (p.CurrentOperation != null)
                {
                    item.CurrentOperation = p.CurrentOperation;
                }
            }

            ItemUpdated?.Invoke(this, new QueueItemEventArgs { Item = item.ToSnapshot() });
        });

        try
        {
            var request = new TrackProcessingRequest
            {
                Source = item.Source,
                Options = item.Options
            };

            var result = await _pipeline.ProcessTrackAsync(request, progress, linkedCts.Token).ConfigureAwait(false);

            lock (_lock)
            {
                item.FinishedAt = DateTimeOffset.UtcNow;

                // A pipeline that returns normally after cancellation is recorded as Cancelled,
                // not judged by its result.
                if (linkedCts.IsCancellationRequested || item.Status == QueueItemStatus.Cancelled)
                {
                    item.Status = QueueItemStatus.Cancelled;
                    item.CurrentOperation = "Vorgang abgebrochen";
                }
                else if (result.IsSuccess)
                {
                    item.Status = QueueItemStatus.Completed;
                    // Success always shows 100 percent, whatever the last progress report said.
                    item.ProgressPercentage = 100.0;
                    item.CurrentOperation = "Abgeschlossen";

                    if (result.Track != null)
                    {
                        item.Title = result.Track.Metadata.Title;
                        item.Artist = result.Track.Metadata.Artist;
                        item.FilePath = result.Track.FilePath;
                    }
                }
                else
                {
                    item.Status = QueueItemStatus.Failed;
                    item.ErrorMessage = result.ErrorMessage;
                    // The error text is used as the operation text, with a generic message when it
                    // is blank.
                    item.CurrentOperation = !string.IsNullOrWhiteSpace(result.ErrorMessage)
                        ? result.ErrorMessage
                        : "Fehler bei der Verarbeitung";
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation thrown by the pipeline, whether from CancelItemAsync or from
            // disposal.
            lock (_lock)
            {
                item.Status = QueueItemStatus.Cancelled;
                item.CurrentOperation = "Vorgang abgebrochen";
                item.FinishedAt = DateTimeOffset.UtcNow;
            }
        }
        catch (Exception ex)
        {
            // Any other exception marks the item Failed with the exception message.
            _logger?.LogError(ex, "Unexpected exception processing queue item {Id}.", item.Id);
            lock (_lock)
            {
                item.Status = QueueItemStatus.Failed;
                item.ErrorMessage = ex.Message;
                item.CurrentOperation = ex.Message;
                item.FinishedAt = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            lock (_lock)
            {
                // Cleared before the using declarations dispose the token source at method end.
                item.Cts = null;
            }

            // Every run that gets past the early return ends with exactly one update carrying its
            // final state.
            ItemUpdated?.Invoke(this, new QueueItemEventArgs { Item = item.ToSnapshot() });
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops both the loop's waits and every running item's token.
        _serviceCts.Cancel();
        _pauseTcs.TrySetResult(true);

        if (_workerLoopTask != null)
        {
            try
            {
                await _workerLoopTask.ConfigureAwait(false);
            }
            catch
            {
                // Ignore.
            }
        }

        // Read after the loop has ended, so no further entries can be added.
        var tasksToAwait = _activeTasks.Values.ToArray();
        if (tasksToAwait.Length > 0)
        {
            try
            {
                await Task.WhenAll(tasksToAwait).ConfigureAwait(false);
            }
            catch
            {
                // Ignore.
            }
        }

        // Disposed only after every active run's completion source has been set.
        _concurrencySemaphore.Dispose();
        _serviceCts.Dispose();
    }
}
