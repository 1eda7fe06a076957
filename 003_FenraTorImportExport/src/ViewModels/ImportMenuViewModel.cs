/*
 * Drives the import menu. Each command either opens a dialog directly, or first loads an Excel
 * file into the column layout of the matching import view model and hands that table to its
 * dialog. ReadFile takes the active worksheet and maps header text to column indexes. It rejects
 * the file if a required column is absent, and otherwise copies every later row as strings.
 * Commands that need a selected event or API settings are re-evaluated when the application
 * context reports a change to those properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Resources;
using FenraTor.DAL.Entities;
using GemBox.Spreadsheet;
using FenraTor.ImportExport.Resources.I18N;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure;
using ViewModel = FenraTor.Infrastructure.ViewModel;
using Prism.Commands;
using FenraTor.Infrastructure.Interfaces;

using FenraTor.Infrastructure.Services;
using FenraTor.Infrastructure.Controls.MessageBox;
using Newtonsoft.Json;

namespace FenraTor.ImportExport.ViewModels
{
    using MessageBoxImage = Infrastructure.Controls.MessageBox.MessageBoxImage;

    public class ImportMenuViewModel : ViewModel
    {
        #region Properties

        public DelegateCommand TransponderImportCommand { get; }
        public DelegateCommand OpenOnlineExampleFiles { get; }
        public DelegateCommand OpenApiImportCommand { get; }
        public DelegateCommand CompetitorImportCommand { get; }
        public DelegateCommand AgeCategoryImportCommand { get; }
        public DelegateCommand SkaterImportCommand { get; }
        public DelegateCommand ScgImportCommand { get; }
        public DelegateCommand OpenVitesseImportEventCommand { get; }
        public DelegateCommand OpenVitesseImportStartListCommand { get; }
        public bool EnableScgImport
        {
            // The view is told to re-read this from the SelectedEvent branch of the constructor's
            // handler.
            get { return _appContext.ScgConnectionString != null && _appContext.SelectedEvent != null; }
        }

        public bool EnableApiImport
        {
            get { return _appContext.HasApiLicense; }
        }
        /// <summary>
        /// Reads the I18N Strings resources for dialog titles and error messages.
        /// </summary>
        private readonly ResourceManager _resourceManager = new ResourceManager(typeof(Strings));
        private readonly IFenraTorContext _appContext;
        private readonly IDialogService _dialogService;

        #endregion

        #region Events

        public event Action<Func<string>> RequestFile;

        #endregion

        #region Methods

        public ImportMenuViewModel(IFenraTorContext appContext, IDialogService dialogService, ITransponderTransferService transponderTransfer)
        {
            // This command is created before the context subscription; the other commands are
            // created after it.
            TransponderImportCommand = new DelegateCommand(async () => await transponderTransfer.ImportAsync());

            _appContext = appContext;
            _dialogService = dialogService;
            // The handler uses ?. because it is registered before most commands are assigned
            // below; a change raised in between would otherwise hit null.
            _appContext.PropertyChanged += new PropertyChangedEventHandler((sender, args) =>
            {
                if (args.PropertyName == nameof(_appContext.SelectedEvent))
                {
                    RaisePropertyChanged(nameof(EnableScgImport));
                    OpenVitesseImportEventCommand?.RaiseCanExecuteChanged();
                    OpenVitesseImportStartListCommand?.RaiseCanExecuteChanged();
                    CompetitorImportCommand?.RaiseCanExecuteChanged();
                }
                if (args.PropertyName == nameof(_appContext.ApiKey) || args.PropertyName == nameof(_appContext.ApiServerHost))
                {
                    OpenApiImportCommand?.RaiseCanExecuteChanged();
                }
            });

            OpenOnlineExampleFiles = new DelegateCommand(() =>
            {
                ShellLauncher.Open("http://docs.example/import_export/");
            });
            // Enabled only when both the API key and the server host are non-blank; the handler
            // above re-evaluates it when either changes.
            OpenApiImportCommand = new DelegateCommand(ExecuteApiImport, () => !string.IsNullOrWhiteSpace(_appContext.ApiKey) && !string.IsNullOrWhiteSpace(_appContext.ApiServerHost));
            OpenVitesseImportEventCommand = new DelegateCommand(ExecuteVitesseImportEvent, () => _appContext.SelectedEvent != null);
            OpenVitesseImportStartListCommand = new DelegateCommand(ExecuteVitesseImportStartList, () => _appContext.SelectedEvent != null);
            // Needs a selected event because the competitor import's SaveRow attaches each
            // competitor to that event.
            CompetitorImportCommand = new DelegateCommand(ExecuteCompetitorImport, () => _appContext.SelectedEvent != null);
            AgeCategoryImportCommand = new DelegateCommand(ExecuteAgeCategoryImport);
            SkaterImportCommand = new DelegateCommand(ExecuteSkatersImport);
            ScgImportCommand = new DelegateCommand(ExecuteScgImport);

        }

        private void ExecuteCompetitorImport()
        {
            // A cancelled file dialog, with a null or empty path, ends the command silently; a
            // failed ReadFile has already shown its own notification.
            string file = _dialogService.ShowExcelFileDialog();
            if (string.IsNullOrEmpty(file))
                return;

            DataTable table = ImportCompetitorsViewModel.GetDataTable();
            if (!ReadFile(table, file))
                return;

            // The dialog is named after the view model type and receives the filled table under
            // "dataTable".
            _dialogService.ShowDialog(nameof(ImportCompetitorsViewModel), new DialogParameters
            {
                { "title", _resourceManager.GetString("ImportCompetitorsWindow_Title") },
                { "dataTable", table }
            }, null);
        }

        private void ExecuteAgeCategoryImport()
        {
            string file = _dialogService.ShowExcelFileDialog();
            if (string.IsNullOrEmpty(file))
                return;

            DataTable table = ImportAgeCategoriesViewModel.GetDataTable();
            if (!ReadFile(table, file))
                return;

            _dialogService.ShowDialog(nameof(ImportAgeCategoriesViewModel), new DialogParameters
            {
                { "title", _resourceManager.GetString("ImportAgeCategoryWindow_Title") },
                { "dataTable", table }
            }, null);
        }

        private void ExecuteSkatersImport()
        {
            string file = _dialogService.ShowExcelFileDialog();
            if (string.IsNullOrEmpty(file))
                return;

            DataTable table = ImportSkatersViewModel.GetDataTable();
            if (!ReadFile(table, file))
                return;

            _dialogService.ShowDialog(nameof(ImportSkatersViewModel), new DialogParameters
            {
                { "title", _resourceManager.GetString("ImportSkatersWindow_Title") },
                { "dataTable", table }
            }, null);
        }

        private void ExecuteScgImport()
        {
            // No table is loaded for this import; the dialog gets only its title.
            _dialogService.ShowDialog(nameof(ImportScgViewModel), new DialogParameters
            {
                { "title", _resourceManager.GetString("ImportScgWindow_Title") }
            }, null);
        }

        private void ExecuteApiImport()
        {

            // Uses Show rather than ShowDialog, so the API import window is not modal.
            _dialogService.Show(nameof(ImportApiViewModel), new DialogParameters
            {
                { "title", _resourceManager.GetString("ImportApiWindow_Title") }
            }, null);


        }

        private void ExecuteVitesseImportEvent()
        {
            // The result callback is empty, so whatever the dialog returns is ignored.
            _dialogService.ShowDialog(nameof(ImportVitesseEventViewModel), new DialogParameters(), result => { });

        }

        private void ExecuteVitesseImportStartList()
        {
            _dialogService.ShowDialog(nameof(ImportVitesseStartListViewModel), new DialogParameters(), result => { });

        }


        /// <summary>
        /// Returns false after showing an error if the sheet has no rows, or if its first row lacks
        /// a header for any table column; extra sheet columns are ignored. A competitor sheet
        /// without a "cnr" header, for example, reports "cnr" and loads nothing.
        /// </summary>
        internal bool ReadFile(DataTable dataTable, string file)
        {
            var sheet = ExcelFile.Load(file).Worksheets.ActiveWorksheet;
            var titleRow = sheet.Rows.FirstOrDefault();
            if (titleRow == null)
            {
                _dialogService.ShowNotification(
                    _resourceManager.GetString("NoDataError_Message"),
                    _resourceManager.GetString("NoDataError_Title"),
                    MessageBoxImage.Error);
                return false;
            }

            Dictionary<string, int> columns = GetColumnOrder(dataTable, titleRow);

            //check missed columns
            var keys = columns.Keys.Select(key => key).ToList();
            // The table's column names minus those found in the header gives the missing ones.
            var extraColumns = dataTable.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToList().Except(keys).ToList();
            if (extraColumns.Any())
            {
                _dialogService.ShowNotification(
                    string.Format(_resourceManager.GetString("NoHeaderRowError_Message"), string.Join(", ", extraColumns)),
                    _resourceManager.GetString("NoHeaderRowError_Title"),
                    MessageBoxImage.Error);
                return false;
            }

            ReadData(columns, sheet, dataTable);

            return true;
        }

        private void ReadData(Dictionary<string, int> columnIndex, ExcelWorksheet sheet, DataTable table)
        {
            // The table goes into a DataSet with EnforceConstraints off so that loaded rows cannot
            // break a constraint, such as the skater table's unique isuid, where several blank
            // cells all become empty strings.
            var set = new DataSet();
            set.Tables.Add(table);
            set.EnforceConstraints = false;

            // Row 0 is the header, so data starts at 1; every row the sheet counts is added, blank
            // ones included.
            for (int i = 1; i < sheet.Rows.Count; i++)
            {
                ExcelRow rowSrc = sheet.Rows[i];
                DataRow rowDest = table.NewRow();
                foreach (DataColumn column in table.Columns.Cast<DataColumn>())
                {
                    // Every table column has an index here, because ReadFile returns before this
                    // call when one is missing.
                    ExcelCell cell = rowSrc.Cells[columnIndex[column.ColumnName]];

                    // Dates are written as text in the current culture, the same culture the
                    // import view models use to parse birth dates.
                    if (cell.ValueType == CellValueType.DateTime && cell.Value != null)
                        rowDest.SetField(column.ColumnName, cell.DateTimeValue.ToString(CultureInfo.CurrentCulture));
                    else
                        rowDest.SetField(column.ColumnName, cell.Value != null ? cell.StringValue : string.Empty);
                }
                table.Rows.Add(rowDest);
            }

        }

        private Dictionary<string, int> GetColumnOrder(DataTable table, ExcelRow titleRow)
        {
            // Each non-empty header cell is lowercased and trimmed, so " FirstName " maps to
            // "firstname"; if two cells match one column, the later one in AllocatedCells order
            // overwrites the earlier.
            var result = new Dictionary<string, int>();
            foreach (DataColumn column in table.Columns.Cast<DataColumn>())
                foreach (ExcelCell cell in titleRow.AllocatedCells)
                    if (cell.Value != null)
                        if (cell.StringValue.ToLower().Trim() == column.ColumnName)
                            result[column.ColumnName] = cell.Column.Index;

            return result;
        }

        #endregion
    }
}
