/*
 * Immutable records for a match outcome: an overall confidence, a version-conflict flag, and
 * per-criterion scores with reasons.
 */
using MusicManager.Domain.ValueObjects;

namespace MusicManager.Application.Models;

public sealed record MetadataMatchEvidence(string Criterion, double Score, string Reason);

public sealed record MetadataMatchResult(
    double Confidence,
    bool HasVersionConflict,
    IReadOnlyList<MetadataMatchEvidence> Evidence);
