/*
 * Carries received port data either as text, paired with an empty byte array, or as raw bytes.
 */
using System;

namespace FenraTor.Port.Concrete.IO.EventArgs
{
    public class IODataReceivedEventArgs
    {
        public IODataReceivedEventArgs(string data)
        {
            Data = data;
            RawData = Array.Empty<byte>();
        }

        public IODataReceivedEventArgs(byte[] rawData)
        {
            // Data is left null on this path.
            RawData = rawData;
        }

        public string Data { get; }

        public byte[] RawData { get; set; }
    }
}
