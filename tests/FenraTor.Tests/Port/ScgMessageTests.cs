/*
 * Tests the SCG text messages by round trip. Each message is written by ToDataString as
 * pipe-separated fields and parsed back by CreateMessage, which returns null for lines it cannot
 * read. Passage and running-time messages carry flat fields. The race snapshot wraps a payload of
 * participants, rounds and schedule that is checked against its rules when written and when read,
 * and it must fit in one datagram.
 */
using FenraTor.Port.Concrete.Protocols.Scg;

namespace FenraTor.Tests.Port;

public class ScgMessageTests
{
    [Fact]
    public void Passage_RoundTrips()
    {
        var message = new PassageMessage
        {
            CompetitionId = 4, CompetitionNumber = 2, ClockId = 1, Lane = "O", Cnr = 17, Lap = 2.5m,
            LapTime = 9.87m, Time = 65.432m, IsFinalLap = true, Armband = 5, SprintPoints = 3
        };

        var text = message.ToDataString();
        var parsed = PassageMessage.CreateMessage(text);

        // The lap time is written with three decimals (9.87 as 9.870) and the final-lap flag as 1.
        Assert.Equal("P|4|2|1|O|17|2.5|9.870|65.432|1|5|3", text);
        Assert.Equivalent(message, parsed);
        // A line cut short after the CNR gives null, but a non-numeric value in a numeric field
        // throws FormatException.
        Assert.Null(PassageMessage.CreateMessage("P|4|2|1|O|17"));
        Assert.Throws<FormatException>(() => PassageMessage.CreateMessage("P|x|2|1|O|17|2.5|9.870|65.432|1|5|3"));
    }

    [Fact]
    public void RunningTime_RoundTripsAndKeepsStatus()
    {
        var message = new RunningTimeMessage
        {
            CompetitionId = 4, CompetitionNumber = 2, ClockId = 1, ActiveCompetitors = [17, 23], StartNumber = 6,
            Cnr = 17, Time = 12.5m, Speed = 40.25m, Status = ScgRunningTimeStatus.Running, LastPassage = 10.1m,
            NextPassage = 20.2m, LastLoop = "F1", Distance = 3.75m, Intermediate = 2, Armband = 9
        };

        var parsed = RunningTimeMessage.CreateMessage(message.ToDataString());

        Assert.Equivalent(message, parsed);
        // CurrentLap is not set in the initializer; it is derived from the other fields and
        // expected to be 3.
        Assert.Equal(3m, parsed.CurrentLap);
        Assert.Null(RunningTimeMessage.CreateMessage("R|4|2"));
        // A default message has no active competitors, and they stay null after the round trip
        // rather than becoming an empty list.
        Assert.Null(RunningTimeMessage.CreateMessage(new RunningTimeMessage().ToDataString()).ActiveCompetitors);
    }

    private static RaceSnapshotMessage Snapshot() => new()
    {
        CompetitionId = 3, CompetitionNumber = 1, ClockId = 2, Kind = RaceSnapshotMessage.Elimination,
        Payload = new RaceSnapshotPayload
        {
            CurrentLap = 2, TotalLaps = 10, LeaderCnr = 11, LeaderPassingTime = 61.2m,
            Participants =
            [
                new RaceSnapshotParticipant { Cnr = 11, FirstName = "Åsa", LastName = "Berg", Rank = 1, CompletedLaps = 2, IsActive = true },
                new RaceSnapshotParticipant { Cnr = 12, Rank = 2, CompletedLaps = 1, Status = "ELM", IsEliminated = true }
            ],
            Schedule = [new RaceSnapshotScheduledRound { Sequence = 1, Lap = 2, Count = 1 }],
            CompletedRounds = [new RaceSnapshotRound { Sequence = 1, Lap = 2, EliminatedCnrs = [12] }],
            MissingCnrs = []
        }
    };

    [Fact]
    public void RaceSnapshot_RoundTrips()
    {
        var parsed = RaceSnapshotMessage.CreateMessage(Snapshot().ToDataString());

        Assert.NotNull(parsed);
        Assert.Equivalent(Snapshot(), parsed);
        // FullName is the first name followed by the last name in capitals.
        Assert.Equal("Åsa BERG", parsed.Payload.Participants[0].FullName);
    }

    [Fact]
    public void RaceSnapshot_RejectsBrokenRules()
    {
        var unknownLeader = Snapshot();
        unknownLeader.Payload.LeaderCnr = 99;
        var eliminatedStillActive = Snapshot();
        eliminatedStillActive.Payload.Participants[1].IsActive = true;
        var text = Snapshot().ToDataString();

        // A leader CNR that no participant has, or an eliminated skater still marked active, stops
        // the message from being written.
        Assert.Throws<InvalidOperationException>(unknownLeader.ToDataString);
        Assert.Throws<InvalidOperationException>(eliminatedStillActive.ToDataString);
        // Competition id 0 in the header, a corrupted end of the text or an unknown kind each make
        // parsing return null.
        Assert.Null(RaceSnapshotMessage.CreateMessage(text.Replace("S|3|", "S|0|")));
        Assert.Null(RaceSnapshotMessage.CreateMessage(text[..^4] + "!!!!"));
        Assert.Null(RaceSnapshotMessage.CreateMessage(text.Replace("ELIMINATION", "RELAY")));
    }

    [Fact]
    public void RaceSnapshot_RefusesMoreThanOneDatagram()
    {
        var big = Snapshot();
        big.Payload.Participants = Enumerable.Range(1, 2000)
            .Select(i => new RaceSnapshotParticipant { Cnr = i, Rank = i, FirstName = new string('x', 20), IsActive = true })
            .ToArray();
        big.Payload.LeaderCnr = 1;
        big.Payload.CompletedRounds = [];

        // 2000 participants with 20-character names exceed MaximumBytes, so writing throws; a
        // payload of MaximumBytes characters is likewise refused on reading.
        Assert.Throws<InvalidOperationException>(big.ToDataString);
        Assert.Null(RaceSnapshotMessage.CreateMessage("S|3|1|2|MASS_START|" + new string('A', RaceSnapshotMessage.MaximumBytes)));
    }
}
