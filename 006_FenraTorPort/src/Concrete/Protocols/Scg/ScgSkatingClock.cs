/*
 * Exchanges pipe-separated text lines with an SCG application over UDP. The constructor subscribes
 * to the port, opens it and initializes at once, which sends an "I:" line naming the port. After
 * that, each received line is parsed by its first letter into a passage, running-time or
 * race-snapshot message and handed to the matching event. Send writes any message back in its own
 * line format. Settings persist as JSON holding only the port description, and Dispose detaches
 * the handler before disposing the port.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Abstract;
using FenraTor.Port.Annotations;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.IO.EventArgs;

namespace FenraTor.Port.Concrete.Protocols.Scg
{
    public partial class ScgSkatingClock : IApplicationClock, INotifyPropertyChanged
    {
        private readonly ILogger<ScgSkatingClock> _logger;
        private readonly UdpClientPort _port;
        private ClockStatus _status;

        public ScgSkatingClock(ILoggerFactory loggerFactory, UdpClientPort port)
        {
            _logger = loggerFactory.CreateLogger<ScgSkatingClock>();
            _port = port;
            _port.DataReceived += OnDataReceived;
            _port.Open();
            Priority = 1;
            // Marks this clock as a run-time source, unlike the photo-finish clocks, whose
            // IsRunTime is false.
            IsRunTime = true;
            Initialize();
        }

        public string Name => ToString();
        public int ClockId { get; set; }
        public IPort Port => _port;

        public int Priority { get; set; }
        public TimingDeviceType DeviceType => TimingDeviceType.Application;
        public bool IsRunTime { get; }

        public ClockStatus Status
        {
            get => _status;
            private set
            {
                if (value == _status)
                {
                    return;
                }

                _status = value;
                _logger.LogInformation($"{this} - {value}");
                RaisePropertyChanged();
            }
        }

        public event EventHandler<ScgRunningTimeEventArgs>? OnReceiveRunningTime;
        public event EventHandler<ScgPassageEventArgs>? OnReceivedPassage;
        public event EventHandler<ScgRaceSnapshotEventArgs>? OnReceivedRaceSnapshot;

        public void Send(IMessage message)
            => Port.WriteLine(message.ToDataString());

        public bool Initialize()
        {
            // Returns early once Running, so later calls after the constructor's call neither
            // re-initialize the port nor resend the announcement line.
            if (Status == ClockStatus.Running)
            {
                return true;
            }

            Port.Initialize();
            Status = ClockStatus.Running;
            // Sent after Status becomes Running; the text is "I:" followed by the port's ToString.
            Port.WriteLine($"I:{Port}");
            return true;
        }
        
        public JObject Serialize()
            => new JObject(new JObject(new JProperty("Type", GetType().FullName), 
                new JProperty("Port", Port.Serialize())));

        public void Dispose()
        {
            // The handler is detached before the port is disposed; Status is left as it was.
            Port.DataReceived -= OnDataReceived;
            Port.Dispose();
        }

        public static ScgSkatingClock Deserialize(JObject json, ILoggerFactory loggerFactory)
        {
            UdpClientPort port;
            // Only a UDP client port is accepted, rebuilt from LocalPort, RemoteAddress and
            // RemotePort. The new clock opens it and sends its announcement during construction.
            if ((string)json["Port"]["PortType"] == "FenraTor.Port.Concrete.IO.UdpClientPort")
            {
                port = new UdpClientPort(loggerFactory, 
                    (int)json["Port"]["LocalPort"],
                    (string)json["Port"]["RemoteAddress"],
                    (int)json["Port"]["RemotePort"]);
            }
            else
            {
                throw new ArgumentException("Unable to deserialize port from settings");
            }
            
            return new ScgSkatingClock(loggerFactory, port);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnDataReceived(object sender, IODataReceivedEventArgs e)
        {
            // Null or empty lines are dropped. Otherwise the first character picks the message
            // type, and any letter other than P, R or S is ignored.
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            object? message;
            switch (e.Data[0])
            {
                case 'P':
                    message = PassageMessage.CreateMessage(e.Data);
                    // The handler is read into a local once, so an unsubscribe between the null
                    // check and the call cannot cause a null reference.
                    var receivedPassage = OnReceivedPassage;
                    // A line that fails the field-count check parses to null and is dropped, and
                    // so is any line when nobody is subscribed. Conversion errors thrown by the
                    // parser propagate out of this handler.
                    if (receivedPassage == null || message == null)
                    {
                        break;
                    }

                    // Inside a WPF application the event is queued to the UI thread with
                    // BeginInvoke and this method returns at once. Otherwise subscribers run
                    // synchronously on the thread that raised DataReceived.
                    if (System.Windows.Application.Current != null)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            receivedPassage.Invoke(this, new ScgPassageEventArgs { PassageMessage = (PassageMessage)message });
                        });
                    }
                    else
                    {
                        receivedPassage.Invoke(this, new ScgPassageEventArgs { PassageMessage = (PassageMessage)message });
                    }

                    break;
                case 'R':
                    // Running-time lines take the same path as passages: parse, drop on null or no
                    // subscriber, then deliver on the UI thread when one exists.
                    message = RunningTimeMessage.CreateMessage(e.Data);
                    var receivedRunningTime = OnReceiveRunningTime;
                    if (receivedRunningTime == null || message == null)
                    {
                        break;
                    }

                    if (System.Windows.Application.Current != null)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            receivedRunningTime.Invoke(this, new ScgRunningTimeEventArgs() { RunningTimeMessage = (RunningTimeMessage)message });
                        });
                    }
                    else
                    {
                        receivedRunningTime.Invoke(this, new ScgRunningTimeEventArgs() { RunningTimeMessage = (RunningTimeMessage)message });
                    }
                    break;
                case 'S':
                    // Snapshots are parsed by RaceSnapshotMessage and delivered in the same way as
                    // the other two message types.
                    var snapshot = RaceSnapshotMessage.CreateMessage(e.Data);
                    var receivedSnapshot = OnReceivedRaceSnapshot;
                    if (snapshot == null || receivedSnapshot == null)
                    {
                        break;
                    }

                    if (System.Windows.Application.Current != null)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            receivedSnapshot.Invoke(this, new ScgRaceSnapshotEventArgs { Message = snapshot });
                        });
                    }
                    else
                    {
                        receivedSnapshot.Invoke(this, new ScgRaceSnapshotEventArgs { Message = snapshot });
                    }
                    break;
            }
        }

        public override string ToString() => $"SCG({Port})";
    }
}
