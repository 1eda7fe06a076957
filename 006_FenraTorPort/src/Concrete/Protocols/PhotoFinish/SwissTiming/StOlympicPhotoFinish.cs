/*
 * Turns the Olympic TCP protocol handler it derives from into a photo-finish clock. Of all
 * incoming messages it keeps only photo-finish ones with a numeric bib, and raises Passing for
 * them on the WPF UI thread. Its settings round-trip through JSON that holds only the port
 * description.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.Protocols.Competition.SwissTiming;
using FenraTor.Port.Concrete.IO;

namespace FenraTor.Port.Concrete.Protocols.PhotoFinish.SwissTiming
{
    public class StOlympicPhotoFinish : StTcpOlympic, IPhotoFinishClock
    {
        public StOlympicPhotoFinish(ILoggerFactory loggerFactory, IPort port) : base(loggerFactory, port)
        {
            Status = ClockStatus.Created;
            Priority = 1;
        }

        protected override void HandleStMessage(StTcpMessage message)
        {
            if (message.Type != StTcpMessageType.PhotoFinish)
            {
                return;
            }

            // A bib that is not an integer drops the message. Passing runs later on the
            // dispatcher, and without a running WPF application it is not raised at all.
            if (int.TryParse(message.Bib, out var bib))
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    Passing?.Invoke(this, new PhotoFinishPassageEventArgs(bib, message.TimeStamp, message.RawData));
                });
            }
        }

        public override TimingDeviceType DeviceType => TimingDeviceType.PhotoFinish;
        
        public override JObject Serialize()
            => new JObject(new JObject(new JProperty("Type", GetType().FullName),
                new JProperty("Port", Port.Serialize())));

        public static StOlympicPhotoFinish Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            IPort port;
            // Only a TCP client port is accepted, rebuilt from RemotePort and RemoteAddress; any
            // other port type throws ArgumentException.
            if ((string)json["Port"]["PortType"] == "FenraTor.Port.Concrete.IO.TcpClientPort")
            {
                port = new TcpClientPort(loggerFactory,
                    (int)json["Port"]["RemotePort"],
                    (string)json["Port"]["RemoteAddress"]);
            } 
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }

            return new StOlympicPhotoFinish(loggerFactory, port);
        }

        public override ITimingDevice DeepCopy()
            => (StOlympicPhotoFinish)MemberwiseClone();

        public event EventHandler<PhotoFinishPassageEventArgs>? Passing;

        public override string ToString() => $"ST-PhotoFinish<{Port}>";
    }
}
