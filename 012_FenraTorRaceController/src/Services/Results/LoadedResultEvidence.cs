/*
 * Holds what one calculation run loads: the competition, its result, clock-result and clock
 * entities, the projection input and an editor snapshot. The service reads Input and Results, and
 * the writer receives the whole bundle.
 */
using System.Collections.Generic;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services.Results;

internal sealed class LoadedResultEvidence
{
    public required Competition Competition { get; init; }
    public required IReadOnlyList<Result> Results { get; init; }
    public required IReadOnlyList<ClockResult> ClockResults { get; init; }
    public required IReadOnlyList<Clock> Clocks { get; init; }
    public required ResultProjectionInput Input { get; init; }
    public required ResultEditorSnapshot Snapshot { get; init; }
}
