/*
 * Runs transponder inventory import and export between an Excel workbook and the inventory store,
 * with user dialogs at each step. Import asks for a file, parses and validates it off the UI
 * thread with TransponderWorkbook.Read, and rejects codes the store reports as duplicates. It then
 * asks for confirmation and replaces the whole inventory. Export reads the store and writes it
 * with TransponderWorkbook.Write. Both share a busy flag so only one transfer runs at a time, and
 * every failure ends in an error dialog rather than an exception.
 */
using System.IO;
using System.Resources;
using GemBox.Spreadsheet;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.ImportExport.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.Services;

public sealed class TransponderTransferService(
   ITransponderInventoryStore store,
   ITransponderFileDialogs files,
   IDialogService dialogs
) : ITransponderTransferService
{
   private readonly ITransponderInventoryStore _store = store;
   private readonly ITransponderFileDialogs _files = files;
   private readonly IDialogService _dialogs = dialogs;
   /// <summary>
   /// Set for the whole of an import or export; a call made meanwhile returns at once, and import
   /// then reports false.
   /// </summary>
   private bool _isBusy;
   private readonly ResourceManager _strings = new(typeof(Strings));

   public async Task<bool> ImportAsync()
   {
      if (_isBusy)
         return false;
      _isBusy = true;
      try
      {
         string? path = _files.Open();
         // A cancelled file dialog gives an empty path and ends the import quietly.
         if (string.IsNullOrEmpty(path))
            return false;
         // Each parsed row keeps its Excel row number so later errors can point at sheet rows.
         IReadOnlyList<TransponderWorkbookRow> rows = await Task.Run(() => TransponderWorkbook.Read(
            ExcelFile.Load(path)));
         var inventory = rows.Select(x => x.Transponder).ToArray();
         // The returned indexes point into inventory, which is built in the same order as rows, so
         // index i maps to rows[i].ExcelRow.
         var duplicates = await _store.FindDuplicateCodeIndexesAsync(inventory);
         if (duplicates.Count > 0)
         {
            await ErrorAsync(string.Format(_strings.GetString("TransponderDatabaseDuplicates")!,
               string.Join(", ", duplicates.Select(i => rows[i].ExcelRow))));
            return false;
         }
         string message = string.Format(_strings.GetString("TransponderReplaceWarning")!,
            Path.GetFileName(path), inventory.Length);
         // Only an explicit Yes goes on; closing or cancelling the dialog leaves the store
         // unchanged.
         if (await _dialogs.ShowConfirmationAsync(message,
            _strings.GetString("TransponderImportTitle"), MessageBoxImage.Warning,
            _strings.GetString("TransponderReplaceButton")) != ButtonResult.Yes)
            return false;
         await _store.ReplaceAsync(inventory);
         await _dialogs.ShowNotificationAsync(string.Format(
            _strings.GetString("TransponderImportSuccess")!, inventory.Length),
            _strings.GetString("TransponderImportTitle"), MessageBoxImage.Information);
         return true;
      }
      catch (TransponderWorkbookException ex)
      {
         // Row 0 marks header or whole-sheet errors and is shown with the header-row text. The
         // message key is built from the kind's name, e.g. TransponderErrorDuplicateId, and
         // receives the offending value. Only the first 30 errors are listed.
         string text = string.Join(Environment.NewLine, ex.Errors.Take(30).Select(x =>
            string.Format(_strings.GetString("TransponderValidationLine")!,
               x.ExcelRow == 0 ? _strings.GetString("TransponderHeaderRow") : x.ExcelRow.ToString(),
               string.Format(_strings.GetString("TransponderError" + x.Kind.ToString())!,
                  x.Value))));
         if (ex.Errors.Count > 30)
            text += Environment.NewLine + _strings.GetString("TransponderMoreErrors");
         await ErrorAsync(text);
         return false;
      }
      catch (Exception ex)
      {
         // Any other failure, including load errors from the file, is shown with its innermost
         // exception message.
         await ErrorAsync(string.Format(_strings.GetString("TransponderImportFailure")!,
            ex.GetBaseException().Message));
         return false;
      }
      finally
      {
         _isBusy = false;
      }
   }

   public async Task ExportAsync()
   {
      if (_isBusy)
         return;
      _isBusy = true;
      try
      {
         string? path = _files.Save();
         if (string.IsNullOrEmpty(path))
            return;
         var inventory = await _store.ReadAsync();
         // Building and saving the workbook run on a thread pool thread.
         await Task.Run(() => TransponderWorkbook.Write(inventory).Save(path));
      }
      catch (Exception ex)
      {
         await _dialogs.ShowNotificationAsync(string.Format(
            _strings.GetString("TransponderExportFailure")!, ex.GetBaseException().Message),
            _strings.GetString("TransponderExportTitle"), MessageBoxImage.Error);
      }
      finally
      {
         _isBusy = false;
      }
   }

   /// <summary>
   /// Import errors share the import title so all import messages look alike.
   /// </summary>
   private Task<ButtonResult> ErrorAsync(string message) => _dialogs.ShowNotificationAsync(
      message, _strings.GetString("TransponderImportTitle"), MessageBoxImage.Error);
}
