/*
 * Sends and receives UDP datagrams through one UdpClient bound to LocalPort, decoding each
 * received datagram with the base Encoder into one DataReceived event. Open creates the bound
 * client, Initialize then starts a receive loop in which ReceiveCallback re-registers itself after
 * every datagram, and Close or Dispose close the client, which ends the loop through the
 * exceptions ReceiveCallback catches. Outgoing text goes to RemoteEndPoint, rebuilt from
 * RemoteAddress and RemotePort on each access; writes are skipped while that endpoint has port 0
 * or the any-address. IsOpen only reflects whether a client object exists.
 */
using System;
using System.Net;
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
///     UdpClient implementation
/// </summary>
public class UdpClientPort : BasePort
{
	/// <summary>
	/// Created from the same factory and category as the base Logger, so messages from either end
	/// up in the same log category.
	/// </summary>
	private readonly ILogger<UdpClientPort> _logger;

	private int _localPort;
    private string _remoteAddress;
    private IPEndPoint _remoteEndPoint;
    private int _remotePort;
    private UdpClient _udpClient;

    public UdpClientPort(ILoggerFactory loggerFactory, Encoding encoding = null) : base(loggerFactory.CreateLogger<UdpClientPort>(), encoding)
    {
		// Zero makes Open bind to a port chosen by the system.
		_localPort = 0;
		_logger = loggerFactory.CreateLogger<UdpClientPort>();
        Logger.LogInformation($"{this}: Constructor called");
    }

    public UdpClientPort(ILoggerFactory loggerFactory, int localPort, string remoteAddress, int remotePort, Encoding encoding = null) : this(loggerFactory, encoding)
    {
        _localPort = localPort;
        _remotePort = remotePort;
        _remoteAddress = remoteAddress;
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

	public IPEndPoint RemoteEndPoint
    {
	    get
	    {
		    if (string.IsNullOrEmpty(RemoteAddress) || !IPAddress.TryParse(RemoteAddress, out var remoteIp))
			    remoteIp = IPAddress.Any;

		    var endpoint = new IPEndPoint(remoteIp, RemotePort);

		    // The cached instance is replaced only when the value differs, so repeated reads with
		    // unchanged settings return the same object.
		    if (!endpoint.Equals(_remoteEndPoint))
			    _remoteEndPoint = endpoint;

		    return _remoteEndPoint;
	    }
    }

    public override bool IsOpen => _udpClient != null;

    /// <summary>
    /// Closing the client makes a pending BeginReceive complete with an exception, which
    /// ReceiveCallback catches to end the loop.
    /// </summary>
    public override void Dispose()
    {
	    _logger.LogInformation($"{this}: Disposing");
	    _udpClient?.Close();
	    _udpClient = null;
    }

    public override bool Initialize()
    {
        _logger.LogInformation($"{this}: Initializing");
        // The state holds the client current at this moment, so Initialize must follow Open, and
        // after Close and Open it must be called again for the new client.
        var state = new UdpState(_udpClient);

        try
        {
            _udpClient.BeginReceive(ReceiveCallback, state);
        }
        catch (SocketException exception)
        {
            throw new IOPortException(exception.Message, exception);
        }
        return true;
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
        var client = ((UdpState)ar.AsyncState).UdpClient;
        try
        {
            IPEndPoint ip = null;
            // EndReceive returns one whole datagram; the sender address written into ip is not
            // used, so events do not tell senders apart.
            var bytes = client.EndReceive(ar, ref ip);
            DataReceived?.Invoke(this, new IODataReceivedEventArgs(Encoder.GetString(bytes)));
			// as long as the socket is open, allow data to be received
            if(client.Client != null)
                client.BeginReceive(ReceiveCallback, ar.AsyncState);
        }
        catch (ObjectDisposedException)
        {
            // server socket closed
        }
        catch (NullReferenceException) when (client.Client == null)
        {
            // internal UDP Client close socket
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
        {
            // internal UDP Client close socket
        }
        catch (SocketException exception)
        {
            // After any other socket error, the receive loop is restarted while the socket is open.
            _logger.LogError(exception, $"{this}: UDP receive failed");
            try
            {
                if (client.Client != null)
                    client.BeginReceive(ReceiveCallback, ar.AsyncState);
            }
            catch (Exception restartException) when (restartException is ObjectDisposedException || restartException is SocketException)
            {
                _logger.LogError(restartException, $"{this}: UDP receive could not be restarted");
            }
        }
    }

    /// <summary>
    ///     Open UDP connection to local port
    /// </summary>
    public override void Open()
    {
        if (!IsOpen)
        {
            // When closing the port, Setting the _udpClient to null causes a ObjectDisposedException to be thrown.
            // That is why the port must be recreated here
            try
            {
                // EnableBroadcast lets writes target a broadcast address such as 255.255.255.255.
                _udpClient = new UdpClient(LocalPort) { EnableBroadcast = true };
                OnPropertyChanged(nameof(IsOpen));
                _logger.LogInformation($"{this}: Ready for sending/receiving");
            }
            catch (SocketException socketException)
            {
                _logger.LogError(socketException, $"{this}: {socketException}");
                throw new IOPortException(socketException.Message, socketException);
            }
        }
        else
        {
            _logger.LogWarning($"{this}: Port already open");
        }
    }

    public override void Close()
    {
        if (IsOpen)
        {
	        Dispose();
	        OnPropertyChanged(nameof(IsOpen));
        }
        else
        {
            _logger.LogWarning($"{this}: Port already closed");
        }
    }

    public override string ReadLine()
    {
        IPEndPoint ip = null;
        // Receive blocks until a datagram arrives, so the warning is logged only after it has
        // returned.
        var data = _udpClient.Receive(ref ip);
        _logger.LogWarning($"{this}: Blocking call to read");
        return Encoder.GetString(data);
    }

    public override void WriteLine(string data)
    {
        var sendBytes = Encoder.GetBytes(data);
        var state = new UdpState(_udpClient);
        // With no parsable RemoteAddress or a RemotePort of 0, the call returns silently: nothing
        // is sent and nothing is logged.
        if (RemoteEndPoint.Port == 0 || RemoteEndPoint.Address.Equals(IPAddress.Any))
            return;

        // The send completes in the background; send errors are only logged in the callback and
        // never reach the caller.
        _udpClient?.BeginSend(sendBytes, sendBytes.Length, RemoteEndPoint, ar =>
        {
            try
            {
	            var s = ar.AsyncState as UdpState;
	            // EndSend is called on the client stored in the state, the same one that started
	            // the send.
	            s?.UdpClient.EndSend(ar);
            }
            catch (ObjectDisposedException)
            {
                _logger.LogWarning($"{this}: Send thread ended abnormally. Port was disposed");
            }
            catch (SocketException exception)
            {
                _logger.LogError(exception, $"{this}: UDP send failed");
            }

        }, state);
    }

    public override async Task WriteLineAsync(string data)
    {
	    var sendBytes = Encoder.GetBytes(data);
	    var state = new UdpState(_udpClient);
	    if (RemoteEndPoint.Port == 0 || RemoteEndPoint.Address.Equals(IPAddress.Any))
		    return;

	    // Unlike WriteLine, errors from SendAsync reach the awaiting caller, and the port must be
	    // open.
	    await _udpClient.SendAsync(sendBytes, sendBytes.Length, RemoteEndPoint);
	}

	public override event EventHandler<IODataReceivedEventArgs> DataReceived;

    /// <summary>
    ///     Serialize the UdpClientPort to JSON
    /// </summary>
    /// <returns>The UdpClientPort in JSON format</returns>
    public override JObject Serialize()
    {
        // Unlike the other ports, the encoding's WebName is stored under the key "Encoding"
        // instead of the Encoder property name.
        return new JObject
        {
			// For unserialization
			new JProperty(nameof(PortType), GetType().FullName),
            new JProperty(nameof(LocalPort), LocalPort),
            new JProperty(nameof(RemotePort), RemotePort),
            new JProperty(nameof(RemoteAddress), RemoteAddress),
            new JProperty("Encoding", Encoder.WebName)
        };
    }

    public override string ToString()
    {
	    var str = new StringBuilder();

	    str.Append("UDP ");
	    // With LocalPort 5000 and RemotePort 0 this gives "UDP Local: 5000 ", including the
	    // trailing space.
	    if (LocalPort != 0)
		    str.Append($"Local: {LocalPort} ");
	    if (RemotePort != 0)
		    str.Append($"Remote: {RemotePort}");

	    return str.ToString();
    }

    #region Nested type: UdpState

    /// <summary>
    ///     State for send/receive operations on client side
    /// </summary>
    public class UdpState
    {
        public IPEndPoint LocalEndPoint;
        /// <summary>
        /// Client the receive or send was started on; callbacks read it back from AsyncState
        /// instead of using the port's current field.
        /// </summary>
        public UdpClient UdpClient;

        public UdpState(UdpClient udpClient)
        {
            UdpClient = udpClient;
        }
    }

    #endregion
}
