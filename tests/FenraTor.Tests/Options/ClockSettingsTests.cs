/*
 * Checks clock settings view models. Save becomes enabled once the required host, or address and
 * port, are typed. Opening a running clock's settings dialog closes its port, and closing the
 * dialog with X opens it again.
 */
using System.Net;
using System.Net.Sockets;
using FenraTor.Options.ViewModels.Clocks;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;
using Microsoft.Extensions.Logging.Abstractions;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace FenraTor.Tests.Options;

public class ClockSettingsTests
{
    /// <summary>Follows Save's enabled state as a bound button does.</summary>
    private static bool SaveEnabledAfter(DelegateCommand save, Action typing)
    {
        // Starts from the state before typing and then follows every CanExecuteChanged, so a view
        // model that never raises the event keeps reporting its initial state.
        var enabled = save.CanExecute();
        save.CanExecuteChanged += (_, _) => enabled = save.CanExecute();
        typing();
        return enabled;
    }

    [Fact]
    public void Ubidium_SaveEnabled_OnceAHostIsTyped()
    {
        var viewModel = new UbidiumViewModel(Fake.Of<IDialogService>());
        Assert.True(SaveEnabledAfter(viewModel.SaveCommand, () => viewModel.HostName = "192.168.1.50"));
    }

    [Fact]
    public void StOlympicOptical_SaveEnabled_OnceAddressAndPortAreTyped()
    {
        var viewModel = new StOlympicOpticalViewModel(Fake.Of<IDialogService>());
        // Address and port are both set before the final state is read.
        Assert.True(SaveEnabledAfter(viewModel.SaveCommand, () => (viewModel.Address, viewModel.Port) = ("10.0.0.5", 4445)));
    }

    [Fact]
    public async Task ClosingTheSettingsWithX_ReopensTheRunningClocksPort()
    {
        // Port 0 lets the system pick a free port for the listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = new TcpClientPort(NullLoggerFactory.Instance, ((IPEndPoint)listener.LocalEndpoint).Port, "127.0.0.1");
            using var clock = new ScoreboardStream(NullLoggerFactory.Instance, port);
            // Accepting is started before Initialize, so the client's connect finds a waiting
            // server.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(clock.Initialize());
            using var server = await accept;
            var viewModel = new LynxScoreboardStreamViewModel(Fake.Of<IDialogService>());

            // Opening the dialog with the running clock closes that clock's port while its
            // settings are edited.
            viewModel.OnDialogOpened(new DialogParameters { { "title", "Clock" }, { "timingDevice", clock } });
            Assert.False(port.IsOpen);
            // Closing with no result, as the X does, must reopen the port.
            viewModel.OnDialogClosed();

            Assert.True(port.IsOpen);
        }
        finally
        {
            listener.Stop();
        }
    }
}
