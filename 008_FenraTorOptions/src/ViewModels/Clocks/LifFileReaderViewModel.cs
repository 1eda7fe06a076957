/*
 * Edits a LifFileReader device: the folder its file-reader port reads from and the time offset
 * applied by the device. Load copies both into fields, and Save writes them back before the base
 * save.
 */
using System.IO;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Port.Concrete.IO;
using FenraTor.Port.Concrete.Protocols.PhotoFinish.FinishLynx;

namespace FenraTor.Options.ViewModels.Clocks
{
    public class LifFileReaderViewModel : BaseClockViewModel<LifFileReader> 
    {
        private string _dataFolder;
        private decimal _offset;
        
        #region Constructor

        public LifFileReaderViewModel(IDialogService dialogService)
            : base(dialogService) 
        { }
        
        #endregion

        #region Properties

        public string DataFolder
        {
            get { return _dataFolder; }
            set
            {
                SetProperty<string>(ref _dataFolder, value);
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public decimal Offset
        {
            get { return _offset; }
            set
            {
                SetProperty<decimal>(ref _offset, value);
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Save / CanSave

        protected override bool CanExecuteSave()
        {
            // Saving is allowed only while the folder exists on disk; Directory.Exists returns
            // false for a null or empty path, so an unset folder blocks saving.
            return Directory.Exists(_dataFolder);
        }

        protected override void Save()
        {
            var fileReader = TimingDevice.Port as FileReader;
            if (fileReader != null)
            {
                fileReader.DataFolder = DataFolder;
            }

            // The offset is stored on the device even when its port is not a file reader.
            TimingDevice.Offset = Offset;
            
            base.Save();
        }

        #endregion

        #region LoadClockOptions

        protected override void LoadClockOptions(LifFileReader timingDevice)
        {
            var fileReader = timingDevice.Port as FileReader;
            if (fileReader != null)
            {
                // Fields are set directly, so loading raises no change notifications and no Save
                // re-check.
                _dataFolder = fileReader.DataFolder;
            }

            _offset = timingDevice.Offset;
        }
        #endregion
    }
}
