/*
 * Feeds timing-device protocol classes with data, pushed in by FakePort.Receive, a
 * pseudo-terminal, files or loopback sockets. Each test checks how the device parses and frames
 * what arrives. Some check parsed messages, and some check raised passings with competitor numbers
 * and times. Where passings go to a UI thread this host lacks, the tests check the messages the
 * device logs instead. LogList captures those messages by acting as both logger factory and
 * logger. Take waits up to five seconds for items from background reads, and Pty gives the
 * serial-port test a real device name on a POSIX system.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition;
using FenraTor.Port.Concrete.Protocols.Competition.Alge;
using FenraTor.Port.Concrete.Protocols.Competition.SwissTiming;
using FenraTor.Port.Concrete.Protocols.Optical.Fds;
using FenraTor.Port.Concrete.Protocols.PhotoFinish;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;
using FenraTor.Port.Concrete.Protocols.Transponder;
using FenraTor.Port.Concrete.Protocols.Transponder.Amb;
using FenraTor.Port.Concrete.Protocols.Transponder.FenraTor;
using FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenraTor.Tests.Port;

public class DeviceTests
{
    private static readonly NullLoggerFactory Log = NullLoggerFactory.Instance;

    [Fact]
    public void StTcp_ParsesFieldsAndRejectsMalformed()
    {
        // A lower-case trp still parses as a transponder passing.
        var message = StTcpMessage.ParseMessage("trp|0003|0123|01:02:03.5|x");

        Assert.Equal(StTcpMessageType.TransponderPassing, message.Type);
        // 01:02:03.5 becomes 3600 + 120 + 3.5 = 3723.5 seconds, while channel and bib stay text
        // with their leading zeros.
        Assert.Equal(("0003", "0123", 3723.5m), (message.Channel, message.Bib, message.TimeStamp));
        // Three lines are rejected: one with only four fields, one with an unknown type, and one
        // whose time has only minutes and seconds.
        Assert.Null(StTcpMessage.ParseMessage("PLS|0001|9999|00:00:01.0"));
        Assert.Null(StTcpMessage.ParseMessage("XYZ|0001|9999|00:00:01.0|"));
        Assert.Null(StTcpMessage.ParseMessage("PLS|0001|9999|01:02.5|"));
        // Minutes above 59 are not refused, so 00:75:00 gives 75 * 60 = 4500 seconds. A blank
        // string gives null.
        Assert.Equal(4500m, StTcpMessage.TimeStringToDecimalSeconds("00:75:00"));
        Assert.Null(StTcpMessage.TimeStringToDecimalSeconds(" "));
    }

    [Fact]
    public void StTcp_ReadsAliveAsHeartbeat()
    {
        // An ALV line counts as a heartbeat.
        Assert.Equal(StTcpMessageType.Heartbeat, StTcpMessage.ParseMessage("ALV|0000|0|10:00:40.000|x").Type);
    }

    /// <summary>
    /// 12345 comes back as its own digits, and the larger ids in the other cases come back as
    /// prefixed five-digit codes.
    /// </summary>
    [Theory]
    [InlineData(12345u, "12345")]
    [InlineData(108863338u, "LP-00042")]
    [InlineData(100663296u + 75 * 100000 + 7, "LC-00007")]
    [InlineData(100663296u + 240 * 100000 + 1, "FFC-00001")]
    public void Amb_ConvertsTransponderIdToChipCode(uint id, string code)
    {
        Assert.Equal(code, new AmbDecoder(Log, new FakePort()).ConvertToChipCode(id));
    }

    [Fact]
    public void Amb_JoinsRecordsSplitAcrossChunks()
    {
        var port = new FakePort();
        using var decoder = new AmbDecoder(Log, port);
        var numbers = new List<uint>();
        // Records MessageNumber each time the decoder announces a change, so the list shows the
        // numbers in the order decoded.
        decoder.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AmbDecoder.MessageNumber)) numbers.Add(decoder.MessageNumber);
        };
        decoder.Initialize();

        // The first record is cut off mid-line. Its rest and a whole second record arrive in the
        // next chunk, and getting exactly 7 then 8 shows each record was read once.
        port.Receive("\u0001#\t1\t7\t6");
        port.Receive("4\tx\ty\r\n\u0001#\t1\t8\t128\tx\ty\r\n");

        Assert.Equal([7u, 8u], numbers);
    }

    // Passings of the next two devices go to the UI thread, which this host lacks: the records
    // below stop short of it, and what the device logs for each shows how it was framed.
    [Fact]
    public void PelvaNor_ReadsEveryMessageOfOneTcpRead()
    {
        var port = new FakePort();
        var log = new LogList();
        using var importer = new PelvaNorImporter(log, port);
        importer.Initialize();

        // Three lines arrive in one read. Each is logged as lacking fields, so three entries prove
        // all three were framed.
        port.Receive("1;ABC124;x\r\n2;ABC125;x\r\n3;ABC126;x\r\n");

        Assert.Equal(3, log.Count(m => m.EndsWith("Not enough fields")));
    }

    [Fact]
    public void FenraTorServer_JoinsALineSplitAcrossReads()
    {
        var port = new FakePort();
        var log = new LogList();
        using var server = new FenraTorTransponderServer(log, port);
        server.Initialize();

        // The line is split inside its time field, and only the second read ends it with a
        // newline.
        port.Receive("T|10:01:10.2");
        port.Receive("50|AB-00002|1|x|80\n");

        Assert.Contains("Could not decode field", log);
    }

    [Fact]
    public void Ubidium_DisposesWhileItsLoopsWait()
    {
        var client = new UbidiumClient(Log, null) { IpAddress = "127.0.0.1:1" };
        // The read loops as Initialize starts them; with no stream yet they wait out a delay.
        typeof(UbidiumClient).GetMethod("StartTasks", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(client, null);
        // Gives the started loops time to reach their wait before Dispose. The test passes if
        // Dispose returns without throwing.
        Thread.Sleep(300);

        client.Dispose();
    }

    [Fact]
    public void Ubidium_CopyKeepsSettingsAndDisposesAlone()
    {
        var client = new UbidiumClient(Log, null) { IpAddress = "127.0.0.1:1" };
        client.Loops.Add(new TransponderLoop { Id = "1", Name = "Finish", PassingOffset = 0.1m });
        // The copy is disposed first, and afterwards both must still serialize to the same
        // settings, loop included.
        var copy = client.DeepCopy();

        copy.Dispose();
        client.Dispose();

        Assert.Equal(client.Serialize().ToString(), copy.Serialize().ToString());
    }

    [Fact]
    public void AlgeTdC_ReportsRaceTimesFromTheStart()
    {
        var port = new FakePort();
        using var clock = new AlgeTdC8001(Log, port);
        var starts = new List<decimal>();
        var passings = new List<CompetitionClockPassageEventArgs>();
        clock.StartPulse += (_, e) => starts.Add(e.Time);
        clock.Passing += (_, e) => passings.Add(e);
        clock.Initialize();

        // Channel C0 at 23:59:50 is the start. C1 at 00:00:20.5 falls after midnight, so its race
        // time is 10 + 20.5 = 30.5 seconds.
        port.Receive(" 0012 C0  23:59:50.0000 00");
        port.Receive(" 0034 C0  23:59:50.0010 00");    // the second device's copy of the start
        port.Receive(" 0012 C1  00:00:20.5000 00");
        port.Receive(" 0034 C4M 00:01:02.1200 00");
        port.Receive("garbage");

        // Only one start pulse is raised, at race time 0, although two devices sent it. The
        // garbage line raises nothing.
        Assert.Equal([0m], starts);
        // C4M still counts as a passing: 10 seconds to midnight plus 62.12 gives 72.12.
        Assert.Equal(new[] { (12, 30.5m), (34, 72.12m) }, passings.Select(p => (p.Cnr, p.Time)));
    }

    [Fact]
    public void AlgeTdC_OnSerialPort_ReportsEveryLineOfOneWrite()
    {
        // This needs a POSIX libc. The clock opens the pseudo-terminal's slave name as a serial
        // port at 9600 baud.
        using var pty = new Pty();
        using var clock = new AlgeTdC8001(Log, new SerialPort(Log, pty.Name, 9600));
        var passings = new BlockingCollection<int>();
        clock.Passing += (_, e) => passings.Add(e.Cnr);
        Assert.True(clock.Initialize());

        // Two lines, each ended by a carriage return, come in one write and must give two passings
        // in order.
        pty.Write(" 0004 C1  10:01:00.0000 00\r 0005 C2  10:01:00.0100 00\r");

        // Take throws after five seconds if a passing never arrives.
        Assert.Equal(4, Take(passings));
        Assert.Equal(5, Take(passings));
    }

    [Fact]
    public void FdsTBox_ChecksEachFrameJoinedOrSplitAcrossChunks()
    {
        var port = new FakePort();
        var log = new LogList();
        using var box = new FdsTBox(log, port);
        box.Initialize();
        // Frames of a command the box does not act on: its times go to the UI thread, which this
        // host lacks. Only the second frame has a wrong checksum.
        var frame = Convert.FromHexString("100201008D1003908E");

        // The good frame is followed in the same chunk by the bad one. The good frame then comes
        // again, split after four bytes.
        port.Receive([.. frame, .. Convert.FromHexString("100201008D10039000")]);
        port.Receive(frame[..4]);
        port.Receive(frame[4..]);

        // Exactly one Invalid message appears, so both framings of the good frame passed the
        // check.
        Assert.EndsWith("Invalid checksum received", Assert.Single(log, m => m.Contains("Invalid")));
    }

    [Fact]
    public async Task LifFile_ReportsRankedRowsWithTimes()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Only the two rows that have a time and a nonzero first field become passings. The
            // DNF row and the row starting with 0 are skipped, and the header's 5 becomes the
            // schedule number.
            File.WriteAllText(Path.Combine(folder, "heat.lif"),
                "5,1,2,500m Heat,,\r\n1,12,2,\"Doe, J\",John,NED,1:12.34,0.41\r\n2,34,1,Roe,Jan,NOR,1:13.10\r\n" +
                "3,56,4,X,Y,GER,DNF,\r\n0,78,3,A,B,C,1:20.00,\r\n");
            // A file without the .lif extension in the same folder must be ignored.
            File.WriteAllText(Path.Combine(folder, "other.txt"), "1,99,1,A,B,C,1:00.00,");
            using var reader = new LifFileReader(Log, new FileReader(Log, folder)) { Offset = 0.5m };
            var passings = new List<PhotoFinishPassageEventArgs>();
            reader.Passing += (_, e) => passings.Add(e);

            Assert.True(reader.Initialize());
            await reader.ReloadData();

            // 1:12.34 is 72.34 seconds, and the 0.5 offset makes it 72.84. Likewise 1:13.10 gives
            // 73.60, and the trailing 0.41 on the first row does not change its time.
            Assert.Equal(new[] { (12, 72.84m, (int?)2, (int?)5), (34, 73.60m, 1, 5) },
                passings.Select(p => (p.Cnr, p.Time, p.Lane, p.ScheduleNumber)));
            // StartNumber stays null for both passings.
            Assert.All(passings, p => Assert.Null(p.StartNumber));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void LynxScoreboard_ReadsDvrccRecords()
    {
        var port = new FakePort();
        var stream = new ScoreboardStream(Log, port) { Offset = 0.5m };
        var passings = new List<PhotoFinishPassageEventArgs>();
        stream.Passing += (_, e) => passings.Add(e);
        stream.Initialize();

        // Only DVRCC records with a numeric competitor field become passings. The DVRXX record,
        // the short one and the unterminated one with 0A034 are dropped. 1:05.32 is 65.32 seconds,
        // plus the 0.5 offset gives 65.82.
        port.Receive("\u0013DVRCC\u0002" + "1   00012 " + "1:05.32".PadLeft(12) + "\u0004" +
                     "\u0013DVRXX\u0002" + "1   00013 " + "9.99".PadLeft(12) + "\u0004" +
                     "\u0013DVRCC\u0002" + "2   00034 " + "58.10".PadLeft(12) + "\u0004" +
                     "\u0013DVRCC\u0002short\u0004\u0013DVRCC\u0002" + "3   0A034 " + "58.10".PadLeft(12));

        Assert.Equal(new[] { (12, 65.82m), (34, 58.60m) }, passings.Select(p => (p.Cnr, p.Time)));
    }

    [Fact]
    public async Task TcpClient_SplitsLinesOnTerminatorAcrossReads()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var lines = new BlockingCollection<string>();
            // Lines end at ";" rather than at a newline.
            using var port = new TcpClientPort(Log, ((IPEndPoint)listener.LocalEndpoint).Port, "127.0.0.1") { LineTerminator = ";" };
            port.DataReceived += (_, e) => lines.Add(e.Data);
            port.Open();
            // The connection is accepted only after Open, since Open is what connects to the
            // listener.
            using var server = await listener.AcceptTcpClientAsync();
            port.Initialize();
            var stream = server.GetStream();

            // A and B are complete, while C waits for its terminator. The next write, D;,
            // completes that line as CD.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("A;B;C"));
            Assert.Equal("A", Take(lines));
            Assert.Equal("B", Take(lines));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("D;"));
            Assert.Equal("CD", Take(lines));
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Waits up to five seconds for the next item and throws TimeoutException rather than blocking
    /// the test forever.
    /// </summary>
    private static T Take<T>(BlockingCollection<T> items) =>
        items.TryTake(out var item, TimeSpan.FromSeconds(5)) ? item : throw new TimeoutException();

    /// <summary>
    /// Logger factory whose loggers keep every message written.
    /// </summary>
    private sealed class LogList : List<string>, ILoggerFactory, ILogger
    {
        /// <summary>
        /// Every category gets this same instance, so all messages land in one list.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Stores the formatted text, which the tests match with EndsWith, Contains or equality.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter) => Add(formatter(state, exception));
    }

    /// <summary>
    /// Pseudo-terminal: the program opens Name as its serial port, and Write sends as the device would.
    /// </summary>
    private sealed class Pty : IDisposable
    {
        private readonly int _master = posix_openpt(0x102);    // O_RDWR | O_NOCTTY
        /// <summary>
        /// grantpt and unlockpt must succeed before the slave side can be opened by name. Their
        /// results are ignored here.
        /// </summary>
        public Pty() => _ = grantpt(_master) | unlockpt(_master);
        /// <summary>
        /// The slave device path returned by ptsname, which the serial port opens.
        /// </summary>
        public string Name => Marshal.PtrToStringAnsi(ptsname(_master));
        /// <summary>
        /// Bytes written on the master arrive as input on the slave, where the serial port reads
        /// them. data.Length equals the byte count because ASCII uses one byte per character.
        /// </summary>
        public void Write(string data) => write(_master, Encoding.ASCII.GetBytes(data), data.Length);
        public void Dispose() => close(_master);

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
