/*
 * Edits the local listening port of a PelvaNor importer whose port is a TCP server, writing the
 * value straight to the port rather than keeping a copy.
 */
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class PelvaNorTcpServerViewModel : PelvaNorBaseViewModel
    {
        #region Constructor

        public PelvaNorTcpServerViewModel(IDialogService dialogService) :
            base(dialogService)
        { }

        #endregion

        private TcpServerPort TcpPort => TimingDevice.Port as TcpServerPort;

        public int LocalPort
        {
            // Shows 0 when the device port is not a TCP server; writes are then ignored.
            get { return TcpPort?.LocalPort ?? 0;}
            set
            {
                if(TcpPort==null || TcpPort?.LocalPort == value)
                    return;
                if(TcpPort != null)
                    TcpPort.LocalPort = value;
                RaisePropertyChanged("LocalPort");
            }
        }
    }
}
