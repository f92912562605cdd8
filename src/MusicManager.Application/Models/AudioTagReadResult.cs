/*
 * Carries the outcome of reading one audio file's tags: Success fills the metadata, optional
 * artwork and optional duration with no error, while Failure carries only a message and leaves
 * every data property null, so callers check IsSuccess before reading Metadata.
 */
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Models;

/// <summary>
/// Resultado de leitura de tags de um arquivo de áudio.
/// Encapsula sucesso/falha e os dados extraídos.
/// </summary>
public sealed record AudioTagReadResult
{
    public bool IsSuccess { get; init; }
    public TrackMetadata? Metadata { get; init; }
    public ArtworkData? EmbeddedArtwork { get; init; }
    public TimeSpan? Duration { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Private, so code outside the record creates results only through Success and Failure.
    /// </summary>
    private AudioTagReadResult(
        bool isSuccess,
        TrackMetadata? metadata,
        ArtworkData? embeddedArtwork,
        TimeSpan? duration,
        string? errorMessage)
    {
        IsSuccess = isSuccess;
        Metadata = metadata;
        EmbeddedArtwork = embeddedArtwork;
        Duration = duration;
        ErrorMessage = errorMessage;
    }

    public static AudioTagReadResult Success(
        TrackMetadata metadata,
        ArtworkData? embeddedArtwork = null,
        TimeSpan? duration = null) =>
        new(true, metadata, embeddedArtwork, duration, null);

    public static AudioTagReadResult Failure(string errorMessage) =>
        new(false, null, null, null, errorMessage);
}
