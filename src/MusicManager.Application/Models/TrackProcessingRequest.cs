namespace MusicManager.Application.Models;

/// <summary>
/// Represents a request to process an audio source into the music library.
/// </summary>
public sealed record TrackProcessingRequest
{
    /// <summary>
    /// Gets the audio source reference (file path or URL).
    /// </summary>
    public required string Source { get; init; }

    /// <summary>
    /// Gets the processing options that control how the track should be handled.
    /// </summary>
    public required QueueOptions Options { get; init; }
}
