// Which 006 device, port and settings dialog (Views/Clocks) each ClockChoice
// stands for, and the device a stored Clock row (its TimingDevice JSON) describes.
using System.Reflection;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Options.Views.Clocks;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.Alge;
using FenraTor.Port.Concrete.Protocols.Competition.Lynx;
using FenraTor.Port.Concrete.Protocols.Competition.Scg;
using FenraTor.Port.Concrete.Protocols.Competition.Seiko;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.Fds;
using FenraTor.Port.Concrete.Protocols.Optical.Microgate;
using FenraTor.Port.Concrete.Protocols.Optical.Mylaps;
using FenraTor.Port.Concrete.Protocols.Optical.SwissTiming;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.KNSB;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.Scg;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.SwissTiming;
using FenraTor.Port.Concrete.Protocols.Transponder.Amb;
using FenraTor.Port.Concrete.Protocols.Transponder.FenraTor;
using FenraTor.Port.Concrete.Protocols.Transponder.Mylaps;
using FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;
using FenraTor.Port.Concrete.Protocols.Transponder.SwissTiming;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace FenraTor.Options.ViewModels.Support;

/// <summary>
/// One kind of timing device: the dialog (registered under the view's type name) edits a device of
/// type Device on a port of type Port (IPort: any port, or none).
/// </summary>
public sealed record ClockDevice(ClockChoice Choice, string View, Type Device, Type Port, Func<ILoggerFactory, ITimingDevice> Create);

/// <summary>
/// For returns the first entry whose Device is the device's exact type. A device without a port
/// matches only entries registered with IPort; otherwise the port must be an instance of the
/// entry's Port type, so an IPort entry matches any port. An X2Server with a null port, for
/// example, finds its IPort entry. Deserialize parses the stored text with JObject.Parse, which
/// throws on text that is not a JSON object; Edit and Copy catch that.
/// </summary>
public static class ClockDevices
{
    /// <summary>
    /// The constraints only check that the two type arguments are a device and a port. Nothing
    /// checks that create really builds a TDevice on a TPort, and For compares only the types
    /// recorded here.
    /// </summary>
    private static ClockDevice Of<TDevice, TPort>(ClockChoice choice, string view, Func<ILoggerFactory, ITimingDevice> create)
        where TDevice : ITimingDevice where TPort : IPort => new(choice, view, typeof(TDevice), typeof(TPort), create);

    /// <summary>The choices this version has a device class and a dialog for (not VantageTimer).</summary>
    public static readonly IReadOnlyList<ClockDevice> All =
    [
        Of<AlgeTimy, TimyUsbPort>(ClockChoice.AlgeTimyUsb, nameof(AlgeTimyUsbView), f => new AlgeTimy(f, new TimyUsbPort(f))),
        Of<AlgeTimy, SerialPort>(ClockChoice.AlgeTimySerial, nameof(AlgeTimySerialView), f => new AlgeTimy(f, new SerialPort(f))),
        Of<AlgeTimy, UdpClientPort>(ClockChoice.AlgeTimyUdpclient, nameof(AlgeTimyUdpClientView), f => new AlgeTimy(f, new UdpClientPort(f))),
        Of<AlgeTdC8001, SerialPort>(ClockChoice.AlgeTdCSerial, nameof(AlgeTdCView), f => new AlgeTdC8001(f, new SerialPort(f))),
        Of<AlgeTdC8001, MultiSerialPort>(ClockChoice.AlgeTdCDualSerial, nameof(AlgeTdCMultiView), f => new AlgeTdC8001(f, new MultiSerialPort(f))),
        Of<FdsTBox, IPort>(ClockChoice.FdsTBox, nameof(FdsTBoxView), f => new FdsTBox(f, new RawSerialPort(f))),
        Of<ResultTv, IPort>(ClockChoice.LynxResult, nameof(ResultTvTcpClientView), f => new ResultTv(f, new TcpClientPort(f))),
        Of<X2Server, IPort>(ClockChoice.MyLapsX2Transponder, nameof(X2ServerView), f => new X2Server(f, null)),
        Of<X2OpticalTransponder, IPort>(ClockChoice.MyLapsX2Optical, nameof(X2OpticalView), f => new X2OpticalTransponder(f, null)),
        Of<AmbNetwork, IPort>(ClockChoice.AmbNetwork, nameof(AmbNetworkView), f => new AmbNetwork(f, null)),
        Of<LifFileReader, IPort>(ClockChoice.LifFileReader, nameof(LifFileReaderView), f => new LifFileReader(f, new FileReader(f))),
        Of<ScoreboardStream, IPort>(ClockChoice.LynxScoreboardStream, nameof(LynxScoreboardStreamView), f => new ScoreboardStream(f, new TcpClientPort(f))),
        Of<ScgDbReader, IPort>(ClockChoice.ScgDbPhotoReader, nameof(ScgDbReaderView), f => new ScgDbReader(f, null)),
        Of<SeikoDisplayBus, IPort>(ClockChoice.SeikoDisplayBus, nameof(SeikoDisplayBusView), f => new SeikoDisplayBus(f, new SerialPort(f))),
        Of<PelvaNorImporter, SerialPort>(ClockChoice.PelvaNorSerial, nameof(PelvaNorSerialView), f => new PelvaNorImporter(f, new SerialPort(f))),
        Of<PelvaNorImporter, TcpServerPort>(ClockChoice.PelvaNorTcpServer, nameof(PelvaNorTcpServerView), f => new PelvaNorImporter(f, new TcpServerPort(f))),
        Of<StQuantum, SerialPort>(ClockChoice.StQuantumSerial, nameof(StQuantumSerialView), f => new StQuantum(f, new SerialPort(f))),
        Of<StQuantum, TcpClientPort>(ClockChoice.StQuantumTcpClient, nameof(StQuantumTcpClientView), f => new StQuantum(f, new TcpClientPort(f))),
        Of<Rei2, IPort>(ClockChoice.MicroGateRei2, nameof(MicroGateRei2View), f => new Rei2(f, new SerialPort(f))),
        Of<FenraTorTransponderServer, IPort>(ClockChoice.FenraTorTransponderServer, nameof(FenraTorTransponderServerView), f => new FenraTorTransponderServer(f, new TcpServerPort(f))),
        Of<UbidiumClient, IPort>(ClockChoice.PelvaNorUbidium, nameof(UbidiumView), f => new UbidiumClient(f, null)),
        Of<VantagePhoto, IPort>(ClockChoice.VantagePhoto, nameof(VantagePhotoView), f => new VantagePhoto(f, new TcpClientPort(f))),
        Of<StOlympicOptical, IPort>(ClockChoice.StOlympicOptical, nameof(StOlympicOpticalView), f => new StOlympicOptical(f, new TcpClientPort(f))),
        Of<StOlympicTransponder, IPort>(ClockChoice.StOlympicTransponder, nameof(StOlympicTransponderView), f => new StOlympicTransponder(f, new TcpClientPort(f))),
        Of<StOlympicPhotoFinish, IPort>(ClockChoice.StOlympicPhotoFinish, nameof(StOlympicPhotoFinishView), f => new StOlympicPhotoFinish(f, new TcpClientPort(f))),
        Of<FenraTorCompetitionClock, IPort>(ClockChoice.FenraTorCompetitionClock, nameof(FenraTorCompetitionClockView), f => new FenraTorCompetitionClock(f, new UdpClientPort(f))),
    ];

    /// <summary>The entry whose device type and port type the device has; null for a kind with no dialog.</summary>
    public static ClockDevice For(ITimingDevice device) =>
        All.FirstOrDefault(x => x.Device == device.GetType() && (device.Port == null ? x.Port == typeof(IPort) : x.Port.IsInstanceOfType(device.Port)));

    /// <summary>Builds the device from its Serialize() output, as the app context loads it.</summary>
    public static ITimingDevice Deserialize(string timingDevice, ILoggerFactory loggerFactory) =>
        FenraTor.Infrastructure.Services.AppContext.CreateTimingDevice(JObject.Parse(timingDevice), loggerFactory);
}
