/*
 * Reads a scoreboard text stream over a TCP client port and turns DVRCC records into passing
 * events. Initialize opens the port and attaches PortOnDataReceived, which splits the stream on
 * \x04, extracts each record id and payload, and hands DVRCC payloads to HandlePassing.
 * HandlePassing cuts the competitor number and time from fixed positions, converts the time to
 * seconds, adds Offset and raises Passing without dispatching to the UI thread. Offset and the
 * port settings round-trip through Serialize and Deserialize.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using Microsoft.Extensions.Logging;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;

public class ScoreboardStream : PhotoFinishBase
{
    public ScoreboardStream(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory.CreateLogger<ScoreboardStream>(), port)
    {
        // TCP data is split into lines on \x04, the same separator PortOnDataReceived splits on.
        if (port is TcpClientPort clientPort)
            clientPort.LineTerminator = "\x04";
    }

    /// <summary>
    /// Seconds added to every parsed passing time; it may be negative.
    /// </summary>
    public decimal Offset { get; set; } = 0;

    public override string ToString() => $"Lynx Scoreboard<{Port}>";

    public override bool Initialize()
    {
        Status = ClockStatus.Initializing;
            
        // The handler is detached first so repeated Initialize calls never stack handlers;
        // failures from Open propagate uncaught.
        Port.DataReceived -= PortOnDataReceived;
        Port.Open();

        try
        {
            Port.Initialize();
            Port.DataReceived += PortOnDataReceived;
            Status = ClockStatus.Running;
            return true;
        }
        catch (IOTimeoutException)
        {
            Logger.LogWarning($"{this}: Timeout while initializing clock");
        }
        catch (IOPortException ex)
        {
            Logger.LogError(ex, $"{this}: Error initializing port: {ex.Message}");
        }

        Status = ClockStatus.Error;

        return false;
    }

    private void PortOnDataReceived(object? sender, IODataReceivedEventArgs e)
    {
        var messages = e.Data.Split('\x04');
        foreach (var message in messages)
        {
            // The record id is the text between the first \x13 and the first \x02; pieces lacking
            // either character are skipped.
            var startOfTextIndex = message.IndexOf('\x13');
            var endOfTextIndex = message.IndexOf('\x02');

            if (startOfTextIndex < 0 || endOfTextIndex < 0)
                continue;

            var recNo = message.Substring(startOfTextIndex+1, endOfTextIndex - (startOfTextIndex + 1));
            // The payload is everything after the \x02.
            var data = message.Substring(endOfTextIndex + 1).Trim('\x04');
            
            // Only DVRCC records are handled; all others are dropped.
            if (recNo == "DVRCC")
                HandlePassing(data);
        }
    }

    private void HandlePassing(string message)
    {
        // 22 characters covers the time field, which ends at index 21.
        if (message.Length < 22)
        {
            Logger.LogWarning($"{this}: Message too short <{message}>");
            return;
        }

        try
        {
            // Characters 4-8 hold the competitor number and characters 10-21 the time; int.Parse
            // with default styles accepts surrounding spaces.
            var competitorNumber = int.Parse(message.Substring(4, 5));
            var time = ParseTime(message.Substring(10, 12));
            if (time is not null)
            {
                // For example, a time of 1:23.456 with Offset 0.5 gives 83.456 + 0.5 = 83.956
                // seconds.
                time += Offset;
                // The competitor number fills both number arguments, and the event is raised
                // synchronously on the thread that delivered the data.
                Passing?.Invoke(this, new PhotoFinishPassageEventArgs(competitorNumber, (decimal)time, message, competitorNumber, null, null));
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentNullException)
        {
            // Only format, overflow and null-argument exceptions are caught and logged; the
            // message is then dropped.
            Logger.LogWarning($"{this}: Error parsing CNR from message <{message}>, error: {e.Message}");
        }
    }

    /// <summary>
    /// Plain seconds, or minutes:seconds converted to seconds. Any other number of colon-separated
    /// parts, such as an hours field, yields null, as does a FormatException. An OverflowException
    /// is left to the catch in HandlePassing.
    /// </summary>
    private static decimal? ParseTime(string time)
    {
        var parts = time.Split(':');
        try
        {
            return parts.Length switch
            {
                1 => decimal.Parse(parts[0], CultureInfo.InvariantCulture),
                2 => decimal.Parse(parts[0], CultureInfo.InvariantCulture) * 60 + decimal.Parse(parts[1], CultureInfo.InvariantCulture),
                _ => null
            };
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public override JObject Serialize()
    {
        var data = new JObject
        {
            new JProperty("Type", GetType().FullName),
            new JProperty(nameof(Port), Port.Serialize()),
            new JProperty(nameof(Offset), Offset),
        };
        // Stores Type, Port and Offset; this class has no inputs list.
        return new JObject(data);
    }

    public static ScoreboardStream Deserialize(JObject json, ILoggerFactory loggerFactory)
    {
        IPort port;

        var portType = (string)json[nameof(Port)]![nameof(Port.PortType)]!;
        // Only TCP client ports can be restored; any other PortType throws ArgumentException.
        if (portType == typeof(TcpClientPort).FullName)
        {
            port = new TcpClientPort(loggerFactory, (int)json[nameof(Port)]![nameof(TcpClientPort.RemotePort)]!,
                (string)json[nameof(Port)]![nameof(TcpClientPort.RemoteAddress)]!);
        }
        else
        {
            throw new ArgumentException($"Unable to deserialize port from settings");
        }


        var clock = new ScoreboardStream(loggerFactory, port);
        // A missing or null Offset defaults to 0.
        clock.Offset = (decimal?)json[nameof(Offset)] ?? 0;

        return clock;
    }

    public override ITimingDevice DeepCopy()
    {
        // This is a shallow copy that shares Port and the current Passing subscribers with the
        // original.
        return (ScoreboardStream)MemberwiseClone();
    }

    public override event EventHandler<PhotoFinishPassageEventArgs>? Passing;

    public override void Dispose()
    {
        Status = ClockStatus.Disposing;
            
        Port.DataReceived -= PortOnDataReceived;
        Port.Dispose();
    }

    public override string Name => ToString();
}
