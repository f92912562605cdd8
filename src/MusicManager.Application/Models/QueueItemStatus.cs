/*
 * Queue item states, numbered from Pending through the processing stages to Completed, Failed and
 * Cancelled.
 */
namespace MusicManager.Application.Models;

public enum QueueItemStatus
{
    Pending = 0,
    ResolvingSource = 1,
    Downloading = 2,
    Converting = 3,
    SearchingMetadata = 4,
    SearchingArtwork = 5,
    WritingTags = 6,
    Completed = 7,
    Failed = 8,
    Cancelled = 9
}
