/*
 * Shows WPF dialogs to pick a transponder Excel file to import or a path to export to, with titles
 * and filter names read through a ResourceManager. Each method returns the chosen path, or null
 * when the user cancels.
 */
using Microsoft.Win32;
using FenraTor.ImportExport.Resources.I18N;
using System.Resources;

namespace FenraTor.ImportExport.Services;

/// <summary>WPF file dialogs for the transponder command.</summary>
public sealed class TransponderFileDialogs : ITransponderFileDialogs
{
    private readonly ResourceManager _strings = new(typeof(Resources.I18N.Strings));

    /// <inheritdoc />
    public string? Open()
    {
        var dialog = new OpenFileDialog
        {
            Title = _strings.GetString("TransponderImportTitle")!,
            Filter = _strings.GetString("ExcelFileDialogFilterName") + "|*.xls;*.xlsx",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as confirmation.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <inheritdoc />
    public string? Save()
    {
        var dialog = new SaveFileDialog
        {
            Title = _strings.GetString("TransponderExportTitle")!,
            FileName = "Transponders.xlsx",
            DefaultExt = ".xlsx",
            Filter = _strings.GetString("ExcelFileDialogFilterName") + "|*.xlsx",
            AddExtension = true,
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
