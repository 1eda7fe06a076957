/*
 * Shared base for PelvaNor importer editors: it holds editable copies of the device's transponder
 * loops and allows saving when every copy is valid. On Save it replaces the device loops with the
 * edited ones before the base save.
 */
using System.ComponentModel;
using System.Linq;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.Protocols.Transponder.PelvaNor;
using FenraTor.Options.ViewModels.Support;

namespace FenraTor.Options.ViewModels.Clocks
{
    public abstract class PelvaNorBaseViewModel : BaseClockViewModel<PelvaNorImporter>
    {
        protected PelvaNorBaseViewModel(IDialogService dialogService) 
            : base(dialogService)
        {
            Loops = new BindingList<EditableTransponderLoop>();
            // Lets a bound view add new loop rows to the list.
            Loops.AllowNew = true;
        }
  
        #region LoadClockOptions

        protected override void LoadClockOptions(PelvaNorImporter timingDevice)
        {
            foreach (var loop in timingDevice.Loops)
                Loops.Add(new EditableTransponderLoop(loop));
        }

        #endregion

        #region Save / CanSave

        protected override bool CanExecuteSave()
        {
            var loops = Loops;
            if (loops == null)
                return true;
            // An empty list counts as all valid.
            return Loops.All(x => x.IsValid);
        }

        protected override void Save()
        {
            TimingDevice.Loops.Clear();
            // Rebuilt from the editable copies in list order, so rows added in the view are saved
            // too.
            TimingDevice.Loops.AddRange(Loops.Select(x => x.Loop));

            base.Save();
        }

        #endregion

        public BindingList<EditableTransponderLoop> Loops { get; }
    }
}
