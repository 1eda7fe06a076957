/*
 * Saves the pulse log workbook that the view model raises through SaveToFile to an .xlsx path the
 * user picks. The view subscribes in its view-model constructor, and each raise shows a save
 * dialog; cancelling skips the save.
 */
namespace FenraTor.ImportExport.Views
{
    using GemBox.Spreadsheet;
    using Microsoft.Win32;
    using System.Resources;
    using System.Windows.Controls;
    using Resources.I18N;
    using ViewModels;

    public partial class ExportPulseLogView : UserControl
    {
        private readonly ResourceManager _resourceManager = new ResourceManager(typeof(Strings));

        public ExportPulseLogView()
        {
            this.InitializeComponent();
        }

        public ExportPulseLogView(ExportPulseLogViewModel viewModel)
            : this()
        {
            this.DataContext = viewModel;

            viewModel.SaveToFile += this.SaveToFileOnRaised;
        }
        
        /// <summary>
        /// Direct cast: throws if DataContext holds another type.
        /// </summary>
        public ExportPulseLogViewModel ViewModel => (ExportPulseLogViewModel)this.DataContext;

        /// <summary>
        /// GemBox picks the output format from the file name's extension, which the filter limits
        /// to .xlsx.
        /// </summary>
        private void SaveToFileOnRaised(ExcelFile file)
        {
            var saveCsvFileDialog = this.GetSaveExcelFileDialog();

            if (saveCsvFileDialog.ShowDialog().GetValueOrDefault())
            {
                file.Save(saveCsvFileDialog.FileName);
            }
        }

        private SaveFileDialog GetSaveExcelFileDialog()
        {
            // The title comes from the open-file resource string, not a save-specific one.
            var saveCsvFileDialog = new SaveFileDialog()
            {
                Title = this._resourceManager.GetString(
                    nameof(Strings.OpenExcelFileDialog_Title)),
                Filter = $"{this._resourceManager.GetString(nameof(Strings.ExcelFileDialogFilterName))}" +
                         $"|*.xlsx",
            };

            return saveCsvFileDialog;
        }
    }
}
