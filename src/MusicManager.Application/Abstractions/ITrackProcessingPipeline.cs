/*
 * Contract that processes one track request, optionally reporting TrackProcessingProgress, and
 * returns a TrackProcessingResult.
 */
using MusicManager.Application.Models;

namespace MusicManager.Application.Abstractions;

public interface ITrackProcessingPipeline
{
    Task<TrackProcessingResult> ProcessTrackAsync(
        TrackProcessingRequest request,
        IProgress<TrackProcessingProgress> progress = null,
        CancellationToken cancellationToken = default);
}
