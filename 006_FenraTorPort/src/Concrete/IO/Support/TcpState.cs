/*
 * Groups a TCP client, its network stream and a byte buffer so the three can be passed around as
 * one value; all three are set once, in the constructor.
 */
using System.Net.Sockets;

namespace FenraTor.Port.Concrete.IO.Support
{
    public class TcpState
    {
        public byte[] Buffer { get; }
        public NetworkStream Stream { get; }

        public TcpClient Client { get; }

        public TcpState(TcpClient client, NetworkStream stream, byte[] buffer)
        {
            Client = client;
            Stream = stream;
            Buffer = buffer;
        }
    }
}
