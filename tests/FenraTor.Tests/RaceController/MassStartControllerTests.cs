using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.RaceController.Controllers;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Services;
using FenraTor.RaceController.Support;

namespace FenraTor.Tests.RaceController;

public class MassStartControllerTests
{
    private sealed class Policy : IMassStartFormatPolicy
    {
        public int TotalLaps => 5;
        public bool IsElimination => false;
        public bool DetectLappedParticipants => true;
        public bool AutoPauseLapped => false;
        public bool CalculateSprintPoints => false;
        public bool AcceptLoop(string loop, int logicalLap) => true;
        public string InferLoop(int logicalLap) => "F1";
    }

    private sealed class Controller : MassStartRaceController
    {
        public Controller(IFenraTorContext context)
            : base(context, new ClockLapStore(context), null, new Policy(), new RaceSessionOperationBoundary()) => LapCount = 5;

        protected override Task PersistPulseAsync(RawPulse pulse, RaceLap lap) => Task.CompletedTask;

        public Task Feed(PulseTypes type, decimal time, int competitorId = 0) =>
            ProcessPulseAsync(new RawPulse { Type = type, RawTime = time, CompetitorId = competitorId });
    }

    [Fact]
    public async Task Passings_rank_the_field_and_a_skater_two_laps_down_is_lapped()
    {
        using var controller = new Controller(Fake.Of<IFenraTorContext>());
        var races = new[] { 1, 2, 3 }.Select(x => new MassStartRace(RaceFactory.Result(Distance.MS_16LAPS, x), 2, x, 5)).ToArray();
        controller.Races.AddRange(races);

        await controller.Feed(PulseTypes.Start, 10m);
        await controller.Feed(PulseTypes.Passing, 40m, 1);
        await controller.Feed(PulseTypes.Passing, 41m, 2);
        await controller.Feed(PulseTypes.Passing, 42m, 3);
        Assert.Equal(new int?[] { 1, 2, 3 }, races.Select(x => x.Rank));

        await controller.Feed(PulseTypes.Passing, 70m, 1);
        await controller.Feed(PulseTypes.Passing, 100m, 1);
        await controller.Feed(PulseTypes.Passing, 130m, 1);
        await controller.Feed(PulseTypes.Passing, 75m, 3);
        Assert.True(races[2].IsLapped);
        Assert.Equal(3m, races[2].LappedLap);
        Assert.False(races[1].IsLapped);
        Assert.Equal(5, controller.Lap);
    }
}
