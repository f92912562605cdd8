/*
 * Contract for a queue of sources awaiting processing. Items are added singly or in batches, with
 * optional QueueOptions, and processing is started and stopped as a whole. Single items are
 * cancelled, removed or retried by id, and the three events tell subscribers when items are added,
 * updated or removed.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface IProcessingQueueService
{
    event EventHandler<QueueItemEventArgs> ItemAdded;
    event EventHandler<QueueItemEventArgs> ItemUpdated;
    event EventHandler<QueueItemEventArgs> ItemRemoved;

    Task<QueueItemInfo> AddItemAsync(
        string source,
        QueueOptions options = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<QueueItemInfo>> AddItemsAsync(
        IEnumerable<string> sources,
        QueueOptions options = null,
        CancellationToken cancellationToken = default);

    Task StartProcessingAsync(
        CancellationToken cancellationToken = default);

    Task StopProcessingAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel, remove and retry each report their outcome as a bool for the item with the given id.
    /// </summary>
    Task<bool> CancelItemAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<bool> RemoveItemAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<bool> RetryItemAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<QueueItemInfo>> GetQueueItemsAsync(
        CancellationToken cancellationToken = default);

    bool IsRunning { get; }
}
