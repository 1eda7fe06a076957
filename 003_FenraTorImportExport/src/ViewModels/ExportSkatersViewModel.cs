/*
 * Exports every skater in the database to an Excel workbook, with one bold header row of lowercase
 * field names and one row per skater. Save opens a context, builds the workbook, raises SaveToFile
 * with it and then asks the dialog to close with OK. The title comes from the "title" dialog
 * parameter.
 */
using System;
using GemBox.Spreadsheet;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.ViewModels
{
    public class ExportSkatersViewModel : ViewModel, IDialogAware
    {
        private readonly IFenraTorContext _appContext;

        public event Action<ExcelFile> SaveToFile;

        public ExportSkatersViewModel(IFenraTorContext appContext)
        {
            _appContext = appContext;
            // Has no can-execute predicate, so the command is always enabled.
            SaveCommand = new DelegateCommand(Save);
        }

        public DelegateCommand SaveCommand { get;}
        
        private void Save()
        {
            using (var context = _appContext.GetDbContext())
            {
                var excel = GenerateSkaterExport(context);
                SaveToFile?.Invoke(excel);
                // The close request follows the SaveToFile handlers, after they have received the
                // workbook.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
        }
        
        /// <summary>
        /// Header names sit in row 0, and each skater goes into the next row starting at row 1.
        /// </summary>
        private ExcelFile GenerateSkaterExport(IDbContext context)
        {
            var excel = new ExcelFile();
            var worksheet = excel.Worksheets.Add("SkaterExport");
            worksheet.Rows[0].Style.Font.Weight = ExcelFont.BoldWeight;
            worksheet.Cells[0, 0].Value = "isuid";
            worksheet.Cells[0, 1].Value = "firstname";
            worksheet.Cells[0, 2].Value = "lastname";
            worksheet.Cells[0, 3].Value = "gender";
            worksheet.Cells[0, 4].Value = "birthdate";
            worksheet.Cells[0, 5].Value = "country";
            worksheet.Cells[0, 6].Value = "region";
            worksheet.Cells[0, 7].Value = "category";
            worksheet.Cells[0, 8].Value = "club";
            worksheet.Cells[0, 9].Value = "teamsponsor";
            worksheet.Cells[0, 10].Value = "city";

            var row = 1;
            // Reads the whole Skater set while the context opened in Save is still alive, in
            // whatever order the query returns it.
            foreach (var skater in context.Set<Skater>())
            {
                worksheet.Cells[row, 0].Value = skater.ISUID;
                // Null text fields are written as empty strings. ISUID and BirthDate are written
                // as they are.
                worksheet.Cells[row, 1].Value = skater.FirstName ?? "";
                worksheet.Cells[row, 2].Value = skater.LastName ?? "";
                worksheet.Cells[row, 3].Value = skater.GenderDbValue ?? "";
                worksheet.Cells[row, 4].Value = skater.BirthDate;
                // A skater with no Country or Region gets an empty code cell.
                worksheet.Cells[row, 5].Value = skater.Country?.Code ?? "";
                worksheet.Cells[row, 6].Value = skater.Region?.Code ?? "";
                worksheet.Cells[row, 7].Value = skater.AgeCategoryCode ?? "";
                worksheet.Cells[row, 8].Value = skater.Club ?? "";
                worksheet.Cells[row, 9].Value = skater.TeamSponsor ?? "";
                worksheet.Cells[row, 10].Value = skater.City ?? "";

                row++;
            }
            
            return excel;
        }


        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("title");
        }

        public string Title { get; private set; }
        public event Action<IDialogResult> RequestClose;
    }
}
