/*
 * Tests for session-level rules. One checks which timing loop an elimination race accepts on each
 * lap. Two cover RaceSessionOperationBoundary, which runs race operations one at a time, and
 * CompetitionResultOperationGate, which serialises result work for each competition. The last
 * checks how RaceLayoutSelector chooses a screen from the distance.
 */
using FenraTor.DAL.Entities;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Services.Results;

namespace FenraTor.Tests.RaceController;

public class SessionRulesTests
{
    [Fact]
    public void Elimination_format_counts_F2_before_the_last_lap_and_F1_on_it()
    {
        var policy = new EliminationMassStartFormatPolicy(16);
        // For 16 laps, only F2 counts before the last lap, only F1 on lap 16, and neither on lap
        // 17.
        Assert.True(policy.AcceptLoop("F2", 3));
        Assert.False(policy.AcceptLoop("F1", 3));
        Assert.True(policy.AcceptLoop("F1", 16));
        Assert.False(policy.AcceptLoop("F2", 16));
        Assert.False(policy.AcceptLoop("F1", 17));
        Assert.Equal("F2", policy.InferLoop(15));
        // Inferring beyond the last lap still gives F1.
        Assert.Equal("F1", policy.InferLoop(20));
        Assert.Throws<ArgumentOutOfRangeException>(() => new EliminationMassStartFormatPolicy(0));
    }

    [Fact]
    public async Task Operation_boundary_runs_one_operation_at_a_time_and_survives_failures()
    {
        var boundary = new RaceSessionOperationBoundary();
        var release = new TaskCompletionSource();
        var order = new List<string>();
        // The first operation blocks on release, so the second must wait for it.
        var first = boundary.RunAsync(async () => { order.Add("first"); await release.Task; order.Add("first done"); });
        var second = boundary.RunAsync(() => { order.Add("second"); return Task.CompletedTask; });
        // The second operation has not begun while the first is still waiting.
        Assert.Equal(new[] { "first" }, order);
        release.SetResult();
        await Task.WhenAll(first, second);
        Assert.Equal(new[] { "first", "first done", "second" }, order);

        // A failing operation's exception reaches its caller, and the boundary still runs the next
        // call afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => boundary.RunAsync(() => throw new InvalidOperationException()));
        await boundary.RunAsync(() => Task.CompletedTask);
    }

    [Fact]
    public async Task Result_gate_serializes_one_competition_only()
    {
        var gate = new CompetitionResultOperationGate();
        var held = await gate.EnterAsync(1, CancellationToken.None);
        // Another competition enters at once while competition 1 is held; the 5 s limit makes a
        // block here fail the test instead of hanging it.
        var other = await gate.EnterAsync(2, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        var same = gate.EnterAsync(1, CancellationToken.None);
        // After 50 ms, a second entry for competition 1 is still waiting for the first one to be
        // released.
        await Task.Delay(50);
        Assert.False(same.IsCompleted);
        held.Dispose();
        (await same.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        other.Dispose();
        using var cancelled = new CancellationTokenSource();
        var blocked = await gate.EnterAsync(1, CancellationToken.None);
        // A waiter for a held competition that is cancelled ends with OperationCanceledException;
        // blocked is then released so the gate is left free.
        var waiting = gate.EnterAsync(1, cancelled.Token);
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        blocked.Dispose();
    }

    [Fact]
    public void Mass_starts_get_the_mass_start_screen_and_paired_distances_the_pair_screen()
    {
        // MS_ELIM is a mass start with elimination, MS_16LAPS is a mass start without it, and
        // TP_8LAPS and ID_500 use the pair screen.
        Assert.True(RaceLayoutSelector.UsesMassStartLayout(new Distance(Distance.MS_ELIM)));
        Assert.True(RaceLayoutSelector.IsElimination(new Distance(Distance.MS_ELIM)));
        Assert.False(RaceLayoutSelector.IsElimination(new Distance(Distance.MS_16LAPS)));
        Assert.False(RaceLayoutSelector.UsesMassStartLayout(new Distance(Distance.TP_8LAPS)));
        Assert.False(RaceLayoutSelector.UsesMassStartLayout(new Distance(Distance.ID_500)));
    }
}
