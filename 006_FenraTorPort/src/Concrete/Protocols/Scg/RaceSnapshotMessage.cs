/*
 * Encodes a race snapshot as one pipe-delimited text datagram and decodes such text back, with
 * IsValid applied in both directions. ToDataString validates the object, serializes Payload to
 * compact JSON, base64-encodes its UTF-8 bytes and puts the four header fields in front.
 * CreateMessage reverses those steps and then validates the result. The shared strict UTF-8
 * encoding and JSON settings make text produced by one side readable by the other.
 */
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using FenraTor.Port.Abstract;

namespace FenraTor.Port.Concrete.Protocols.Scg;

public sealed class RaceSnapshotMessage : IMessage
{
    public const int MaximumBytes = 60000;
    public const string Elimination = "ELIMINATION";
    public const string MassStart = "MASS_START";
    public int CompetitionId { get; set; }
    public int CompetitionNumber { get; set; }
    public int ClockId { get; set; }
    public string Kind { get; set; }
    public RaceSnapshotPayload Payload { get; set; }

    public string ToDataString()
    {
        if (!IsValid()) throw new InvalidOperationException("Invalid race snapshot.");
        var json = JsonConvert.SerializeObject(Payload, Formatting.None, JsonSettings);
        var message = string.Format(CultureInfo.InvariantCulture,
            "S|{0}|{1}|{2}|{3}|{4}", CompetitionId, CompetitionNumber, ClockId, Kind,
            Convert.ToBase64String(Utf8.GetBytes(json)));
        // The limit is checked on the finished string, so an oversize payload throws here rather
        // than producing a message that CreateMessage would reject.
        if (Utf8.GetByteCount(message) > MaximumBytes) throw new InvalidOperationException("Race snapshot exceeds the single-datagram size limit.");
        return message;
    }

    public static RaceSnapshotMessage CreateMessage(string data)
    {
        // Length counts chars, not bytes, but the two are equal for the ASCII-only text that
        // ToDataString produces.
        if (string.IsNullOrEmpty(data) || data.Length > MaximumBytes) return null;
        var fields = data.Split('|');
        // The payload is base64, so it never contains '|' and the split yields exactly six fields.
        // NumberStyles.Integer accepts a sign or surrounding whitespace, and IsValid then rejects
        // negative values.
        if (fields.Length != 6 || fields[0] != "S" ||
            !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var competition) ||
            !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ||
            !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var clock)) return null;
        // Malformed base64, invalid UTF-8 and malformed or too-deep JSON raise the three caught
        // exception types, which turns those failures into null. A JSON "null" payload fails
        // IsValid instead.
        try
        {
            var message = new RaceSnapshotMessage
            {
                CompetitionId = competition, CompetitionNumber = number, ClockId = clock,
                Kind = fields[4],
                Payload = JsonConvert.DeserializeObject<RaceSnapshotPayload>(
                    Utf8.GetString(Convert.FromBase64String(fields[5])), JsonSettings)
            };
            return message.IsValid() ? message : null;
        }
        catch (FormatException) { return null; }
        catch (System.Text.DecoderFallbackException) { return null; }
        catch (JsonException) { return null; }
    }

    private bool IsValid()
    {
        // A null NextRoundCount passes, because the 'is < 0' pattern only matches a value.
        // CurrentLap must lie within 1..TotalLaps.
        if (CompetitionId <= 0 || CompetitionNumber < 0 || ClockId < 0 ||
            Kind is not (Elimination or MassStart) || Payload is null ||
            Payload.TotalLaps <= 0 || Payload.CurrentLap < 1 || Payload.CurrentLap > Payload.TotalLaps ||
            Payload.Participants is null || Payload.CompletedRounds is null || Payload.MissingCnrs is null ||
            Payload.Schedule is null || Payload.NextRoundCount is < 0) return false;
        var participants = Payload.Participants;
        // A null Rank passes, because a lifted comparison with null is false. IsActive must be
        // true exactly when Status is null, and IsEliminated exactly when Status is "ELM", so an
        // "ELM" participant is both inactive and eliminated.
        if (participants.Any(p => p is null || p.Cnr <= 0 ||
            (p.ShortCode?.Length > 3) || p.CompletedLaps < 0 ||
            p.CompletedLaps > Payload.TotalLaps || p.Rank <= 0 ||
            p.IsActive != (p.Status is null) || p.IsEliminated != (p.Status == "ELM") ||
            p.Status is not (null or "FIN" or "ELM" or "DNF" or "DQ" or "DNS" or "WDR"))) return false;
        // Duplicate Cnrs show up as a set smaller than the array. Leader, missing and eliminated
        // references must each name a listed Cnr.
        var cnrs = participants.Select(p => p.Cnr).ToHashSet();
        if (cnrs.Count != participants.Length ||
            Payload.LeaderCnr is int leader && !cnrs.Contains(leader) ||
            !Payload.MissingCnrs.All(cnrs.Contains)) return false;
        // Each round and schedule entry needs a positive sequence and a lap within 1..TotalLaps;
        // an empty array passes All.
        return Payload.CompletedRounds.All(r => r is not null && r.Sequence > 0 &&
            r.Lap > 0 && r.Lap <= Payload.TotalLaps && r.EliminatedCnrs is not null &&
            r.EliminatedCnrs.All(cnrs.Contains)) &&
            Payload.Schedule.All(r => r is not null && r.Sequence > 0 &&
            r.Lap > 0 && r.Lap <= Payload.TotalLaps && r.Count > 0);
    }

    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters, which is what makes
    /// the DecoderFallbackException catch reachable.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// MaxDepth 16 makes deeper JSON nesting fail as a JsonException.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new() {
        TypeNameHandling = TypeNameHandling.None, MaxDepth = 16, Culture = CultureInfo.InvariantCulture };
}

public sealed class RaceSnapshotPayload
{
    public RaceSnapshotParticipant[] Participants { get; set; } = [];
    public int CurrentLap { get; set; }
    public int TotalLaps { get; set; }
    public int? LeaderCnr { get; set; }
    public decimal? LeaderPassingTime { get; set; }
    public decimal? LeaderLapTime { get; set; }
    public RaceSnapshotScheduledRound[] Schedule { get; set; } = [];
    public RaceSnapshotRound[] CompletedRounds { get; set; } = [];
    public int[] MissingCnrs { get; set; } = [];
    public int? NextRoundSequence { get; set; }
    public int? NextRoundLap { get; set; }
    public int? NextRoundCount { get; set; }
    public int? UnresolvedRoundSequence { get; set; }
}

public sealed class RaceSnapshotParticipant
{
    public int Cnr { get; set; }
    public int CapNumber { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    /// <summary>
    /// Blank parts are dropped, so "Ada" and "lee" give "Ada LEE", and a last name alone gives
    /// "LEE".
    /// </summary>
    public string FullName => string.Join(" ", new[] { FirstName, LastName?.ToUpper() }
        .Where(value => !string.IsNullOrWhiteSpace(value)));
    public string ShortCode { get; set; }
    public string Country { get; set; }
    public string Status { get; set; }
    public int? Rank { get; set; }
    public decimal CompletedLaps { get; set; }
    public decimal? LastPassageTime { get; set; }
    public decimal? LastLapTime { get; set; }
    public decimal? TerminalLap { get; set; }
    public decimal? TerminalTime { get; set; }
    public bool IsActive { get; set; }
    public bool IsEliminated { get; set; }
    public int Order { get; set; }
    public int? SprintPoints { get; set; }
    public bool IsLapped { get; set; }
}

public sealed class RaceSnapshotScheduledRound
{
    public int Sequence { get; set; }
    public int Lap { get; set; }
    public int Count { get; set; }
}

public sealed class RaceSnapshotRound
{
    public int Sequence { get; set; }
    public int Lap { get; set; }
    public int[] EliminatedCnrs { get; set; } = [];
}
