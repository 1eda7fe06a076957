/*
 * Alge Timy options for a USB connection, adding nothing to the shared input editing and save
 * flow.
 */
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class AlgeTimyUsbViewModel : AlgeTimyBaseViewModel
    {
        public AlgeTimyUsbViewModel(IDialogService dialogService) : base(dialogService)
        {
        }
    }
}
