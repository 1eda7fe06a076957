/*
 * Connects over TCP to a KNSB Vantage system, sends a JSON handshake, and turns incoming passing
 * messages that come from photo finish into passing events. Initialize opens and initializes the
 * port, writes the handshake, and only then subscribes OnDataReceived. Each received message is
 * deserialized twice: first to read its type name, then as a RacePassingAddedEvent when that name
 * matches. ProcessPassing converts the passing time to decimal seconds and packs the heat, start
 * number and passing details into a text field. Serialize and Deserialize carry only the TCP port
 * settings.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Concrete.Protocols.Competition.KNSB.Models;
using System;
using System.Text;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish.KNSB
{
    /// <summary>
    /// KNSB-protocol compatible photo finish system, this photo finish system is capable of writing additonal information in its (otherwise default) csv output.
    /// The additional information is that of the KNSB competition protocol
    /// </summary>
    public class VantagePhoto : PhotoFinishBase
    {
        public VantagePhoto(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory.CreateLogger<VantagePhoto>(), port)
        {
            // Any port other than a TcpClientPort is rejected.
            if (Port is not TcpClientPort tcpClient)
            {
                throw new NotImplementedException("KNSB Scoreboard Client only supports TCP/IP connections");
            }
            tcpClient.LineTerminator = "\r\n"; // CRLF
            Port.Encoder = Encoding.UTF8;
        }

        public override void Dispose()
        {
            Status = ClockStatus.Disposing;
            Port.DataReceived -= OnDataReceived;
            Port.Dispose();
        }

        /// <summary>
        /// Any exception while parsing a message is logged and not rethrown to the port.
        /// </summary>
        private void OnDataReceived(object? sender, IODataReceivedEventArgs e)
        {
            try
            {
                //Filter json type, only RacePassingAddedEvent messages get handled
                var message = JsonConvert.DeserializeObject<MessageType>(e.Data);
                if (message is null)
                {
                    Logger.LogWarning("{This}: Received unknown message (unable to parse MessageType). Raw={RawData}", this, e.Data);
                    return;
                }
                if (message.TypeName == "RacePassingAddedEvent")
                {
                    var racePassingAddedEvent = JsonConvert.DeserializeObject<RacePassingAddedEvent>(e.Data);
                    // Passings whose source is not "Photofinish", or whose passing or source is
                    // missing, are ignored.
                    if (racePassingAddedEvent?.Passing?.PresentationSource?.How == "Photofinish")
                    {
                        ProcessPassing(racePassingAddedEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "{This}: Exception while processing inbound data: {Exception}", this, ex);
            }
        }

        private void ProcessPassing(RacePassingAddedEvent passing)
        {
            // Converts the TimeSpan to decimal seconds: 1:23.456 gives 83456 ms, then 83.456.
            var seconds = (decimal)passing.Passing.Time.TotalMilliseconds / 1000M;
            // This text goes into the event's raw-data argument; no lane or schedule number is
            // passed.
            var additional = $"HeatRound:{passing.Heat.Round} | HeatNumber:{passing.Heat.Number} | StartNumber: {passing.StartNumber} | ";
            additional += $"Instance: {passing.Passing.InstanceName} | {passing.Passing.When} | Flag: {passing.Passing.Flags} | Time: {passing.Passing.Time}";
            //KNSB Vantage protocol version handles no lanes;
            Passing?.Invoke(this, new PhotoFinishPassageEventArgs(passing.StartNumber, seconds, additional, null, null, null));
        }

        public override string Name => ToString();

        public override string ToString()
        {
            return $"Vantage ({Port})";
        }

        /// <summary>
        /// Initialize/initiate the device
        /// </summary>
        public override bool Initialize()
        {
            Status = ClockStatus.Initializing;
            //Ensure we don't have duplicate handlers
            Port.DataReceived -= OnDataReceived;
            // Open sits outside the try, so exceptions thrown by Open reach the caller.
            Port.Open();
            try
            {
                Port.Initialize();
                // The handshake is written before the handler is subscribed.
                StartHandShake();
                Port.DataReceived += OnDataReceived;
                Status = ClockStatus.Running;
                Logger.LogInformation("{This}: Initialization successful. Port={Port}", this, Port);
                return true;
            }
            catch (IOTimeoutException)
            {
                // An IOTimeoutException from Initialize or the handshake write is logged as a
                // warning, not as an error.
                Logger.LogWarning("{This}: Timeout while initializing port {Port}.", this, Port);
            }
            catch (IOPortException e)
            {
                Logger.LogError(e, "{This}: Error initializing port {Port}: {Message}", this, Port, e.Message);
            }
            // Reached after either handled exception; any other exception propagates.
            Status = ClockStatus.Error;
            return false;
        }

        #region Communicate

        private void StartHandShake()
        {
            // The machine name is appended so each host sends its own instance name.
            var handshake = JsonConvert.SerializeObject(new HandShake()
            {
                ApplicationName = "FenraTor_PhotoFinish",
                InstanceName = "FenraTorPhoto_" + Environment.MachineName,
                Version = "1.0"
            });
            Logger.LogInformation("{This}: Sending handshake to {Port}. Payload={Data}", this, Port, handshake);
            Port.WriteLine(handshake);
        }
        #endregion

        #region Serialize/Deserialize/DeepCopy

        /// <summary>
        /// Only the type and port are stored; this device has no other settings.
        /// </summary>
        public override JObject Serialize()
        {
            return new JObject(
                new JObject(
                    new JProperty("Type", GetType().FullName),
                    new JProperty("Port", Port.Serialize()))
                );
        }

        public static VantagePhoto Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;
            var portJson = json["Port"];
            // The PortType must equal TcpClientPort's full name; RemotePort, RemoteAddress and an
            // encoding name are read, though the constructor then sets the Encoder to UTF-8.
            if ((string)portJson!["PortType"]! == typeof(TcpClientPort).FullName)
            {
                port = new TcpClientPort(loggerFactory, (int)portJson["RemotePort"], (string)portJson["RemoteAddress"], Encoding.GetEncoding((string)portJson["Encoder"]));
            }
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }
            return new VantagePhoto(loggerFactory, port);
        }

        public override ITimingDevice DeepCopy()
        {
            // Shallow copy: the clone references the same Port object as the original.
            return (VantagePhoto)MemberwiseClone();
        }
        #endregion



        /// <summary>
        /// Raised only from ProcessPassing.
        /// </summary>
        public override event EventHandler<PhotoFinishPassageEventArgs>? Passing;
    }
}
