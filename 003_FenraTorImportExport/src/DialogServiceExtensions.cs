namespace FenraTor.ImportExport
{
    using System.Resources;
    using Microsoft.Win32;
    using Prism.Services.Dialogs;
    using Resources.I18N;

    /// <summary>
    /// Extension methods for the <see cref="IDialogService"/>.
    /// </summary>
    internal static class DialogServiceExtensions
    {
        /// <summary>
        /// Shows a file dialog to select an Excel file.
        /// </summary>
        /// <param name="dialogService">The <see cref="IDialogService"/>.</param>
        /// <returns>The file path of the selected Excel file.
        /// Returns <c>null</c> if no file is selected.</returns>
        public static string? ShowExcelFileDialog(this IDialogService dialogService)
        {
            var resourceManager = new ResourceManager(typeof(Strings));

            // Only one existing .xls, .xlsx or .csv file can be chosen; the filter pairs each
            // localized name with its patterns, separated by "|".
            var openFileDialog = new OpenFileDialog()
            {
                Multiselect = false,
                ShowReadOnly = false,
                Title = resourceManager.GetString(nameof(Strings.OpenExcelFileDialog_Title)),
                Filter = $"{resourceManager.GetString(nameof(Strings.ExcelFileDialogFilterName))}|*.xls;*.xlsx|" +
                         $"{resourceManager.GetString(nameof(Strings.CSVFileDialogFilterName))}|*.csv",
                CheckFileExists = true,
                CheckPathExists = true
            };
            // ShowDialog returns a nullable bool, so cancel and close both give null here, not
            // just an explicit false.
            var filePath = openFileDialog.ShowDialog() == true ? openFileDialog.FileName : null;

            return filePath;
        }
    }
}
