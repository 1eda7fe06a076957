/*
 * Accepts TCP connections on a local port and turns every chunk read from any connected client
 * into a DataReceived event, while WriteLine and WriteLineAsync send the same text to every client
 * in _clients. Open starts the listener, then Initialize starts the accept loop: each
 * ConnectionAccepted call stores the new client, re-arms the accept and starts a read loop in
 * ClientReadCallBack that re-registers itself after every read. Accept and read callbacks run on
 * thread-pool threads and share _clients, which is why it is a concurrent dictionary. Close and
 * Dispose stop the listener, close the clients and clear the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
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
///     TcpServer implementation
/// </summary>
public sealed class TcpServerPort : BasePort
{
    /// <summary>
    /// Created in Open and set to null in Dispose, so Initialize and the accept callbacks need the
    /// port to be open.
    /// </summary>
    private TcpListener _tcpListener;
    private int _localPort;
    /// <summary>
    /// Backs IsOpen and is checked first in ConnectionAccepted, so clearing it in Dispose makes a
    /// late accept callback return without touching the stopped listener.
    /// </summary>
    private bool _isListening;
    /// <summary>
    /// Keeps a second Dispose from stopping and clearing again; Open resets it so a closed port can
    /// be opened and disposed again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Keyed by each client's GetHashCode value, the same key ClientReadCallBack uses to remove a
    /// client whose connection ended.
    /// </summary>
    private readonly ConcurrentDictionary<int, TcpClient> _clients = new ConcurrentDictionary<int, TcpClient>();

    public TcpServerPort(ILoggerFactory loggerFactory, Encoding encoding = null) : base(loggerFactory.CreateLogger<TcpServerPort>(), encoding)
    {
        Logger.LogInformation($"{this}: Constructor called");
    }

    public TcpServerPort(ILoggerFactory loggerFactory, int localPort, Encoding encoding = null) : this(loggerFactory, encoding)
    {
        _localPort = localPort;
    }

    public int LocalPort
    {
        get => _localPort;
        set
        {
            if (value == _localPort)
                return;

            _localPort = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// PropertyChanged is raised for this whenever a client is added or removed, and ToString
    /// includes it in every log line.
    /// </summary>
    public int ClientCount => _clients.Count;

    public override void Dispose()
    {
	    Logger.LogInformation($"{this}: Disposing");

	    // The flag is checked only after the log call, so every Dispose call is logged even when
	    // nothing else happens.
	    if (_disposed) return;
	    _disposed = true;

	    // Cleared before the listener stops so that an accept callback raised by stopping it
	    // returns early.
	    _isListening = false;

	    _tcpListener?.Stop();
	    foreach (var tcpClient in _clients.Values) 
	    {
		    tcpClient.Close();
	    }
	    _clients.Clear();

	    _tcpListener = null;
    }

    public override bool IsOpen => _isListening;

    /// <summary>
    ///     Initialize an async listener for incoming connections
    /// </summary>
    public override bool Initialize()
    {
        // Initialize only works after Open has created the listener; otherwise it returns false
        // and no accept loop starts.
        if (!IsOpen)
            return false;

        Logger.LogInformation($"{this}: Initializing");

        try
        {
            // Errors are only logged and true is still returned, so a true result does not prove
            // that the accept loop is running.
            _tcpListener.BeginAcceptTcpClient(ConnectionAccepted, null);
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"{this}: {exception}");
        }

        return true;
    }

    /// <summary>
    ///     Open listener to incoming connections
    /// </summary>
    public override void Open()
    {
        if (IsOpen)
        {
            Logger.LogWarning($"{this}: Port already open");
            return;
        }

        try
        {
            // TcpListener.Create listens on every local address for _localPort; with port 0 the
            // system picks a port, but LocalPort stays 0.
            _tcpListener = TcpListener.Create(_localPort);
            _tcpListener.Start();
            _isListening = true;
            _disposed = false;
        }
        catch (SocketException socketException)
        {
            Logger.LogError(socketException, $"{this}: {socketException}");
            throw new IOPortException(socketException.Message, socketException);
        }
        catch (ArgumentOutOfRangeException argumentOutOfRangeException)
        {
            Logger.LogError(argumentOutOfRangeException, $"{this}: {argumentOutOfRangeException}");
            throw new IOPortException(argumentOutOfRangeException.Message, argumentOutOfRangeException);
        }
        catch (InvalidOperationException invalidOperationException)
        {
            Logger.LogError(invalidOperationException, $"{this}: {invalidOperationException}");
            throw new IOPortException(invalidOperationException.Message, invalidOperationException);
        }
    }

    /// <summary>
    ///     Handler for incoming TCP connections Multi threaded!
    /// </summary>
    private void ConnectionAccepted(IAsyncResult ar)
    {
        if (!_isListening)
            return;

        TcpClient tcpClient;
        try
        {
            // If accepting this connection fails, a new accept is registered so the loop keeps
            // serving later connections.
            tcpClient = _tcpListener.EndAcceptTcpClient(ar);
        }
        catch (SocketException socketException)
        {
            Logger.LogWarning($"{this}: {socketException}");
            try
            {
                _tcpListener.BeginAcceptTcpClient(ConnectionAccepted, null);
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"{this}: {exception}");
            }
            return;
        }
        _clients[tcpClient.GetHashCode()] = tcpClient;
        OnPropertyChanged(nameof(ClientCount));

        Logger.LogInformation($"{this}: Client Connected!");

        // setup another accept callback
        // recursion
        try
        {
            // The next accept is armed before this client's read starts; if BeginAcceptTcpClient
            // throws, the read below is skipped for this client.
            _tcpListener.BeginAcceptTcpClient(ConnectionAccepted, null);

            // Each read uses a 2048-byte buffer with no line framing, so a 5000-byte message
            // raises at least three DataReceived events.
            var tcpState = new TcpState(tcpClient, tcpClient.GetStream(), new byte[2048]);
            tcpState.Stream.BeginRead(tcpState.Buffer, 0, tcpState.Buffer.Length, ClientReadCallBack, tcpState);
        }
        catch (Exception exception)
        {
            Logger.LogWarning($"{this}: {exception}");
        }
    }

    /// <summary>
    ///     Listener for incoming data on an accepted client. Multi threaded!
    /// </summary>
    private void ClientReadCallBack(IAsyncResult ar)
    {
        var stream = ((TcpState)ar.AsyncState).Stream;
        var buffer = ((TcpState)ar.AsyncState).Buffer;
        var client = ((TcpState)ar.AsyncState).Client;
        try
        {
            var read = stream.EndRead(ar);

            if (read > 0)
            {
                var rcvd = Encoder.GetString(buffer, 0, read);
                DataReceived?.Invoke(this, new IODataReceivedEventArgs(rcvd));
            }
            else
            {
                // empty response triggers Connected as false
                stream.WriteByte((byte)0);
            }

            // Each continued read gets a new state and buffer; when Connected is false the loop
            // ends and the client leaves the dictionary.
            if (client.Connected)
            {
                var nextState = new TcpState(client, stream, new byte[2048]);
                nextState.Stream.BeginRead(nextState.Buffer, 0, nextState.Buffer.Length, ClientReadCallBack, nextState);
            }
            else
            {
                // The out argument overwrites the local client with the removed entry; the lookup
                // is by hash code, not by reference.
                _clients.TryRemove(client.GetHashCode(), out client);
                OnPropertyChanged(nameof(ClientCount));
            }
        }
        catch (IOException io)
        {
            // A failed read, such as a connection reset by the peer, removes that client so later
            // writes skip it.
            Logger.LogError(io, $"{this}: {io.Message}");
            // remove broken client
            _clients.TryRemove(client.GetHashCode(), out client);
            OnPropertyChanged(nameof(ClientCount));
        }
        catch (ObjectDisposedException)
        {
            Logger.LogError($"{this}: Receiver thread ended abnormally. Port was disposed");
        }
    }

    public override void Close()
    {
        // Close only disposes an open port; a closed port can be reopened because Open resets the
        // disposed flag.
        if (IsOpen)
        {
            Dispose();
            OnPropertyChanged(nameof(IsOpen));
        }
        else
        {
            Logger.LogWarning($"{this}: Port already closed");
        }
    }

    public override string ReadLine()
    {
        // Data from clients arrives only through DataReceived, so a direct read is refused with an
        // empty string.
        Logger.LogWarning($"{this}: Network stream not manual readable");
        return string.Empty;
    }

    /// <summary>
    ///     Write a line to all connected clients
    /// </summary>
    /// <param name="data">String to send</param>
    public override void WriteLine(string data)
    {
        // The same text is encoded and written in turn to each client, without a line terminator;
        // each Write blocks until it completes.
        foreach (var tcpClient in _clients.Values)
        {
            var networkStream = tcpClient.GetStream();

            if (!networkStream.CanWrite)
            {
                Logger.LogWarning($"{this}: Network stream not writable");
                return;
            }

            var sendBytes = Encoder.GetBytes(data);
            networkStream.Write(sendBytes, 0, sendBytes.Length);
        }
    }

    public override async Task WriteLineAsync(string data)
    {
        foreach (var tcpClient in _clients.Values)
        {
            var networkStream = tcpClient.GetStream();

            if (!networkStream.CanWrite)
            {
                Logger.LogWarning($"{this}: Network stream not writable");
                return;
            }

            var sendBytes = Encoder.GetBytes(data);
            await networkStream.WriteAsync(sendBytes, 0, sendBytes.Length);
        }
    }

    public override event EventHandler<IODataReceivedEventArgs> DataReceived;

    /// <summary>
    ///     Serialize the TcpServerPort to JSON
    /// </summary>
    /// <returns>The TcpServerPort in JSON format</returns>
    public override JObject Serialize()
    {
        // Only the port number and encoding are stored; connected clients are runtime state and
        // are not serialized.
        return new JObject
        {
            // For unserialization
            new JProperty(nameof(PortType), GetType().FullName),
            new JProperty(nameof(LocalPort), LocalPort),
            new JProperty(nameof(Encoder), Encoder.WebName)
        };
    }

    public override string ToString()
    {
        return $"TCPServer(Port: {LocalPort}, Clients: {ClientCount})";
    }
}
