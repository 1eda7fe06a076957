using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenraTor.Port.Concrete.IO.EventArgs;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Concrete.IO.Support;

namespace FenraTor.Port.Concrete.IO;

/// <summary>
///     TcpClient port implementation
/// </summary>
public class TcpClientPort : BasePort
{
    private string _remoteAddress;
    private int _remotePort;

    private TcpClient _tcpClient;
    private bool _disposed;

    /// <summary>
    /// Holds received text that has not yet reached a LineTerminator, so a message split across
    /// several reads is joined before it is raised.
    /// </summary>
    private readonly StringBuilder _internalBuffer = new StringBuilder();
    /// <summary>
    /// Guards _internalBuffer, because ReadCallback runs on thread pool threads.
    /// </summary>
    private readonly object _bufferLock = new object();

    public TcpClientPort(ILoggerFactory loggerFactory, Encoding encoding = null) : base(loggerFactory.CreateLogger<TcpClientPort>(), encoding)
    {
        Logger.LogInformation($"{this}: Constructor called");
    }

    /// <summary>
    /// Stores the endpoint only. No connection is made until Open.
    /// </summary>
    public TcpClientPort(ILoggerFactory loggerFactory, int remotePort, string remoteAddress, Encoding encoding = null) : this(loggerFactory, encoding)
    {
        _remotePort = remotePort;
        _remoteAddress = remoteAddress;
    }

    public int RemotePort
    {
        get => _remotePort;
        set
        {
            if (value == _remotePort)
                return;

            _remotePort = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    ///     The terminator used to indicate the end of a message. As this is a raw stream, we need to know when the sender message ends.
    /// </summary>
    public string LineTerminator { get; set; }
	
    public string RemoteAddress
    {
	    get => _remoteAddress;
	    set
	    {
		    if (value == _remoteAddress)
			    return;

		    _remoteAddress = value;
		    OnPropertyChanged();
	    }
    }

    /// <summary>
    ///     A value indicating whether the TCP connection is open
    /// </summary>
    public override bool IsOpen => _tcpClient?.Connected ?? false;

    /// <summary>
    /// The _disposed flag makes repeated calls close the client only once. Open resets it so a
    /// reopened port can be disposed again.
    /// </summary>
    public override void Dispose()
    {
	    if (_disposed) return;
	    _disposed = true;

        Logger.LogInformation($"{this}: Disposing");
        try
        {
            _tcpClient?.Close();
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, $"{this}: Dispose exception {exception}");
        }
        _tcpClient = null;
    }

    /// <summary>
    ///     Open the TCP connection to the server
    /// </summary>
    public override void Open()
    {
        // IsOpen reads TcpClient.Connected, which reflects the last socket operation. A peer that
        // dropped may still report open until a read or write fails.
        if (IsOpen)
        {
            Logger.LogWarning($"{this}: Port already open");
            return;
        }

        try
        {
            // When closing the port, Setting the _tcpClient to null causes a ObjectDisposedException to be thrown.
            // That is why the port must be recreated here
            _tcpClient = new TcpClient(RemoteAddress, RemotePort);
            _disposed = false;

            OnPropertyChanged(nameof(IsOpen));
        }
        catch (ArgumentNullException argumentNullException)
        {
            Logger.LogError(argumentNullException, $"{this}: {argumentNullException}");
            // Argument and socket failures are rethrown as IOPortException, so callers handle one
            // exception type. The original is kept as the inner exception.
            throw new IOPortException(argumentNullException.Message, argumentNullException);
        }
        catch (ArgumentOutOfRangeException argumentOutOfRangeException)
        {
            Logger.LogError(argumentOutOfRangeException, $"{this}: {argumentOutOfRangeException}");
            throw new IOPortException(argumentOutOfRangeException.Message, argumentOutOfRangeException);
        }
        catch (SocketException socketException)
        {
            Logger.LogError(socketException, $"{this}: {socketException}");
            throw new IOPortException(socketException.Message, socketException);
        }
    }

    /// <summary>
    ///     Close connection to the server
    /// </summary>
    public override void Close()
    {
        if (!IsOpen)
        {
            Logger.LogWarning($"{this}: Port already closed");
            return;
        }

        // Dispose closes the client and sets it to null, so IsOpen is already false when the
        // notification is raised.
        Dispose();
        OnPropertyChanged(nameof(IsOpen));
    }

    /// <summary>
    ///     Initialize an asynchronous read loop.
    /// </summary>
    public override bool Initialize()
    {
        Logger.LogInformation($"{this}: Initializing");

        // Requires a successful Open first. With no client, this throws before any read is
        // started.
        try
        {
            // The buffer is sized to the socket receive buffer and is reused by every turn of the
            // read loop through the TcpState.
            var buffer = new byte[_tcpClient.ReceiveBufferSize];
            var state = new TcpState(_tcpClient, _tcpClient.GetStream(), buffer);
            state.Stream.BeginRead(state.Buffer, 0, buffer.Length, ReadCallback, state); // Re-register the callback to enable read loop
        }
        catch (SocketException socketException)
        {
            throw new IOPortException(socketException.Message, socketException);
        }

        return true;
    }

    /// <summary>
    ///     Read callback for incoming messages
    /// </summary>
    private void ReadCallback(IAsyncResult ar)
    {
        var tcpState = (TcpState)ar.AsyncState;
        var stream = tcpState.Stream;
        var buffer = tcpState.Buffer;

        try
        {
            // EndRead returns 0 when the peer shuts down. The loop then stops without
            // re-registering, and any partial message stays in _internalBuffer.
            var read = stream.EndRead(ar);

            if (read <= 0)
                return;

            var rcvd = Encoder.GetString(buffer, 0, read);

            lock (_bufferLock)
            {
                // DataReceived handlers run while _bufferLock is held, so a handler must not wait
                // on another thread that enters ReadCallback.
                _internalBuffer.Append(rcvd);

                // With a terminator of ";", the buffered text "A;B;C" raises "A" and "B" and keeps
                // "C" for the next read.
                if (LineTerminator != null)
                {
                    string currentData = _internalBuffer.ToString();
                    int terminatorIndex;

                    // Loop through the received data until all complete lines (with terminator) are processed
                    while ((terminatorIndex = currentData.IndexOf(LineTerminator, StringComparison.Ordinal)) >= 0)
                    {
                        // Extract the complete message (without terminator)
                        string message = currentData.Substring(0, terminatorIndex);
                    
                        // Trigger the event for each complete message
                        DataReceived?.Invoke(this, new IODataReceivedEventArgs(message));
                    
                        // Remove the processed message (and terminator) from the remaining data
                        currentData = currentData.Substring(terminatorIndex + LineTerminator.Length);
                    }

                    // Clear the buffer and keep any remaining partial message
                    _internalBuffer.Clear();
                    _internalBuffer.Append(currentData);
                }
                else
                {
                    // If no terminator is defined, send the whole buffer as is
                    DataReceived?.Invoke(this, new IODataReceivedEventArgs(_internalBuffer.ToString()));
                    // Without a terminator each read is raised as it came, so one sender message
                    // may arrive as several events.
                    _internalBuffer.Clear();
                }
            }

            // continue read loop
            if (tcpState.Client.Connected)
                stream.BeginRead(tcpState.Buffer, 0, buffer.Length, ReadCallback, tcpState);
        }
        catch (ObjectDisposedException)
        {
            // Close disposes the stream while a BeginRead is pending, and the pending read ends
            // here.
            Logger.LogError($"{this}: Receiver ended - port disposed");
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, $"{this}: Unexpected read error {exception}");
        }
    }

    /// <summary>
    ///     Write a line to the network stream
    /// </summary>
    /// <param name="data">Data to write</param>
    public override void WriteLine(string data)
    {
        string newData = data;

        // The terminator is appended only when the text has no CRLF. With terminator "\n", "ABC"
        // is sent as "ABC\n", but "ABC\r\n" is sent unchanged.
        if (LineTerminator != null && !data.Contains("\r\n"))
            newData += LineTerminator;

        var stream = _tcpClient.GetStream();

        if (!stream.CanWrite)
        {
            Logger.LogWarning($"{this}: Network stream not writable");
            return;
        }

        var bytes = Encoder.GetBytes(newData);
        stream.Write(bytes, 0, bytes.Length);
    }

    public override async Task WriteLineAsync(string data)
    {
        var stream = _tcpClient.GetStream();

        if (!stream.CanWrite)
        {
            Logger.LogWarning($"{this}: Network stream not writable");
            return;
        }

        // Sends the data as given, with no terminator appended, unlike WriteLine.
        var bytes = Encoder.GetBytes(data);
        await stream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>
    ///     Read a line from the network stream
    /// </summary>
    /// <returns>The text received from TCP endpoint</returns>
    public override string ReadLine()
    {
        var stream = _tcpClient.GetStream();

        if (!stream.CanRead)
        {
            Logger.LogWarning($"{this}: Network stream not readable");
            return string.Empty;
        }

        var buffer = new byte[_tcpClient.ReceiveBufferSize];

        // Incoming message may be larger than the buffer size.
        var sb = new StringBuilder();
        // Reads until DataAvailable is false, so the result is whatever had arrived by then, not
        // necessarily one line. Read blocks while nothing is waiting.
        do
        {
            var read = stream.Read(buffer, 0, buffer.Length);
            sb.Append(Encoder.GetString(buffer, 0, read));
        }
        while (stream.DataAvailable);

        return sb.ToString();
    }

    public override event EventHandler<IODataReceivedEventArgs> DataReceived;

    /// <summary>
    ///     Serialize the TcpClientPort to JSON
    /// </summary>
    /// <returns>The TcpClientPort in JSON format</returns>
    public override JObject Serialize()
    {
        // PortType holds the full type name so the loader can choose the class. LineTerminator is
        // not saved.
        return new JObject
        {
            // For unserialization
            new JProperty(nameof(PortType), GetType().FullName),
            new JProperty(nameof(RemotePort), RemotePort),
            new JProperty(nameof(RemoteAddress), RemoteAddress),
            new JProperty(nameof(Encoder), Encoder.WebName)
        };
    }

    public override string ToString()
    {
        return $"TCPClient({RemoteAddress}:{RemotePort})";
    }
}
