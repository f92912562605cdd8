/*
 * Event data carrying one queue item, which must be set at creation.
 */
namespace MusicManager.Application.Models;

public sealed class QueueItemEventArgs : EventArgs
{
    public required QueueItemInfo Item { get; init; }
}
