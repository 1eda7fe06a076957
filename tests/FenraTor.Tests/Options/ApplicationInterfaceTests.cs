using System.Net;
using System.Net.Sockets;
using System.Text;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.ViewModels;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Scg;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Services.Dialogs;

namespace FenraTor.Tests.Options;

public class ApplicationInterfaceTests
{
    [Fact]
    public async Task Running_time_sent_through_the_application_clock_arrives_on_the_entered_port()
    {
        // The listener holds the entered port, as a scoreboard on the same PC does.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var entered = ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        var context = Fake.Of<IFenraTorContext>();
        // The address saved with the clock in the settings points the interface at this PC.
        context.ApplicationClock = new ScgSkatingClock(NullLoggerFactory.Instance, new UdpClientPort(NullLoggerFactory.Instance, 0, IPAddress.Loopback.ToString(), 0));
        new GeneralOptionsViewModel(context, Fake.Of<IDialogService>(), NullLoggerFactory.Instance).ApplicationInterfacePort = entered.ToString();
        using var clock = context.ApplicationClock;
        var sent = new RunningTimeMessage { CompetitionId = 4, ClockId = 1, ActiveCompetitors = [17], StartNumber = 6, Cnr = 17, Time = 12.5m, LastLoop = "F1" };

        clock.Send(sent);

        string line;
        do line = Encoding.ASCII.GetString((await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer);
        while (!line.StartsWith('R')); // skips the clock's greeting
        Assert.Equivalent(sent, RunningTimeMessage.CreateMessage(line));
    }
}
