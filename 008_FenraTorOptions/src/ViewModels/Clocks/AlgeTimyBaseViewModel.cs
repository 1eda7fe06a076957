/*
 * Base for the Alge Timy option dialogs. Loading closes the device port and wraps each device
 * input in an editable row, bound through Inputs. A nested validation rule runs on row edits and
 * flags rows that share a channel, and those flags decide whether Save is enabled. Save copies the
 * rows and the priority onto the device and reinitializes it. The dialog stays open when the port
 * is busy or the port throws.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Port.Concrete.Protocols.Optical;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Options.Resources.I18N;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;
namespace FenraTor.Options.ViewModels.Clocks
{
    public abstract class AlgeTimyBaseViewModel : BaseClockViewModel<AlgeTimy>
    {
        private readonly List<EditableTriggerInput<AlgeInput, Channel>> _inputs = new List<EditableTriggerInput<AlgeInput, Channel>>();

        protected AlgeTimyBaseViewModel(IDialogService dialogService) : base(dialogService)
        {
        }

        public ListCollectionView Inputs { get; private set; }

        protected override bool CanExecuteSave()
        {
            return _inputs.All(x => x.IsValid);
        }

        /// <summary>
        /// This does not call base.Save. It copies the edited inputs and the priority onto the
        /// device first, so that Initialize sees them, and then runs the same notify-and-close
        /// steps.
        /// </summary>
        protected override void Save()
        {
            try
            {
                // Clearing first leaves the device with exactly the edited rows, in list order.
                TimingDevice.Inputs.Clear();
                TimingDevice.Priority = _clockPriority;

                foreach (var input in _inputs)
                {
                    TimingDevice.Inputs.Add(input.Input);
                }

                if (TimingDevice.Initialize())
                {
                    DialogService.ShowNotification(Rm.GetString("ClockOptionInitSuccess_Message"), Rm.GetString("Success"), MessageBoxImage.Information);
                }
                else
                {
                    DialogService.ShowNotification(Rm.GetString("ClockOptionInitFailed_Message"), Rm.GetString("Failure"), MessageBoxImage.Information);
                }

                CloseDialog(ButtonResult.OK);
            }
            catch (UnauthorizedAccessException)
            {
                // Both catch branches skip CloseDialog, so the dialog stays open for another
                // attempt.
                DialogService.ShowNotification(Rm.GetString("ComportInUse_Message"), "Notification", MessageBoxImage.Error);
            }
            catch (IOPortException ex)
            {
                DialogService.ShowNotification(ex.Message, "Notification", MessageBoxImage.Error);
            }
        }

        public TriggerInputValidationRule GetValidationRule()
        {
            return new TriggerInputValidationRule(this);
        }

        protected override void LoadClockOptions(AlgeTimy timingDevice)
        {
            // The port stays closed while the dialog is open. Cancel reopens it when the device
            // is running.
            timingDevice.Port.Close();

            foreach (var algeInput in timingDevice.Inputs)
            {
                _inputs.Add(new EditableTriggerInput<AlgeInput, Channel>(algeInput));
            }

            // Inputs raises no change notification of its own. The base class refreshes all
            // bindings after LoadClockOptions returns.
            Inputs = new ListCollectionView(_inputs);
        }

        public class TriggerInputValidationRule : ValidationRule
        {
            private readonly AlgeTimyBaseViewModel _viewModel;

            public TriggerInputValidationRule(AlgeTimyBaseViewModel viewModel) : base(ValidationStep.UpdatedValue, true)
            {
                _viewModel = viewModel;
            }

            public override ValidationResult Validate(object value, CultureInfo cultureInfo)
            {
                // Only a row-level binding group holding one item is checked; anything else
                // passes.
                if (!(value is BindingGroup bindingGroup) || bindingGroup.Items.Count != 1)
                {
                    return ValidationResult.ValidResult;
                }

                var input = (value as BindingGroup).Items[0] as EditableTriggerInput<AlgeInput, Channel>;
                var validationResult = new ValidationResult(true, null);

                // Example: rows A and B both on channel 1 give a count of 2, so the edited row
                // fails. Only the edited row is flagged here.
                if (_viewModel._inputs.Count(x => x.Channel == input.Channel) > 1)
                {
                    validationResult = new ValidationResult(false, "Channel can only be assigned once");
                }

                input.IsValid = validationResult.IsValid;
                // This clears stale flags. If A and B were both on channel 1 with B flagged,
                // moving A to channel 2 leaves B alone on channel 1, so B becomes valid again.
                foreach (var other in _viewModel._inputs.Where(x => x != input && !x.IsValid))
                {
                    if (_viewModel._inputs.Count(x => x.Channel == other.Channel) == 1)
                    {
                        other.IsValid = true;
                    }
                }
                // Row validity may have changed, so the Save button queries CanExecuteSave again.
                _viewModel.SaveCommand.RaiseCanExecuteChanged();

                return validationResult;
            }
        }
    }
}
