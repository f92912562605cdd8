/*
 * Optional track search criteria; every parameter defaults to null, so a default filter leaves
 * each criterion unset.
 */
using MusicManager.Domain.Enums;

namespace MusicManager.Application.Models;

public sealed record TrackSearchFilter(
    string? SearchText = null,
    string? Artist     = null,
    string? Album      = null,
    string? Genre      = null,
    uint?   Year       = null,
    ProcessingStatus? Status = null);
