/*
 * Bundles six timing reference inputs into one immutable value whose equality compares every
 * field.
 */
using FenraTor.Scoreboard.Models;

namespace FenraTor.Scoreboard.Services.Timing;

internal sealed record TimingReferenceRequest(
    int CompetitionId,
    TimingReferenceKind Kind,
    decimal CompletedLap,
    DateTime EffectiveDate,
    int? TrackId,
    string NationalCountryCode);
