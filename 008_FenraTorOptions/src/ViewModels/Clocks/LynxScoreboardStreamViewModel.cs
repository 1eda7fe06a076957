/*
 * Edits a scoreboard-stream device reached over a TCP client connection: the remote address, the
 * remote port and the time offset. Load closes the current connection and copies the values
 * through the properties. Save writes them back to the port and the device before the base save.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class LynxScoreboardStreamViewModel : BaseClockViewModel<ScoreboardStream> 
    {
        private string _address;
        /// <summary>
        /// Default remote port, kept when the device port is not a TCP client.
        /// </summary>
        private int _port = 8025;
        private decimal _offset;

        #region Constructor

        public LynxScoreboardStreamViewModel(IDialogService dialogService)
            : base(dialogService) 
        { }

        #endregion

        #region Properties

        public int Port
        {
            get { return _port; }
            // Prism runs the callback only when the value actually changes, so Save is re-checked
            // on each real edit.
            set { SetProperty<int>(ref _port, value, () => { SaveCommand.RaiseCanExecuteChanged(); }); }
        }

        public decimal Offset
        {
            get { return _offset; }
            set { SetProperty<decimal>(ref _offset, value, () => { SaveCommand.RaiseCanExecuteChanged(); }); }
        }

        public string Address
        {
            get { return _address; }
            set { SetProperty<string>(ref _address, value, () => { SaveCommand.RaiseCanExecuteChanged(); }); }
        }

        #endregion

        #region Save / CanSave

        protected override void Save()
        {
            var tcpPort = TimingDevice.Port as TcpClientPort;
            if(tcpPort != null)
            {
                tcpPort.RemoteAddress = _address;
                tcpPort.RemotePort = Port;
            }

            TimingDevice.Offset = Offset;
            base.Save();
        }

        protected override bool CanExecuteSave()
        {
            // Needs a non-empty address and a positive port; port 0 or a negative number blocks
            // saving.
            return !string.IsNullOrEmpty(_address) && _port > 0;
        }

        #endregion

        #region LoadClockOptions

        protected override void LoadClockOptions(ScoreboardStream timingDevice)
        {
            var tcpPort = TimingDevice.Port as TcpClientPort;
            if(tcpPort != null)
            {
                TimingDevice.Port.Close();
                // Loading goes through the properties, so each changed value notifies the view and
                // re-checks Save.
                Address = tcpPort.RemoteAddress;
                Port = tcpPort.RemotePort;
            }
            Offset = TimingDevice.Offset;
        }

        #endregion
    }
}
