/*
 * Checks that port-backed devices keep their settings when written to a JSON tree and read back,
 * and when deep-copied. Each test wraps a concrete port in a device with a no-op logger, copies it
 * through Serialize and Deserialize or DeepCopy, and compares the copy's port and device fields
 * with the original's. A copy must hold a new port object, and a tree naming a port type the
 * device does not take must be refused with ArgumentException.
 */
using System.Text;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.Lynx;
using FenraTor.Port.Concrete.Protocols.Competition.Seiko;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.Port.Concrete.Protocols.Transponder.Amb;
using FenraTor.Port.Concrete.Protocols.Transponder.FenraTor;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenraTor.Tests.Port;

public class SettingsTests
{
    /// <summary>
    /// The null factory drops all log output, so one shared instance can serve every test.
    /// </summary>
    private static readonly NullLoggerFactory Log = NullLoggerFactory.Instance;

    [Fact]
    public void ResultTv_KeepsTcpEndpointAndEncoding()
    {
        using var device = new ResultTv(Log, new TcpClientPort(Log, 5050, "127.0.0.1", Encoding.UTF8));

        using var copy = ResultTv.Deserialize(device.Serialize(), Log);

        var port = Assert.IsType<TcpClientPort>(copy.Port);
        // Comparing a tuple checks port, address and encoding in one assertion, and the encoding
        // is matched by its web name rather than by object.
        Assert.Equal((5050, "127.0.0.1", "utf-8"), (port.RemotePort, port.RemoteAddress, port.Encoder.WebName));
    }

    [Fact]
    public void TransponderServer_KeepsPortAndLoops()
    {
        // Every field is set, including negative and fractional decimals, so a field that is
        // dropped or rounded in the round trip makes the equivalence check below fail.
        var loop = new TransponderLoop
        {
            Id = "101", Name = "RCM", Location = LoopLocation.L2, Position = 0.14m, InnerLaneCorrection = 0.0079m,
            OuterLaneCorrection = -0.0079m, StartChannel = "-1", StartOffset = 0.1m, PassingOffset = -0.02m
        };
        using var device = new FenraTorTransponderServer(Log, new TcpServerPort(Log, 5051)) { Loops = [loop] };

        using var copy = FenraTorTransponderServer.Deserialize(device.Serialize(), Log);

        Assert.Equal(5051, Assert.IsType<TcpServerPort>(copy.Port).LocalPort);
        // Single also proves that exactly one loop came back, and Equivalent compares it field by
        // field because the copy is a different instance.
        Assert.Equivalent(loop, Assert.Single(copy.Loops));
    }

    [Fact]
    public void LynxReaders_KeepOffset()
    {
        using var stream = new ScoreboardStream(Log, new TcpClientPort(Log, 8025, "127.0.0.1")) { Offset = 0.25m };
        // The two readers get offsets of opposite sign, so a lost sign or a value taken from the
        // other reader would fail the check.
        using var lif = new LifFileReader(Log, new FileReader(Log, Path.GetTempPath())) { Offset = -0.1m };

        using var streamCopy = ScoreboardStream.Deserialize(stream.Serialize(), Log);
        using var lifCopy = LifFileReader.Deserialize(lif.Serialize(), Log);

        Assert.Equal((0.25m, -0.1m), (streamCopy.Offset, lifCopy.Offset));
    }

    [Fact]
    public void DeepCopy_HasItsOwnPortAndSettings()
    {
        using var seiko = new SeikoDisplayBus(Log, new SerialPort(Log, "COM3", 9600)) { Priority = 5 };
        using var seikoCopy = seiko.DeepCopy();
        Assert.NotSame(seiko.Port, seikoCopy.Port);
        Assert.Equal((5, "COM3"), (seikoCopy.Priority, ((SerialPort)seikoCopy.Port).PortName));

        using var amb = new AmbDecoder(Log, new TcpClientPort(Log, 3097, "127.0.0.1")) { StartOffset = 0.1m };
        using var ambCopy = (AmbDecoder)amb.DeepCopy();
        // Changing the copy after the copy is made and then reading the original proves the two do
        // not share settings.
        ambCopy.StartOffset = 0.5m;
        Assert.NotSame(amb.Port, ambCopy.Port);
        Assert.Equal(0.1m, amb.StartOffset);

        using var server = new FenraTorTransponderServer(Log, new TcpServerPort(Log, 5052)) { Loops = [new TransponderLoop { Id = "1" }] };
        using var serverCopy = (FenraTorTransponderServer)server.DeepCopy();
        Assert.NotSame(server.Port, serverCopy.Port);
        Assert.Equal("1", Assert.Single(serverCopy.Loops).Id);
    }

    [Fact]
    public void UnknownPortType_IsRefused()
    {
        using var device = new ResultTv(Log, new TcpClientPort(Log, 5050, "127.0.0.1"));
        var json = device.Serialize();
        // The port's class is stored by its full type name, and naming a port class this device
        // does not take must make Deserialize throw.
        json["Port"]!["PortType"] = typeof(UdpClientPort).FullName;

        Assert.Throws<ArgumentException>(() => ResultTv.Deserialize(json, Log));
    }
}
