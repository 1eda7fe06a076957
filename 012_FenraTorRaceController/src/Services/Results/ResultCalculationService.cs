/*
 * Rebuilds stored results for a competition. The request is validated, the competition's gate is
 * entered, a serializable transaction is opened, and evidence is loaded and projected; a clean
 * projection is then written, saved and committed. A projection with issues returns a validation
 * failure without writing, and its transaction is disposed without commit. CalculateAsync returns
 * only the outcome, while CalculateLiveAsync returns the projection and turns any uncommitted
 * outcome into an exception. The commit runs either directly or through the supplied race-session
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Services.Results;

using System.Data;

public sealed class ResultCalculationService : IResultCalculationService
{
    private readonly IDbContextFactory _factory;
    private readonly CompetitionResultOperationGate _gate;
    private readonly IResultCalculationTransactionFactory _transactions;

    /// <summary>
    /// The public constructor falls back to the shared gate and the default transaction factory.
    /// </summary>
    public ResultCalculationService(
        IDbContextFactory factory,
        CompetitionResultOperationGate? gate = null)
        : this(factory, gate ?? CompetitionResultOperationGate.Shared,
            ResultCalculationTransactionFactory.Instance)
    {
    }

    internal ResultCalculationService(
        IDbContextFactory factory,
        CompetitionResultOperationGate gate,
        IResultCalculationTransactionFactory transactions)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _gate = gate ?? CompetitionResultOperationGate.Shared;
        _transactions = transactions
            ?? throw new ArgumentNullException(nameof(transactions));
    }

    public async Task<ResultCalculationOutcome> CalculateAsync(
        ResultCalculationRequest request,
        CancellationToken cancellationToken)
        => (await ExecuteAsync(request, null, cancellationToken)).Outcome;

    /// <summary>
    /// Unlike CalculateAsync, any uncommitted outcome, including a validation failure, becomes an
    /// InvalidOperationException whose message joins the issue codes with commas.
    /// </summary>
    internal async Task<ResultProjection> CalculateLiveAsync(
        ResultCalculationRequest request,
        RaceSessionLifetime? lifetime,
        CancellationToken token)
    {
        var result = await ExecuteAsync(request, lifetime, token);
        if (!result.Outcome.Committed)
        {
            throw new InvalidOperationException(string.Join(", ",
                result.Outcome.Issues.Select(x => x.Code)));
        }

        // Projection is non-null here because the only committed outcome is returned together with
        // the projection.
        return result.Projection!;
    }

    private async Task<(
        ResultCalculationOutcome Outcome,
        ResultProjection? Projection)> ExecuteAsync(
        ResultCalculationRequest request,
        RaceSessionLifetime? lifetime,
        CancellationToken token)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        token.ThrowIfCancellationRequested();
        // Live-master rebuilds are refused unless the context names the master clock.
        if (request.Origin == ResultCalculationOrigin.LiveMaster
            && request.Context?.IsMasterClock != true)
        {
            throw new InvalidOperationException(
                "Only the Master Clock may calculate background results.");
        }

        if (request.Mode == ResultCalculationMode.LiveUpdate)
        {
            throw new InvalidOperationException(
                "Live updates use the race-session incremental calculation path, " +
                "not the editor rebuild service.");
        }

        var selectedRebuild = request.Mode == ResultCalculationMode.SelectedResultRebuild;
        if (request.Mode != ResultCalculationMode.FullRebuild && !selectedRebuild)
        {
            throw new InvalidOperationException("Calculation must be an explicit rebuild.");
        }

        // A selected rebuild needs an explicit-editor origin and a positive result id, and a full
        // rebuild must carry no result id. These failures return before the gate is entered.
        if ((selectedRebuild
            && (request.Origin != ResultCalculationOrigin.ExplicitEditor
                || request.ResultId is null
                || request.ResultId <= 0))
            || (!selectedRebuild && request.ResultId is not null))
        {
            return (ValidationFailure(request, "InvalidSelectedResult"), null);
        }

        // The transaction, context and lease are disposed in that reverse order on every return,
        // so the gate stays held until the transaction is gone.
        using var lease = await _gate.EnterAsync(request.CompetitionId, token);
        using var db = _factory.GetDbContext();
        using var transaction = _transactions.Begin(db);
        var competition = await ResultEvidenceLoader.LoadCompetitionAsync(
            db, request.CompetitionId, token);
        // Mass starts cannot be rebuilt one result at a time: their results depend on each other.
        if (selectedRebuild && competition.Distance.DistanceType == DistanceType.MassStart)
        {
            return (ValidationFailure(request, "SelectedResultRebuildUnsupported"), null);
        }
        // Only live-master requests pass their context to the loader; the result id is null for a
        // full rebuild.
        var evidence = await new ResultEvidenceLoader().LoadAsync(
            db, competition, request.Origin == ResultCalculationOrigin.LiveMaster
                ? request.Context : null, token, request.ResultId);
        if (selectedRebuild && evidence.Input.Results.Count == 0)
        {
            return (ValidationFailure(request, "InvalidSelectedResult"), null);
        }

        var projection = new ResultProjectionCalculator().Calculate(evidence.Input);
        if (projection.Issues.Count > 0)
        {
            return (new ResultCalculationOutcome
            {
                CompetitionId = request.CompetitionId,
                Status = EditorOperationStatus.ValidationFailure,
                Issues = projection.Issues
            }, projection);
        }

        new ResultProjectionWriter().Apply(db, evidence, projection);
        // After a selected rebuild, rank and time-behind are recomputed across all loaded results
        // before saving.
        if (selectedRebuild)
        {
            RefreshCompetitionRanks(evidence.Results);
        }
        await db.SaveChangesAsync(token);
        // A selected rebuild reports only its own entity, mapped after saving; Single throws
        // unless exactly one loaded result has that id.
        var results = selectedRebuild
            ? new[] { ResultEvidenceLoader.MapResult(
                evidence.Results.Single(x => x.ResultId == request.ResultId)) }
            : projection.Results;
        // Cancellation is checked one last time before a direct commit; with a lifetime,
        // ExecuteCommit receives the token and the commit callback instead.
        if (lifetime is null)
        {
            token.ThrowIfCancellationRequested();
            transaction.Commit();
        }
        else
        {
            lifetime.ExecuteCommit(token, transaction.Commit);
        }

        return (new ResultCalculationOutcome
        {
            CompetitionId = request.CompetitionId,
            Status = EditorOperationStatus.Success,
            Committed = true,
            Results = results
        }, projection);
    }

    private static ResultCalculationOutcome ValidationFailure(
        ResultCalculationRequest request, string code)
        => new()
        {
            CompetitionId = request.CompetitionId,
            Status = EditorOperationStatus.ValidationFailure,
            Issues =
            [
                new ResultEditorIssue { Code = code }
            ]
        };

    /// <summary>
    /// Copies each result into an IndividualResult, ranks the list with
    /// BaseResultEntity.RankResults, then writes Rank and TimeBehind back by result id; duplicate
    /// result ids make ToDictionary throw.
    /// </summary>
    private static void RefreshCompetitionRanks(IReadOnlyList<Result> results)
    {
        var individuals = results.Select(result => new IndividualResult
        {
            ResultId = result.ResultId,
            Time = result.Time,
            Status = result.Status
        }).ToList();
        BaseResultEntity.RankResults(individuals, 2);
        var byId = individuals.ToDictionary(x => x.ResultId);
        foreach (var result in results)
        {
            var individual = byId[result.ResultId];
            result.Rank = individual.Rank;
            result.TimeBehind = individual.TimeBehind;
        }
    }
}
