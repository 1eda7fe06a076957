// 011's pulse router (012 has its own, other one).
namespace FenraTor.PhotoFinish.PulseRouter;

/// <summary>
/// Turns a timing device's passings into pulses for the competitors of the participants map.
/// </summary>
public interface IPulseRouter : IDisposable
{
    /// <summary>When set, passings that carry another schedule number are dropped.</summary>
    int? ScheduleNumberFilter { get; set; }

    event EventHandler<PulseEventArgs>? PulseReceived;

    /// <summary>Starts listening to the device.</summary>
    void Start();

    void ReplaceParticipants(IReadOnlyDictionary<int, PhotoFinishParticipant> participants);
}
