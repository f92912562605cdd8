/*
 * Contract that compares a search request with metadata candidates: Match judges one candidate,
 * and ScoreAndSort ranks many into a read-only list.
 */
using MusicManager.Application.Models;
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Abstractions;

public interface IMetadataMatcher
{
    MetadataMatchResult Match(
        MetadataSearchRequest request,
        MetadataCandidate candidate);

    IReadOnlyList<MetadataCandidate> ScoreAndSort(
        MetadataSearchRequest request,
        IEnumerable<MetadataCandidate> candidates);
}
