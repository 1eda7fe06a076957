/*
 * Generic base for clock option dialogs shown through the Prism dialog service. OnDialogOpened
 * takes the title and device from the dialog parameters, copies the device priority, lets the
 * subclass load its options and then refreshes all bindings and the Save state. Save initializes
 * the device, reports the result and closes with OK. Cancel and OnDialogClosed reopen the port of
 * a running device.
 */
using System;
using System.Resources;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Port.Abstract;
using FenraTor.Port.Concrete.IO.Exceptions;
using FenraTor.Options.Resources.I18N;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor.Options.ViewModels.Clocks
{
    public abstract class BaseClockViewModel<T> : BindableBase, IDialogAware
        where T : ITimingDevice
    {
        private string _title;
        protected readonly IDialogService DialogService;
        /// <summary>
        /// Null until OnDialogOpened, so members that touch it need the dialog to be open.
        /// </summary>
        protected T TimingDevice;
        /// <summary>
        /// Backing field of ClockPriority, which subclasses read directly when saving.
        /// </summary>
        protected int _clockPriority;
        public DelegateCommand SaveCommand { get; }
        public DelegateCommand CancelCommand { get; }
        protected readonly ResourceManager Rm = new ResourceManager(typeof(Strings));

        protected BaseClockViewModel(IDialogService dialogService)
        {
            DialogService = dialogService;
            SaveCommand = new DelegateCommand(Save, CanExecuteSave);
            CancelCommand = new DelegateCommand(Cancel);
        }

        public virtual int ClockPriority
        {
            get { return _clockPriority; }
            set
            {
                // The callback runs only when the value changes, and writes it straight through to
                // the device.
                SetProperty(ref _clockPriority, value, () =>
                {
                    TimingDevice.Priority = _clockPriority;
                });
            }
        }

        protected virtual void Cancel()
        {
            // The port is reopened only when the device is running. Subclasses may have
            // closed it in LoadClockOptions.
            if (TimingDevice.Status == ClockStatus.Running)
            {
                TimingDevice.Port?.Open();
            }
            CloseDialog(ButtonResult.Cancel);
        }

        protected virtual void Save()
        {
            try
            {
                // A false result still closes the dialog with OK, after the failure notice.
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
                // Both catch branches skip CloseDialog, so the dialog stays open and the user can
                // retry.
                DialogService.ShowNotification(Rm.GetString("ComportInUse_Message"), "Notification", MessageBoxImage.Error);
            }
            catch (IOPortException e)
            {
                DialogService.ShowNotification(e.Message, "Notification", MessageBoxImage.Error);
            }
        }

        protected abstract bool CanExecuteSave();
        public virtual bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// With a null port, Port?.IsOpen is null, and null == false is false, so nothing is
        /// opened. When Cancel has already reopened the port, IsOpen is true and Open is not called
        /// again.
        /// </summary>
        public virtual void OnDialogClosed()
        {
            // Closing with the window's X skips Cancel, so the port closed in LoadClockOptions is
            // reopened here as well.
            if (TimingDevice.Status == ClockStatus.Running && TimingDevice.Port?.IsOpen == false)
            {
                TimingDevice.Port.Open();
            }
        }

        protected abstract void LoadClockOptions(T timingDevice);
        public event Action<IDialogResult> RequestClose;

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("title");
            TimingDevice = parameters.GetValue<T>("timingDevice");
            // This goes through the setter, whose callback writes the same value back to the
            // device. A priority of 0 matches the field's default, so no callback runs then.
            ClockPriority = TimingDevice.Priority;
            LoadClockOptions(TimingDevice);
            // The view was bound before the device arrived; many options are loaded into fields.
            RaisePropertyChanged(string.Empty);
            // CanExecuteSave depends on the device and the loaded options, which did not exist
            // when the command was first evaluated.
            SaveCommand.RaiseCanExecuteChanged();
        }

        public string Title
        {
            get { return _title; }
            private set { SetProperty(ref _title, value); }
        }

        public void CloseDialog(ButtonResult result)
        {
            // The dialog host subscribes to RequestClose; with no subscriber, nothing closes.
            RequestClose?.Invoke(new DialogResult(result));
        }
    }
}
