/*
 * Optical clock built on the Swiss Timing TCP Olympic protocol handler, receiving parsed messages
 * through the HandleStMessage override. Only pulse messages on channels listed in Inputs are kept.
 * Each one gets the channel offset added, syncs the inherited running clock, and raises Pulse on
 * the UI dispatcher. Serialize, Deserialize and DeepCopy carry the Inputs collection together with
 * the TCP port settings.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.SwissTiming;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.Mylaps;
using Microsoft.Extensions.Logging;

namespace FenraTor.Port.Concrete.Protocols.Optical.SwissTiming;

public class StOlympicOptical : StTcpOlympic, IOpticalClock
{
    /// <summary>
    /// Configured channels, each with a trigger type and offset. A pulse on a channel missing here
    /// is logged and dropped. DeepCopy replaces this collection as a whole.
    /// </summary>
    public ObservableCollection<AlgeInput> Inputs = new();
        
    public StOlympicOptical(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory, port)
    {
        Priority = 2;

        Status = ClockStatus.Created;
    }

    protected override void HandleStMessage(StTcpMessage message)
    {
        if (message.Type != StTcpMessageType.Pulse)
            return;

        // The channel text must be an integer, which is then cast to the Alge channel enum for
        // lookup; non-numeric channels are ignored without logging.
        if (!int.TryParse(message.Channel, out var channel))
            return;

        var input = GetChannel((Alge.Channel)channel);
        if (input == null)
            return;

        // The offset is added before syncing and reporting, so both the running clock and Pulse
        // subscribers see the corrected time.
        var time = message.TimeStamp + input.Offset;
        RunningClock.SyncTime(time);

        // Pulse is raised asynchronously on the WPF dispatcher thread. When there is no current
        // Application, the null-conditional calls skip raising it entirely.
        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            Pulse?.Invoke(this, new OpticalPulseEventArgs(input.TriggerType, time, message.RawData))));
    }

    private AlgeInput? GetChannel(Alge.Channel channel)
    {
        var input = Inputs.FirstOrDefault(x => x.Channel == channel);

        if (input == null)
        {
            Logger.LogWarning($"{this}: Channel '{channel}' is not assigned as active");
        }

        return input;
    }


    public override TimingDeviceType DeviceType => TimingDeviceType.Optical;

    public override JObject Serialize()
    {
        var inputs = new JArray();
        foreach (var input in Inputs)
        {
            inputs.Add(new JObject
            {
                new JProperty(nameof(AlgeInput.Channel), input.Channel),
                new JProperty(nameof(AlgeInput.TriggerType), input.TriggerType),
                new JProperty(nameof(AlgeInput.Offset), input.Offset),
            });
        }

        var data = new JObject
        {
            new JProperty("Type", GetType().FullName),
            new JProperty(nameof(Port), Port.Serialize()),
            new JProperty(nameof(Inputs), new JArray(inputs))
        };
        // Output shape: Type (full class name), Port (the port's own serialised form), and Inputs
        // as an array of objects with Channel, TriggerType and Offset.
        return new JObject(data);
    }

    public static StOlympicOptical Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        IPort port;

        var portType = (string)json[nameof(Port)]![nameof(Port.PortType)]!;
        // Only a TCP client port can be restored; any other PortType throws ArgumentException.
        if (portType == typeof(TcpClientPort).FullName)
        {
            port = new TcpClientPort(loggerFactory, (int)json[nameof(Port)]![nameof(TcpClientPort.RemotePort)]!,
                (string)json[nameof(Port)]![nameof(TcpClientPort.RemoteAddress)]!);
        }
        else
        {
            throw new ArgumentException($"Unable to deserialize port from settings");
        }

        var clock = new StOlympicOptical(loggerFactory, port);

        foreach (var input in json[nameof(Inputs)]!)
        {
            // Channel and TriggerType are read as integers and cast to their enums; Offset is read
            // as decimal.
            clock.Inputs.Add(new AlgeInput
            {
                Channel = (Alge.Channel)(int)input[nameof(AlgeInput.Channel)]!,
                TriggerType = (TriggerType)(int)input[nameof(AlgeInput.TriggerType)]!,
                Offset = (decimal)input[nameof(AlgeInput.Offset)]!,
            });
        }
        return clock;
    }

    public override ITimingDevice DeepCopy()
    {
        // MemberwiseClone shares the port and other references with the original. Only Inputs is
        // rebuilt with fresh AlgeInput objects, so edits to the copy's inputs leave the original
        // alone.
        var result = (StOlympicOptical)MemberwiseClone();
        var newList = Inputs.Select(input => new AlgeInput
        {
            Channel = input.Channel,
            Offset = input.Offset,
            TriggerType = input.TriggerType,
        }).ToList();
        result.Inputs = new ObservableCollection<AlgeInput>(newList);
            
        return result;
    }

    public event EventHandler<OpticalPulseEventArgs>? Pulse;
    public override string ToString() => $"ST-Optical<{Port}>";
}
