/*
 * Reads a decoder's text stream from a port and turns its records into passing and start-pulse
 * events, and into decoder status properties. Initialize opens the port and attaches
 * OnDataReceived. That handler joins each incoming chunk to any leftover partial record, splits
 * each complete record on tabs and dispatches on the first field. Passing records become Passing
 * events, with a chip code from ConvertToChipCode. Records from the three auxiliary ids become
 * StartPulse only when they match the configured start channel, and status records update
 * DecoderId, MessageNumber and Noise. All settings live on one TransponderLoop, which Serialize,
 * Deserialize and DeepCopy carry through JSON.
 */
using System;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using System.Windows.Threading;
using System.Windows;

namespace FenraTor.Port.Concrete.Protocols.Transponder.Amb
{
    public class AmbDecoder : TransponderBase
    {
        /// <summary>
        /// Fifteen letters indexed by base-15 digits in ConvertToChipCode; index 0 is 'C'.
        /// </summary>
        private const string ProChipKey = "CFGHKLNPRSTVWXZ";
        private int _decoderId;
        private uint _messageNumber;
        private decimal _noise;
        /// <summary>
        /// Holds the tail of the last chunk, from its last start byte (0x01) onward, when no CRLF
        /// followed it; Initialize empties it.
        /// </summary>
        private string _buffer = "";
        /// <summary>
        /// The only loop for this decoder. It carries the start channel, the offsets, the name, the
        /// location and the id that DecoderId keeps in step, and it is passed with every Passing
        /// event.
        /// </summary>
        private readonly TransponderLoop _loop;
        private readonly ILoggerFactory _loggerFactory;

        public AmbDecoder(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory.CreateLogger<AmbDecoder>(), port)
        {
            _loggerFactory = loggerFactory;
            // The start channel defaults to 9992, so only that auxiliary id produces StartPulse
            // until StartChannel is changed.
            _loop = new TransponderLoop
            {
                StartChannel = "9992",
            };
        }

        #region Base Implementation

        /// <summary>
        /// Only the port is disposed; the status is not changed here.
        /// </summary>
        public override void Dispose()
        {
            Port.Dispose();
        }

        public override string Name => ToString();

        /// <summary>
        /// Returns true at once when already running or initializing, so repeated calls do not
        /// reopen the port. On an IOPortException the status becomes Error and the exception is
        /// rethrown, so this method never returns false.
        /// </summary>
        public override bool Initialize()
        {
            if (Status == ClockStatus.Running || Status == ClockStatus.Initializing)
            {
                return true;
            }

            Status = ClockStatus.Initializing;
            // Leftover text from an earlier session is dropped so it cannot prefix the first new
            // record.
            _buffer = "";

            // Detaching first keeps a re-initialize after Error from attaching the handler twice;
            // removing a handler that is not attached has no effect.
            Port.DataReceived -= OnDataReceived;
            try
            {
                Port.Open();
                Port.Initialize();
                // The handler is attached only after Open and Initialize succeed, so no data is
                // parsed while the port is half set up.
                Port.DataReceived += OnDataReceived;
                Status = ClockStatus.Running;
                return true;
            }
            catch (IOPortException exception)
            {
                Logger.LogError(exception, $"{this}: Error initializing port{exception.Message}");
                Status = ClockStatus.Error;
                throw;
            }
        }

        private void OnDataReceived(object sender, IODataReceivedEventArgs e)
        {
            // Chunks arriving while not running, or after the port closed, are discarded rather
            // than buffered.
            if (Status != ClockStatus.Running || !Port.IsOpen)
            {
                return;
            }

            try
            {
                string data = _buffer + e.Data;
                _buffer = "";
                // An unfinished record at the end of a chunk is kept and joined to the next chunk.
                var stx = data.IndexOf('\u0001');
                // The CRLF search starts at the start byte, so a CRLF before it is ignored; the
                // text up to it is dropped by the Remove below.
                var eol = stx >= 0 ? data.IndexOf("\r\n", stx, StringComparison.Ordinal) : -1;
                // The loop stops once no start marker with a following CRLF is left.
                while (stx < eol && stx >= 0)
                {
                    // Takes the text between the start byte and the CRLF, excluding both; for
                    // example 0x01 then '#\t1\t7\t128' then CRLF gives '#\t1\t7\t128'.
                    string s = data.Substring(stx + 1, eol - (stx + 1));
                    // Removes everything through the CRLF, including any stray text before the
                    // start byte, so the next search begins at the following record.
                    data = data.Remove(0, eol + 2);
                    var args = s.Split('\t');
                    if (args.Length < 1)
                    {
                        return;
                    }

                    // Record kinds other than '@' and '#', or ones with too few fields, fall
                    // through the switch and are dropped.
                    switch (args[0])
                    {
                        // Fields are the decoder id, message number, transponder id, time as an
                        // invariant-culture decimal, hits and signal. A conversion error throws
                        // FormatException, which the catch below does not handle.
                        case "@" when args.Length > 8:
                            {
                                DecoderId = Convert.ToInt32(args[1]);
                                MessageNumber = Convert.ToUInt32(args[2]);
                                var transponderId = Convert.ToUInt32(args[3]);
                                decimal time = Convert.ToDecimal(args[4], CultureInfo.InvariantCulture);
                                // Ids 9991 to 9993 are treated as auxiliary inputs instead of
                                // transponders; StartOffset is added to their time, while passings
                                // get no offset here.
                                if (transponderId == 9991 || transponderId == 9992 ||
                                    transponderId == 9993)
                                {
                                    time += StartOffset;
                                    OnAuxEvent(transponderId, time, s);
                                    break;
                                }

                                var hits = Convert.ToInt32(args[5]);
                                var signal = Convert.ToInt32(args[6]);
                                var chipCode = ConvertToChipCode(transponderId);

                                OnPassingEvent(transponderId, chipCode, time, hits, signal, s);
                                break;
                            }
                        case "#" when args.Length > 5:
                            {
                                DecoderId = Convert.ToInt32(args[1]);
                                MessageNumber = Convert.ToUInt32(args[2]);
                                // Field 3 is scaled from 0..255 to a percentage with two decimals;
                                // for example 128 / 255 * 100 = 50.196… becomes 50.20.
                                Noise = decimal.Round(Convert.ToInt32(args[3]) / 255M * 100, 2, MidpointRounding.AwayFromZero);
                                Logger.LogDebug($"Decoder status received: <DecoderId={DecoderId}, MessageNumber={MessageNumber}, Noise={Noise}>");
                                break;
                            }
                    }

                    stx = data.IndexOf('\u0001');
                    eol = stx >= 0 ? data.IndexOf("\r\n", stx, StringComparison.Ordinal) : -1;
                }

                // Keeps the text from the last start byte that had no following CRLF; if no start
                // byte remains, everything left over is discarded.
                _buffer = stx >= 0 ? data.Substring(stx) : "";
            }
            catch (TimeoutException)
            {
                // A timeout always marks the decoder Error; the warning is logged only if it was
                // still running.
                if (Status == ClockStatus.Running)
                {
                    Logger.LogWarning($"{this}: Timeout while reading data");
                }

                Status = ClockStatus.Error;
            }
        }

        private void OnAuxEvent(uint transponder, decimal time, string data)
        {
            // The ids are compared as strings, so "9992" matches id 9992.
            if (_loop.StartChannel != transponder.ToString())
            {
                return;
            }

            // The event is raised synchronously on the UI dispatcher; with no current application,
            // nothing is raised or logged.
            Application.Current?.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
            {
                StartPulse?.Invoke(this, new TransponderPassageEventArgs(null, null, time, data, null, null));
                Logger.LogDebug($"Received StartPulse(DecoderId: {_decoderId}, Time: {time}, Channel: {transponder})");
            }));
        }

        private void OnPassingEvent(uint transponder, string chipCode, decimal time, int hits, int signal, string data)
        {
            Application.Current?.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
            {
                // Passes the shared loop object, so handlers see its current name, location and
                // offsets.
                Passing?.Invoke(this, new TransponderPassageEventArgs(_loop, chipCode, time, data, signal, hits));
                Logger.LogDebug($"Received Passing(TransponderId: {transponder}, Code: {chipCode}, LoopId: {_loop?.Location}, Time: {time})");
            }));
        }

        #endregion

        #region Properties

        public int StartChannel
        {
            // A stored channel that is not numeric reads as 0.
            get => int.TryParse(_loop.StartChannel, out var result) ? result : 0;
            set
            {
                if (StartChannel == value)
                {
                    return;
                }

                _loop.StartChannel = value.ToString();
                RaisePropertyChanged("StartChannel");
            }
        }

        public decimal StartOffset
        {
            get => _loop.StartOffset;
            set
            {
                if (_loop.StartOffset == value)
                {
                    return;
                }

                _loop.StartOffset = value;
                RaisePropertyChanged("StartOffset");
            }
        }

        public decimal PassingOffset
        {
            get => _loop.PassingOffset;
            set
            {
                if (PassingOffset == value)
                {
                    return;
                }

                _loop.PassingOffset = value;
                RaisePropertyChanged("PassingOffset");
            }
        }

        /// <summary>
        /// Convert AMB transponder ids:
        /// https://support.mylaps.com/hc/en-us/articles/115003468108-Chip-and-tag-Unique-ID-ranges
        /// </summary>
        /// <param name="transponderId"></param>
        /// <returns></returns>
        public string ConvertToChipCode(uint transponderId)
        {
            // Ids below 100663296 are returned as their plain decimal digits.
            if (transponderId < 100663296)
            {
                return transponderId.ToString();
            }

            // Example: adjustedId 25800042 gives a letter part of 258 = 1*225 + 2*15 + 3, so the
            // digits 1, 2, 3 map to F, G, H, and the number part is 00042, giving "FGH-00042".
            var adjustedId = transponderId - 100663296;
            string chipCode = "";
            var allInAlphanumericId = adjustedId / 100000;

            for (var i = 2; i >= 0; i--)
            {
                // A highest digit of 0 is dropped, leaving two letters: adjustedId 1234567 gives
                // 12, with digits 0 and 12, so the result is "CW-34567".
                if (i == 0 && allInAlphanumericId % 15 == 0)
                {
                    continue; // ignore first 0 as it is part of the key
                }

                chipCode = chipCode.Insert(0, ProChipKey[(int)allInAlphanumericId % 15].ToString());
                allInAlphanumericId = allInAlphanumericId / 15;
            }

            // The numeric part is zero-padded to five digits.
            chipCode = $"{chipCode}-{(adjustedId % 100000):d5}";
            if (chipCode[0] == 'C' && chipCode[3] == '-')
            {
                chipCode = chipCode.Substring(1, chipCode.Length - 1);
            }

            return chipCode;
        }

        public decimal Noise
        {
            get => _noise;
            set
            {
                if (value == _noise)
                {
                    return;
                }

                _noise = value;
                RaisePropertyChanged("Noise");
            }
        }

        public int DecoderId
        {
            get => _decoderId;
            set
            {
                if (value == _decoderId)
                {
                    return;
                }

                _decoderId = value;
                // Keeps the loop id equal to the decoder id, which Passing handlers see as the
                // loop's Id.
                _loop.Id = value.ToString();
                RaisePropertyChanged("DecoderId");
            }
        }

        public uint MessageNumber
        {
            get => _messageNumber;
            set
            {
                if (value == _messageNumber)
                {
                    return;
                }

                _messageNumber = value;
                RaisePropertyChanged("MessageNumber");
            }
        }

        public string LoopName
        {
            get => _loop.Name;
            set
            {
                if (value == _loop.Name)
                {
                    return;
                }

                _loop.Name = value;
                RaisePropertyChanged("LoopName");
            }
        }

        public LoopLocation Location
        {
            get => _loop.Location;
            set
            {
                if (value == _loop.Location)
                {
                    return;
                }

                _loop.Location = value;
                RaisePropertyChanged("Location");
            }
        }

        #endregion

        #region IPlugin

        /// <summary>
        /// Writes the settings that Deserialize reads back; Priority and Status are not included.
        /// </summary>
        public override JObject Serialize()
        {
            return new JObject(new JObject(
                new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize()),
                new JProperty("DecoderId", DecoderId),
                new JProperty("LoopName", LoopName),
                new JProperty("Location", Location),
                new JProperty("StartChannel", StartChannel),
                new JProperty("StartOffset", StartOffset),
                new JProperty("PassingOffset", PassingOffset)
            ));
        }

        public static AmbDecoder Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;
            // Only a TcpClientPort entry is supported, built with ASCII encoding; any other port
            // type throws ArgumentException.
            if ((string)json["Port"]["PortType"] == "FenraTor.Port.Concrete.IO.TcpClientPort")
            {
                port = new TcpClientPort(loggerFactory, (int)json["Port"]["RemotePort"], (string)json["Port"]["RemoteAddress"],
                    System.Text.Encoding.ASCII);
            }
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }

            // Each value goes through its property setter, so DecoderId also sets the loop id.
            return new AmbDecoder(loggerFactory, port)
            {
                PassingOffset = Convert.ToDecimal(json["PassingOffset"]),
                StartChannel = Convert.ToInt32(json["StartChannel"]),
                StartOffset = Convert.ToDecimal(json["StartOffset"]),
                DecoderId = Convert.ToInt32(json["DecoderId"]),
                Location = json["Location"].ToObject<LoopLocation>(),
                LoopName = (string)json["LoopName"],
            };
        }

        #endregion

        #region Deep Copy

        public override ITimingDevice DeepCopy()
        {
            // Copies go through settings JSON, so the copy gets its own loop and port and changing
            // offsets or the channel on it leaves the original unchanged.
            var copy = Deserialize(Serialize(), _loggerFactory);
            // Priority is not in the settings JSON, so it is copied separately; the copy starts as
            // Created and must be initialized on its own.
            copy.Priority = Priority;
            copy.Status = ClockStatus.Created;
            return copy;
        }

        #endregion

        #region Events

        public override event EventHandler<TransponderPassageEventArgs> Passing;

        public override event EventHandler<PulseEventArgs> StartPulse;

        #region Implementation

        public override string ToString()
        {
            // For TCP ports the remote address is appended; this string also serves as Name and as
            // the log prefix.
            if (Port is TcpClientPort port)
            {
                return $"AMB-Decoder: {port.RemoteAddress}";
            }

            return "AMB-Decoder";
        }

        #endregion

        #endregion
    }
}
