using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Support;
using System;
using System.ComponentModel;
using System.Windows;

namespace FenraTor.Port.Concrete.Protocols.Competition.SwissTiming
{
    // ReSharper disable once UnusedType.Global
    /// <summary>
    /// Swiss Timing communication device - Olympic Protocol
    /// </summary>
    public abstract class StTcpOlympic : IRunningTimeTimingDevice
    {
        /// <summary>
        /// The running clock used by this device
        /// </summary>
        protected readonly SystemTimeRunningClock RunningClock;

        /// <summary>
        /// Logger instance
        /// </summary>
        protected readonly ILogger Logger;

        /// <summary>
        /// Field to represent private state of the Status property
        /// </summary>
        private ClockStatus _status;
        
        // ReSharper disable once InconsistentNaming
        /// <summary>
        /// PropertyChanged event
        /// </summary>
        // ReSharper disable once EventNeverSubscribedTo.Global
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Swiss Timing devices only use the TCP port
        /// </summary>
        protected StTcpOlympic(ILoggerFactory loggerFactory, IPort port)
        {
            // Generic instance of StTcpOlympic only works on TCP
            if (port is not TcpClientPort p)
                throw new NotImplementedException($"Port of {port.GetType()} is not implemented");
            
            // Non-TCP ports throw before any field is set, so a half-built instance is never left
            // behind.
            Port = p;
            Logger = loggerFactory.CreateLogger(GetType());
            p.LineTerminator = "\u0003";
            p.Encoder = System.Text.Encoding.ASCII;
            RunningClock = new SystemTimeRunningClock(100, ClockMode.StopWatch);
            // The clock is subscribed here so that every tick is forwarded, whatever Initialize
            // does.
            RunningClock.RunningTimeUpdate += OnRunningTimeUpdate;
        }

        private void OnRunningTimeUpdate(object sender, RunningClockUpdateEventArgs e)
        {
            // Work is marshalled to the WPF dispatcher so UI subscribers run on the UI thread.
            // Without an Application, as outside WPF, updates are dropped.
            Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    RunningTimeUpdate?.Invoke(this,
                        new RunningTimeUpdateEventArgs(Convert.ToDecimal(e.RawTime)));
                })
            );
        }

        /// <summary>
        /// Short string to identify each instance of Clock class
        /// </summary>
        public string Name => ToString();

        /// <summary>
        /// Identifier of the device, used to identify devices destination
        /// ///
        /// </summary>
        public int ClockId { get; set; }

        /// <summary>
        /// Device prirority when used in automatic resulting.
        /// Used to define whos pulse is used when multiple pulses occur at the same time.
        /// <br/>
        /// <br/> Higher is better.
        /// </summary>
        public int Priority { get; set; }

        /// <inheritdoc cref="TimingDeviceType"/>
        public abstract TimingDeviceType DeviceType { get; }

        /// <summary>
        /// Is this the master running time clock
        /// </summary>
        public bool IsRunTime { get; }

        /// <summary>
        /// Current status of the device
        /// </summary>
        public ClockStatus Status
        {
            get => _status;
            set
            {
                // PropertyChanged is raised only when the value actually changes.
                if (_status == value) return;
                _status = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        /// <summary>
        /// Device port
        /// </summary>
        public IPort Port { get; }

        /// <inheritdoc cref="ITimingDevice.Initialize"/>
        public bool Initialize()
        {
            Status = ClockStatus.Initializing;

            // Removing the handler first keeps repeated Initialize calls from attaching it twice.
            // Removing a handler that is not attached does nothing.
            Port.DataReceived -= OnDataReceived;
            // Open sits outside the try, so its exceptions reach the caller and Status stays
            // Initializing.
            Port.Open();

            try
            {
                Port.Initialize();
                // The handler is attached only after Port.Initialize succeeds, so no message is
                // handled during a failed initialization.
                Port.DataReceived += OnDataReceived;
                Status = ClockStatus.Running;
                Logger.LogInformation($"{this}: Initialization successful. Port={Port}");
                return true;
            }
            catch (IOTimeoutException)
            {
                Logger.LogWarning($"{this}: Timeout while initializing port {Port}.");
            }
            catch (IOPortException e)
            {
                Logger.LogError(e, $"{this}: Error initializing port {Port}: {e.Message}");
            }

            // This is reached only from the two catch blocks. Any other exception type propagates
            // instead.
            Status = ClockStatus.Error;
            return false;
        }

        private void OnDataReceived(object sender, IODataReceivedEventArgs e)
        {
            var message = StTcpMessage.ParseMessage(e.Data.Replace("\u0002", ""));
            if (message is null)
            {
                Logger.LogWarning("Could not decode message: " + e.Data);
                return;
            }

            HandleStMessage(message);
        }

        /// <inheritdoc cref="ITimingDevice.Serialize"/>
        public abstract JObject Serialize();
        /// <inheritdoc cref="ITimingDevice.DeepCopy"/>
        public abstract ITimingDevice DeepCopy();

        /// <summary>
        /// Function to handle a received StTcpMessage
        /// </summary>
        /// <param name="message">The message to be handled</param>
        /// <remarks>
        /// Subscribers to RunningTimeUpdate will dispatch their output
        /// </remarks>
        protected abstract void HandleStMessage(StTcpMessage message);

        /// <summary>
        /// RunningTimeUpdate event
        /// </summary>
        public event EventHandler<RunningTimeUpdateEventArgs> RunningTimeUpdate;

        /// <summary>
        /// Dispose of this object
        /// </summary>
        public void Dispose()
        {
            Status = ClockStatus.Disposing;
            Port.DataReceived -= OnDataReceived;
            Port?.Dispose();
        }
    }

    /// <summary>
    /// Swiss Timing Message container
    /// </summary>
    public class StTcpMessage
    {
        /// <summary>
        /// Type of message (P = Passing, S = Start Pulse)
        /// </summary>
        public StTcpMessageType Type { get; set; }

        /// <summary>
        /// Swiss timing channel of the message
        /// </summary>
        /// <remarks>
        /// This "0001" to "0007" channels, where "0001" represents the starting gun
        /// </remarks>
        public string Channel { get; set; }

        /// <summary>
        /// CNR of the responsible skater
        /// </summary>
        /// <remarks>"9999" to indicate the starting gun has been fired.</remarks>
        public string Bib { get; set; }

        /// <summary>
        /// Running time of the message
        /// </summary>
        public decimal TimeStamp { get; set; }

        /// <summary>
        /// Raw data from the ST device
        /// </summary>
        public string RawData { get; set; }

        /// <summary>
        /// Parse the input string into a Swiss Timing compliant message
        /// </summary>
        /// <param name="data">string to be parsed</param>
        /// <returns>StTcpMessage</returns>
        public static StTcpMessage ParseMessage(string data)
        {
            // Split the input
            var fields = data.Split('|');

            // Make sure that all of the fields exist
            if (fields.Length != 5) return null;

            // A message needs exactly five '|' fields; the fifth is never read.
            var returnMessage = new StTcpMessage();

            // Parse the type of the message
            switch (fields[0].ToUpper())
            {
                // The type is matched after ToUpper, so "pls" also parses. Unknown types reject
                // the whole message.
                case "TRP":
                    returnMessage.Type = StTcpMessageType.TransponderPassing;
                    break;
                case "TFC":
                    returnMessage.Type = StTcpMessageType.TransponderFirstContact;
                    break;
                case "PLS":
                    returnMessage.Type = StTcpMessageType.Pulse;
                    break;
                case "PHF":
                    returnMessage.Type = StTcpMessageType.PhotoFinish;
                    break;
                case "ALV":
                    returnMessage.Type = StTcpMessageType.Heartbeat;
                    break;
                default:
                    return null;
            }

            // Channel and bib stay as strings, so leading zeros such as "0001" are kept.
            returnMessage.Channel = fields[1];
            returnMessage.Bib = fields[2];

            // Parse Time field
            var parsedTime = TimeStringToDecimalSeconds(fields[3]);
            // An unparsable time rejects the whole message rather than storing zero.
            if (parsedTime == null) return null;
            returnMessage.TimeStamp = parsedTime.Value;

            returnMessage.RawData = data;

            return returnMessage;
        }

        /// <summary>
        /// Convert Swiss Timing f_time field into decimal seconds
        /// </summary>
        /// <param name="time">Field formatted as hour:minute:seconds</param>
        public static decimal? TimeStringToDecimalSeconds(string time)
        {
            // Null, empty or whitespace input gives null.
            if (string.IsNullOrWhiteSpace(time)) return null;

            var fields = time.Split(':');

            // Exactly three fields are required, so "01:02.5" is rejected.
            if (fields.Length != 3) return null;

            if (!int.TryParse(fields[0], out var hours)) return null;
            if (!int.TryParse(fields[1], out var minutes)) return null;
            // The invariant culture keeps '.' as the decimal separator on every machine.
            if (!decimal.TryParse(fields[2], System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var seconds)) return null;

            // Example: "01:02:03.5" gives 3600 + 120 + 3.5 = 3723.5. Fields are not range-checked,
            // so "00:75:00" gives 4500.
            return hours * 3600m + minutes * 60m + seconds;
        }
    }
}
