/*
 * Drives an FDS T-Box over a binary framed protocol. Each frame is 0x10 0x02, then a byte-stuffed
 * body of sequence number, a zero byte and payload, then 0x10 0x03 and two checksum bytes.
 * OnDataReceived buffers raw bytes, cuts out complete frames and passes them to HandleFrame, which
 * unstuffs the body, verifies the checksum and dispatches on the command byte. The new-time and
 * running-time handlers decode the timestamp and raise Pulse or RunningTimeUpdate on the WPF
 * dispatcher. SendData builds outgoing frames the same way, and _squenceNumber carries the last
 * received sequence into the next send. Output reaches the device only through a RawSerialPort.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;

namespace FenraTor.Port.Concrete.Protocols.Optical.Fds
{
    public class FdsTBox : OpticalBase, ITimingLogDevice
    {
        private readonly ILogger<FdsTBox> _logger;
        private ClockStatus _status;
        /// <summary>
        /// Incremented before each send, wrapping from 255 to 0. It is overwritten by the sequence
        /// byte of every valid received frame.
        /// </summary>
        private byte _squenceNumber;
        private struct CheckSumResult
        {
            public byte Lrc1;
            public byte Lrc2;
        }

        /// <summary>
        /// Holds the port when it is a RawSerialPort and is null otherwise; in that case SendData
        /// builds frames but writes nothing.
        /// </summary>
        private readonly RawSerialPort? _serial;
        /// <summary>
        /// Holds received bytes that do not yet form a complete frame. The buffer is carried across
        /// DataReceived calls and cleared by Initialize.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// Added to every decoded device time to form the seconds value passed in events.
        /// </summary>
        private readonly int _fdsEpoch = 978307200;

        public FdsTBox(ILoggerFactory loggerFactory, IPort port) : base(port)
        {
            _logger = loggerFactory.CreateLogger<FdsTBox>();
            Status = ClockStatus.Created;

            if (port is RawSerialPort serial)
            {
                // The RTS hardware handshake is set on the raw serial port before Initialize opens
                // it.
                serial.Handshake = System.IO.Ports.Handshake.RequestToSend;
                _serial = serial;
            }

        }

        public override string Name
        {
            get { return ToString()!; }
        }

        public override ClockStatus Status
        {
            get { return _status; }
            set
            {
                if (value == _status) return;

                _status = value;

                _logger.LogInformation($"{this}: {_status}");
                RaisePropertyChanged();
            }
        }

        public override event EventHandler<OpticalPulseEventArgs>? Pulse;
        public override event EventHandler<RunningTimeUpdateEventArgs>? RunningTimeUpdate;

        public ObservableCollection<AlgeInput> Inputs = new ObservableCollection<AlgeInput>();

        public override bool Initialize()
        {
            Status = ClockStatus.Initializing;
            // Dropping leftover bytes from an earlier session makes the next frame search start
            // from fresh data.
            _buffer.Clear();

            Port.DataReceived -= OnDataReceived;

            Port.Open();

            try
            {
                // No clock sync happens here; the handler is attached as soon as the port
                // initializes.
                Port.Initialize();
                Port.DataReceived += OnDataReceived;

                Status = ClockStatus.Running;
                return true;
            }
            catch (IOTimeoutException)
            {
                _logger.LogWarning($"{this}: Timeout while initializing clock");
            }
            catch (IOPortException ex)
            {
                _logger.LogError(ex, $"{this}: Error initializing port: {ex.Message}");
            }

            Status = ClockStatus.Error;
            return false;
        }

        private byte[] normalizePayload(byte[] data)
        {
            List<byte> newData = new List<byte>();

            // Collapses each stuffed 0x10 0x10 pair to one 0x10 by skipping the second byte, e.g.
            // 05 10 10 03 becomes 05 10 03.
            for(int i = 0; i < data.Length; i++)
            {
                newData.Add(data[i]);
                if (i < data.Length - 1)
                    if(data[i] == 0x10 && data[i + 1] == 0x10)
                        i++;
            }

            return newData.ToArray();
        }
        private byte[] denormalizePayload(byte[] data)
        {
            List<byte> newData = new List<byte>();

            // Reverses normalizePayload by doubling every 0x10 so it cannot be read as a marker,
            // e.g. 10 07 becomes 10 10 07.
            foreach (var b in data)
            {
                newData.Add(b);
                if (b == 0x10)
                    newData.Add(0x10);
            }

            return newData.ToArray();
        }

        private async Task SendData(byte[] payload)
        {
            List<byte> result = new List<byte>();
            result.Add(0x10);
            result.Add(0x02);

            var serialArray = new byte[2];
            // The body starts with the incremented sequence number and a zero byte, ahead of the
            // payload.
            serialArray[0] = ++_squenceNumber;
            var serial = serialArray; // sequence
            List<byte> checkSumData = payload.ToList();
            checkSumData.InsertRange(0, serial); // data for checksum calculation
            // The checksum covers the unstuffed sequence, zero byte and payload, while the frame
            // carries the stuffed form.
            result.AddRange(denormalizePayload(checkSumData.ToArray()));

            CheckSumResult checkSum = CalculateCheckSum(checkSumData.ToArray());
            result.Add(0x10);
            result.Add(0x03);
            // Checksum bytes follow the end marker unstuffed, second sum first; HandleFrame checks
            // them in that same order.
            result.Add(checkSum.Lrc2);
            result.Add(checkSum.Lrc1);
            if (_serial != null)
                await _serial.WriteRawLineAsync(result.ToArray());
        }

        private void OnDataReceived(object? sender, IODataReceivedEventArgs e)
        {
            if (Status != ClockStatus.Running && Status != ClockStatus.Error) return;
            if (!Port.IsOpen) return;

            Status = ClockStatus.Running;
            // A chunk may hold part of a frame or several frames: each frame up to its end marker
            // and two checksum bytes is handled, and the rest is kept for the next chunk.
            _buffer.AddRange(e.RawData);
            // A complete frame is the end marker index plus 4 bytes long: the marker pair and two
            // checksum bytes. Each frame is removed before handling, so the loop ends when no
            // complete frame remains and the remainder waits for more data.
            for (var end = FindFrameEnd(); end >= 0; end = FindFrameEnd())
            {
                // Bytes before a start marker stay at the front of the frame, so HandleFrame's
                // header check rejects it and logs a warning.
                var frame = _buffer.GetRange(0, end + 4).ToArray();
                _buffer.RemoveRange(0, end + 4);
                HandleFrame(frame);
            }
        }

        /// <summary>
        /// Index of the first 0x10 0x03 end marker after the start marker, stepping over stuffed
        /// 0x10 0x10 pairs, once its two checksum bytes are in the buffer; -1 until then.
        /// </summary>
        private int FindFrameEnd()
        {
            // The search starts after the two start-marker bytes, and i + 3 < Count requires the
            // marker and both checksum bytes to be present. A 0x10 not followed by 0x03 is a
            // stuffed pair, so its second byte is stepped over.
            for (var i = 2; i + 3 < _buffer.Count; i++)
            {
                if (_buffer[i] != 0x10)
                    continue;
                if (_buffer[i + 1] == 0x03)
                    return i;
                i++;
            }

            return -1;
        }

        private void HandleFrame(byte[] data)
        {
            // Guards the fixed-position header and checksum reads below.
            if (data.Length < 4)
                return;

            //start header check
            if (data[0] == 0x10 && data[1] == 0x02 && data[data.Length - 4] == 0x10 && data[data.Length - 3] == 0x03)
            {
                // Skips the start marker and drops the end marker and checksum, six bytes in all,
                // then unstuffs. The result is sequence, zero byte, command byte and command data.
                byte[] normalizedData = normalizePayload(data.Skip(2).Take(data.Length - 6).ToArray());

                //checkSum
                CheckSumResult checkSum = CalculateCheckSum(normalizedData);
                // Lrc1 must be the last byte and Lrc2 the one before it, matching the order
                // SendData writes.
                if (checkSum.Lrc1 == data[data.Length - 1] && checkSum.Lrc2 == data[data.Length - 2])
                {
                    // Adopting the device's sequence makes the next SendData use this value plus
                    // one.
                    _squenceNumber = data[2];

                    // Index 2 follows the sequence and zero byte, and Skip(3) passes the handlers
                    // only the data after the command.
                    var cmd = normalizedData[2];
                    //Parse data here
                    switch(cmd)
                    {
                        //receive new time
                        case 0x81:
                            HandleNewTime(normalizedData.Skip(3).ToArray());
                            break;

                        //receive runnning time
                        case 0x83:
                            HandleRunningTimeUpdate(normalizedData.Skip(3).ToArray());
                            break;

                        default:
                            // Other commands are written only to the console.
                            Console.WriteLine(cmd);
                            break;

                    }

                }
                else
                {
                    _logger.LogWarning($"{this}: Invalid checksum received");
                }
            }
            else
            {
                _logger.LogWarning($"{this}: Invalid frame received");
            }
        }

        /// <summary>
        /// Handle new time data from FDS
        /// </summary>
        /// <param name="msgData">Raw data from FDS</param>
        private void HandleNewTime(byte[] msgData)
        {
            // Reads a UInt32 from offsets 1 to 4 and a UInt16 from offsets 5 and 6, in
            // BitConverter's platform byte order; byte 0 is not read.
            var day = BitConverter.ToUInt32(msgData, 1);
            var h100 = BitConverter.ToUInt16(msgData, 5);
            // Bytes 7 and 8 form a little-endian 16-bit value whose low 12 bits are milliseconds.
            // The high nibble of byte 8 becomes bits 8 to 11 of nanosec, with byte 9 as its low
            // byte. Example: 0x34, 0xA2, 0x05 give msec 0x234 = 564 and nanosec 0xA05 = 2565.
            var msec = msgData[8] << 8 | msgData[7];
            msec = msec & 0xFFF;
            var nanosec = (msgData[8] & 0xF0) << 4 | msgData[9];

            // Byte 10 is cast straight to Channel; unassigned channels are dropped after GetInput
            // logs a warning.
            var channel = (Channel)msgData[10];

            var input = GetInput(channel);
            if (input == null) return;

            // get time in seconds
            TimeSpan time = new TimeSpan(h100, 0, 0, (int)day, msec);

            // The span's arguments are days from h100, seconds from day and milliseconds from
            // msec. Example: h100 0, day 10 and msec 564 give 10.564; then the base and nanosec /
            // 1,000,000 are added.
            var secondsSinceEpoch = time.TotalSeconds;
            //add epoch + nanoseconds
            secondsSinceEpoch += _fdsEpoch + nanosec / 1000000.0;

            // The offset is added only to the decimal result, so NonCompensatedTime in the JSON
            // detail excludes it.
            decimal creationTime = Convert.ToDecimal(secondsSinceEpoch) + input.Offset;

            var pulse = new OpticalPulseEventArgs(input.TriggerType, creationTime, JsonConvert.SerializeObject(new
            {
                Channel = channel,
                NonCompensatedTime = secondsSinceEpoch,
                CompensatedTime = creationTime,

            }));

            // Queued on the WPF dispatcher. With no current Application, the pulse is not raised.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Pulse?.Invoke(this, pulse);
            });
        }

        /// <summary>
        /// Get an input by <see cref="Channel"/>
        /// </summary>
        /// <param name="channel"></param>
        /// <returns>the input with the given channel if found, null otherwise</returns>
        private AlgeInput? GetInput(Channel channel)
        {
            // The first input with this channel wins; null is returned after a warning when none
            // matches.
            var input = Inputs.FirstOrDefault(x => x.Channel == channel);
            if (input == null)
            {
                _logger.LogWarning($"{this}: Channel '{channel}' is not assigned as active");
            }

            return input;
        }

        /// <summary>
        /// Handle running time update from FDS
        /// </summary>
        /// <param name="msgData">Raw data from FDS</param>
        private void HandleRunningTimeUpdate(byte[] msgData)
        {
            // Bytes 1 to 6 have the same layout as in HandleNewTime, but bytes 7 and 8 are a whole
            // UInt16 of milliseconds with no nanosecond part.
            var day = BitConverter.ToUInt32(msgData, 1);
            var h100 = BitConverter.ToUInt16(msgData, 5);
            var reduced = BitConverter.ToUInt16(msgData, 7);


            // TimeSpan accepts milliseconds above 999, e.g. reduced 1500 adds 1.5 seconds.
            TimeSpan totalTime = new TimeSpan(h100, 0, 0, (int)day, (int)reduced);

            // Running time gets the base seconds but no input offset.
            var timeEvent = new RunningTimeUpdateEventArgs(Convert.ToDecimal(_fdsEpoch + totalTime.TotalSeconds));

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                RunningTimeUpdate?.Invoke(this, timeEvent);
            });
        }

        /// <summary>
        /// Keeps two running byte sums that wrap modulo 256: Lrc1 sums the bytes, and Lrc2 sums
        /// each successive value of Lrc1. Example: bytes 01 02 give Lrc1 = 3 and Lrc2 = 1 + 3 = 4.
        /// An empty payload gives zeros.
        /// </summary>
        private CheckSumResult CalculateCheckSum(byte[] payload)
        {
            CheckSumResult result = new CheckSumResult();

            byte b1 = 0;
            byte b2 = 0;

            for (int i = 0; i < payload.Length; i++)
            {
                b1 += payload[i];
                b2 += b1;
            }
            result.Lrc1 = b1;
            result.Lrc2 = b2;

            return result;
        }

        public override JObject Serialize()
        {
            var inputs = new JArray();

            foreach (var input in Inputs)
            {
                inputs.Add(new JObject(
                    new JProperty("Channel", input.Channel),
                    new JProperty("TriggerType", input.TriggerType),
                    new JProperty("Offset", input.Offset)
                ));
            }

            // Produces the same shape as the ALGE device: type name, port settings and one object
            // per input.
            return new JObject(new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize()),
                new JProperty("Inputs", new JArray(inputs))
            ));
        }

        public static FdsTBox Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;

            // Only a RawSerialPort can be restored; any other stored port type throws
            // ArgumentException.
            switch ((string)json["Port"]!["PortType"]!)
            {
                case "FenraTor.Port.Concrete.IO.RawSerialPort":
                    port = new RawSerialPort(
                        loggerFactory,
                        (string)json["Port"]!["PortName"]!,
                        (int)json["Port"]!["BaudRate"]!
                        );
                    break;
                default:
                    throw new ArgumentException("Unable to deserialize port from settings");
            }

            var alge = new FdsTBox(loggerFactory, port);

            foreach (var token in json["Inputs"] as JArray)
            {
                // Enum.Parse accepts either the member name or its number as text, so settings
                // stored in either form load.
                Channel channel = (Channel)Enum.Parse(typeof(Channel), token["Channel"]!.ToString());
                TriggerType trigger = (TriggerType)Enum.Parse(typeof(TriggerType), token["TriggerType"]!.ToString());
                decimal offset = (decimal)token["Offset"]!;

                alge.Inputs.Add(new AlgeInput
                {
                    Channel = channel,
                    TriggerType = trigger,
                    Offset = offset
                });
            }

            return alge;
        }

        public override ITimingDevice DeepCopy()
        {
            // The clone shares port, receive buffer, raw serial reference, sequence number and
            // event subscribers. Only Inputs is rebuilt with new objects.
            var copy = (FdsTBox)MemberwiseClone();

            //deep copy inputs
            var inputsCopy =
                copy.Inputs.Select(input => new AlgeInput
                {
                    Channel = input.Channel,
                    Offset = input.Offset,
                    TriggerType = input.TriggerType
                }).ToList();
            copy.Inputs = new ObservableCollection<AlgeInput>(inputsCopy);

            return copy;
        }

        public override void Dispose()
        {
            // Setting Disposing first makes OnDataReceived ignore data that arrives before the
            // handler is removed.
            Status = ClockStatus.Disposing;

            Port.DataReceived -= OnDataReceived;
            Port.Dispose();
        }

        public override string ToString()
        {
            return $"FDS T-Box<{Port}>";
        }

        public async Task LogTimingEventAsync(ITimingLogEvent logEvent)
        {
            await PrintLineAsync(logEvent.ToLogString());
        }

        private async Task PrintLineAsync(string line)
        {
            // ASCII.GetBytes turns non-ASCII characters into '?'. The text is cut to 23 bytes and
            // ended with 0x00, then the print command and font byte go in front, so the payload is
            // at most 26 bytes before framing.
            List<byte> messageBytes = System.Text.Encoding.ASCII.GetBytes(line).ToList();
            if (messageBytes.Count > 23)
                messageBytes.RemoveRange(23, messageBytes.Count - 23);
            messageBytes.Add(0x00);
            messageBytes.InsertRange(0, new byte[] { 0xD, 0 }); //0x0D=print, 0x00=font

            await SendData(messageBytes.ToArray());
        }
    }
}
