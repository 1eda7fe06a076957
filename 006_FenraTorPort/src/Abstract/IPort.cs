/*
 * Defines a line-oriented communication port that can be initialized, opened and closed, and that
 * reads and writes whole lines synchronously or asynchronously. It raises incoming data as events
 * and can be saved as JSON along with its type name.
 */
using FenraTor.Port.Concrete.IO.EventArgs;
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FenraTor.Port.Abstract
{
    public interface IPort
        : IDisposable
        , INotifyPropertyChanged
    {
        public Encoding Encoder {
            get; set;
        }

        bool IsOpen { get; }

        /// <summary>
        /// Full type name, saved so the loader can choose the class.
        /// </summary>
        string PortType { get; }

        bool Initialize();

        void Open();

        void Close();

        string ReadLine();

        void WriteLine(string data);

        Task WriteLineAsync(string data);

        event EventHandler<IODataReceivedEventArgs> DataReceived;

        JObject Serialize();
    }
}
