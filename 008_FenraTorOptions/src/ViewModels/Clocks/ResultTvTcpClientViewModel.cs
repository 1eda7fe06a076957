/*
 * Edits the TCP client connection of a ResultTv device: the remote address, the remote port and
 * the text encoding. Load copies the port values into fields, and Save writes them back to the
 * port before the base save. Saving is never blocked.
 */
using System.Text;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Competition.Lynx;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class ResultTvTcpClientViewModel : BaseClockViewModel<ResultTv>
    {
        #region Constructor

        public ResultTvTcpClientViewModel(IDialogService dialogService) : base(dialogService) 
        { }

        #endregion

        #region Properties

        public string LynxIpAddress
        {
            get { return _lynxIpAddress; }
            set
            {
                if (value == _lynxIpAddress) return;
                _lynxIpAddress = value;
                RaisePropertyChanged("LynxIpAddress");
            }
        }

        public int LynxPort
        {
            get { return _lynxPort; }
            set
            {
                if (value == _lynxPort) return;
                _lynxPort = value;
                RaisePropertyChanged("LynxPort");
            }
        }

        public LynxCodeSets LynxCodeSet
        {
            get
            {
                // Maps the stored encoding to the choice shown: UTF-8 appears as SingleByte, and
                // any other encoding, or none, appears as Unicode.
                return Equals(_codeSet, Encoding.UTF8) ? LynxCodeSets.SingleByte : LynxCodeSets.Unicode;
            }
            set
            {
                // SingleByte stores UTF-8, and any other choice stores Encoding.Unicode, which is
                // UTF-16 little-endian. Nothing happens when the same encoding is already stored.
                var encoding = value == LynxCodeSets.SingleByte ? Encoding.UTF8 : Encoding.Unicode;
                if (Equals(_codeSet, encoding)) return;
                _codeSet = encoding;
                RaisePropertyChanged("LynxCodeSet");
            }
        }

        #endregion

        #region Save / CanSave

        protected override bool CanExecuteSave()
        {
            return true;
        }

        protected override void Save()
        {
            var tcpPort = TimingDevice.Port as TcpClientPort;
            if (tcpPort != null) {
                tcpPort.RemotePort = _lynxPort;
                tcpPort.RemoteAddress = _lynxIpAddress;
                // The encoding chosen through LynxCodeSet is handed to the port as its encoder.
                tcpPort.Encoder = _codeSet;
            }
            base.Save();
        }

        #endregion

        #region LoadClockOptions

        protected override void LoadClockOptions(ResultTv timingDevice)
        {
            var tcpPort = timingDevice.Port as TcpClientPort;
            if (tcpPort != null)
            {
                // Fields are set directly, so no change notifications are raised while loading. If
                // the port is not a TCP client, the fields keep their defaults: a null address,
                // port 0 and no encoding.
                _lynxIpAddress = tcpPort.RemoteAddress;
                _lynxPort = tcpPort.RemotePort;
                _codeSet = tcpPort.Encoder;
            }
        }

        #endregion
        
        #region Fields
        private Encoding _codeSet;
        private string _lynxIpAddress;
        private int _lynxPort;
        
        #endregion
    }
}
