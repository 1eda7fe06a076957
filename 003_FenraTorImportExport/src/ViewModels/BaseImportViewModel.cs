/*
 * Checks a DataTable of imported rows shown in a dialog, and saves the rows through one database
 * context once no row has an error. When the dialog opens, an "error" column is added. Each row is
 * then checked column by column through the subclass's ValidateValue, and unique columns are
 * checked across all rows. Each later cell edit repeats both checks. The "error" column holds the
 * message shown to the user, while RowError drives DataTable.HasErrors, which enables
 * AcceptCommand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Resources;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.ImportExport.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.ViewModels
{
   public abstract class BaseImportViewModel : ViewModel, IDialogAware
   {
      #region CommandImplementation

      /// <summary>
      /// Re-runs the same checks as on opening, then makes AcceptCommand re-query HasErrors so the
      /// accept button reflects the result.
      /// </summary>
      private void ExecuteTest()
      {
         foreach (DataRow row in DataTable.Rows.Cast<DataRow>())
         {
            ValidateRow(row);
         }

         ValidateUniqueness();
         AcceptCommand.RaiseCanExecuteChanged();
      }

      /// <summary>
      /// SaveChanges is called once after every row has been passed to SaveRow, so SaveRow should
      /// only stage changes. The success message is formatted with the row count, and the dialog
      /// then closes with OK.
      /// </summary>
      protected virtual void ExecuteSave()
      {
         using (var context = AppContext.GetDbContext())
         {
            foreach (DataRow row in DataTable.Rows.Cast<DataRow>())
            {
               SaveRow(context, row);
            }

            context.SaveChanges();
         }
         
         DialogService.ShowNotification(string.Format(ResourceManager.GetString("SaveSuccessMessage"), DataTable.Rows.Count),
            ResourceManager.GetString("SaveSuccessTitle"),
            FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage.Information);

         RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
      }

      #endregion CommandImplementation

      #region ValidationImplementation

      private void DataTableOnColumnChanged(object sender, DataColumnChangeEventArgs args)
      {
         // SetError writes this column, which raises ColumnChanged again; returning here keeps
         // that write from restarting validation.
         if (args.Column.ColumnName == "error")
         {
            return;
         }
         
         ValidateRow(args.Row);

         // An edit can create or remove a duplicate in other rows, so uniqueness is rechecked over
         // the whole table.
         ValidateUniqueness();

         AcceptCommand.RaiseCanExecuteChanged();
      }

      /// <summary>
      /// Runs the table-wide check only for a cell in a unique column, and skips an empty value in
      /// a nullable column, since such values may repeat.
      /// </summary>
      protected virtual void ValidateUniqueness(DataRow row, DataColumn column)
      {
         if (!column.Unique)
         {
            return;
         }

         if (column.AllowDBNull && string.IsNullOrEmpty(row[column] as string))
         {
            return;
         }

         ValidateUniqueness();
      }

      /// <summary>
      /// Clears stale duplicate marks, then flags every row that shares a non-empty value in a
      /// unique column. For example, two rows both holding "A12" each get the DuplicateValueError
      /// message. Each row is compared with all rows, so the cost grows with the square of the row
      /// count for each unique column.
      /// </summary>
      protected virtual void ValidateUniqueness()
      {
         List<DataRow> rows = DataTable.Rows.Cast<DataRow>().ToList();
         
         // remove all previous errors
         IEnumerable<DataRow> previousErrorRows = rows.Where(x => x.RowError == RowUniqueErrorValue);
         // Rows still carrying the duplicate marker are revalidated first, so a row whose duplicate
         // was edited away loses the marker but keeps its own field error.
         foreach (DataRow row in previousErrorRows)
         {
            ValidateRow(row);
         }
         
         // check duplicates
         foreach (DataColumn uniqueColumn in DataTable.Columns.Cast<DataColumn>().Where(x => x.Unique))
         {
            foreach (DataRow row in rows)
            {
               if (uniqueColumn.AllowDBNull && string.IsNullOrEmpty(row[uniqueColumn] as string))
               {
                  // nullable and empty, can be duplicated
                  continue;
               }

               string value = (string)row[uniqueColumn];

               List<DataRow> matchingRows = rows.Where(x => (x[uniqueColumn] as string) == value).ToList();

               if (matchingRows.Count() > 1)
               {
                  // duplicates
                  foreach (DataRow matchingRow in matchingRows)
                  {
                     string error = string.Format(ResourceManager.GetString("DuplicateValueError"), uniqueColumn.ColumnName, value);

                     SetError(matchingRow, error);
                     // SetError has just set RowError to the message. Replacing it with the marker
                     // lets the next run find this row, while the "error" column keeps the
                     // readable text and HasErrors stays true.
                     matchingRow.RowError = RowUniqueErrorValue;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Records only the first non-empty ValidateValue result; a row with no failing column has
      /// its errors cleared. DBNull and non-string cells are passed as null, and the "error" column
      /// is passed too.
      /// </summary>
      protected virtual void ValidateRow(DataRow row)
      {
         foreach (DataColumn column in DataTable.Columns.Cast<DataColumn>())
         {
            string error = string.Empty;

            string value = row[column] != DBNull.Value ? row[column] as string : null;

            error = ValidateValue(column.ColumnName, value, row);

            if (error != string.Empty)
            {
               SetError(row, error);

               return;
            }
         }
         
         SetError(row, string.Empty);
      }

      /// <summary>
      /// An empty message clears every error on the row so HasErrors can turn false; any other
      /// message becomes RowError.
      /// </summary>
      protected void SetError(DataRow row, string error)
      {
         row.SetField<string>("error", error);

         if (error == string.Empty)
         {
            row.ClearErrors();
         }
         else
         {
            row.RowError = error;
         }
      }

      /// <summary>
      /// Used by ValidateDateTime: whitespace is tolerated and a date without an offset is read as
      /// local time.
      /// </summary>
      protected static DateTimeStyles DateParsingStyles =
         DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite |
         DateTimeStyles.AssumeLocal;

      protected static string RowUniqueErrorValue = "UniqueError";

      #endregion ValidationImplementation

      /// <summary>
      /// DBNull, empty and whitespace-only cells become null, and other text is trimmed, so "  Ann
      /// " becomes "Ann".
      /// </summary>
      protected string TransformToString(object value)
      {
         if (value == DBNull.Value)
         {
            return null;
         }

         if (string.IsNullOrWhiteSpace((string) value))
         {
            return null;
         }

         return ((string)value).Trim();
      }
      /// <summary>
      /// Parses with NumberStyles.Number in the current culture, so "1,234" gives 1234 where the
      /// comma groups digits. Text that int.Parse rejects throws, so the cell should first pass
      /// ValidateNumber.
      /// </summary>
      protected int? TransformToInteger(object value)
      {
         if (value == DBNull.Value || string.IsNullOrWhiteSpace((string)value))
         {
            return null;
         }
            
         return int.Parse((string) value, NumberStyles.Number, CultureInfo.CurrentCulture);
      }

      /// <summary>
      /// Length is measured on the untrimmed text: with maxLength 3, "abcd" fails. Blank text
      /// passes only when not required.
      /// </summary>
      protected string ValidateString(string columnName, int maxLength, string value, bool isRequired = true)
      {
         if (string.IsNullOrWhiteSpace(value) && !isRequired)
         {
            return string.Empty;
         }

         if (string.IsNullOrWhiteSpace(value) && isRequired)
         {
            return string.Format(ResourceManager.GetString("FieldIsRequiredError"), columnName);
         }

         if (value.Length > maxLength)
         {
            return string.Format(ResourceManager.GetString("FieldMaxlengthError"), columnName, maxLength);
         }

         return string.Empty;
      }

      /// <summary>
      /// The default bounds span the whole decimal range, so only the format is checked. With min
      /// 0, "-1" parses and then fails the minimum check.
      /// </summary>
      protected string ValidateNumber(string columnName, string value, decimal min = decimal.MinValue, decimal max = decimal.MaxValue, bool isRequired = true)
      {
         if (string.IsNullOrWhiteSpace(value) && !isRequired)
         {
            return string.Empty;
         }

         if (string.IsNullOrWhiteSpace(value) && isRequired)
         {
            return string.Format(ResourceManager.GetString("FieldIsRequiredError"), columnName);
         }

         if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var number))
         {
            return string.Format(ResourceManager.GetString("InvalidNumberFormatError"), columnName, value);
         }

         if (number < min)
         {
            return string.Format(ResourceManager.GetString("FieldNumberMinimumError"), columnName, min);
         }

         if (number > max)
         {
            return string.Format(ResourceManager.GetString("FieldNumberMaximumError"), columnName, max);
         }
         
         return string.Empty;
      }

      protected string ValidateDateTime(string columnName, string value, bool isRequired = true)
      {
         if (string.IsNullOrWhiteSpace(value) && !isRequired)
         {
            return string.Empty;
         }

         if (string.IsNullOrWhiteSpace(value) && isRequired)
         {
            return string.Format(ResourceManager.GetString("FieldIsRequiredError"), columnName);
         }

         if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateParsingStyles, out var dateTime))
         {
            return string.Format(ResourceManager.GetString("InvalidDateTimeFormatError"), columnName, value);
         }

         return string.Empty;
      }

      /// <summary>
      /// The value is upper-cased before lookup, so choices must be upper case: with {"M", "F"},
      /// "m" passes.
      /// </summary>
      protected string ValidateChoices(string columnName, string value, string[] choices, bool isRequired = true)
      {
         if (string.IsNullOrWhiteSpace(value) && !isRequired)
         {
            return string.Empty;
         }

         if (string.IsNullOrWhiteSpace(value) && isRequired)
         {
            return string.Format(ResourceManager.GetString("FieldIsRequiredError"), columnName);
         }

         if (!choices.Contains(value.ToUpper()))
         {
            return string.Format(ResourceManager.GetString("InvalidChoiceError"), columnName, value, string.Join(", ", choices));
         }

         return string.Empty;
      }

      #region Implementation_of_IDialogAware

      public bool CanCloseDialog()
      {
         return true;
      }
      
      public void OnDialogClosed()
      {
      }

      public string Title { get; private set; }

      public DataTable DataTable { get; private set; }
      public DataView DataTableView => DataTable.DefaultView;

      public DelegateCommand AcceptCommand { get; }

      public DelegateCommand TestCommand { get; }

      public event Action<IDialogResult> RequestClose;

      public void OnDialogOpened(IDialogParameters parameters)
      {
         Title = parameters.GetValue<string>("title");

         DataTable = parameters.GetValue<DataTable>("dataTable");
         // The column must exist before any validation because SetError writes to it. Add throws
         // if the table already has a column named "error".
         DataTable.Columns.Add("error");

         DataTable.ColumnChanged += DataTableOnColumnChanged;

         foreach (DataRow row in DataTable.Rows.Cast<DataRow>())
         {
            ValidateRow(row);
         }

         ValidateUniqueness();
      }

      #endregion Implementation_of_IDialogAware

      #region Constructor
      protected BaseImportViewModel(IFenraTorContext appContext, IDialogService dialogService)
      {
         AppContext = appContext;
         DialogService = dialogService;

         // Accept stays disabled while any row holds an error; its state is re-queried only where
         // RaiseCanExecuteChanged is called.
         AcceptCommand = new DelegateCommand(ExecuteSave, () => !DataTable.HasErrors);

         TestCommand = new DelegateCommand(ExecuteTest);
      }

      #endregion Constructor
      
      #region Base_ViewModel_constructor
      protected readonly IFenraTorContext AppContext;
      protected readonly IDialogService DialogService;

      protected readonly ResourceManager ResourceManager = new ResourceManager(typeof(Strings));
      #endregion Base_ViewModel_constructor

      #region ContentOverrides

      protected abstract void SaveRow(IDbContext context, DataRow row);

      /// <summary>
      /// Returns an empty string for a valid cell and a message otherwise.
      /// </summary>
      protected abstract string ValidateValue(string columnName, string value, DataRow row);
      #endregion ContentOverrides
   }
}
