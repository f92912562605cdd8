/*
 * Wraps one MetadataCandidate for display and exposes its fields as read-only strings, with "-" or
 * "--:--" where a value is missing. Each property reads Candidate on every access, so nothing is
 * cached.
 */
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Desktop.ViewModels;

public sealed class MetadataCandidateItemViewModel
{
    public MetadataCandidate Candidate { get; }

    public string Title => Candidate.Metadata.Title ?? "-";
    public string Artist => Candidate.Metadata.Artist ?? "-";
    public string Album => Candidate.Metadata.Album ?? "-";
    public string AlbumArtist => Candidate.Metadata.AlbumArtist ?? "-";
    public string YearDisplay => Candidate.Metadata.Year?.ToString() ?? "-";
    /// <summary>
    /// The mm format shows only the minutes within the hour, so a duration of 1:02:05 displays as
    /// 02:05.
    /// </summary>
    public string DurationDisplay => Candidate.Duration.HasValue ? Candidate.Duration.Value.ToString(@"mm\:ss") : "--:--";
    public string Provider => Candidate.Provider;
    public double Confidence => Candidate.Confidence;

    /// <summary>
    /// Confidence is treated as a fraction from 0 to 1: 0.876 becomes 87.6, rounds to 88 and
    /// displays as "88%".
    /// </summary>
    public string ConfidenceDisplay => $"{Math.Round(Candidate.Confidence * 100):0}%";
    public string SourceReference => Candidate.SourceReference;

    public string TrackNumberDisplay => Candidate.Metadata.TrackNumber?.ToString() ?? "-";
    public string DiscNumberDisplay => Candidate.Metadata.DiscNumber?.ToString() ?? "-";
    public string Genre => Candidate.Metadata.Genre ?? "-";
    public string Isrc => Candidate.Metadata.Isrc ?? "-";

    public MetadataCandidateItemViewModel(MetadataCandidate candidate)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
    }
}
