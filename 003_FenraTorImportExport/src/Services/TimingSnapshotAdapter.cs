/*
 * Two positional records hold timing report data: an event with its competitions, and each
 * competition with its entrants, with both the event and each competition carrying its own report
 * scope.
 */
using System;
using System.Collections.Generic;

namespace FenraTor.ImportExport.Services;

internal sealed record TimingReportData(
    string EventName,
    string Track,
    DateTime Start,
    DateTime End,
    IReadOnlyList<TimingCompetition> Competitions,
    TimingReportScope EventScope);

internal sealed record TimingCompetition(
    int Id,
    int Schedule,
    string Name,
    string Gender,
    DateTime Start,
    IReadOnlyList<TimingEntrant> Entrants,
    TimingReportScope Scope);
