/*
 * Import view model for age categories: it defines the expected table columns, validates each cell
 * and writes each row into an age category entity. SaveRow updates the category whose code matches
 * case-insensitively, or adds one with the code in upper case. ValidateValue chooses a check per
 * column, and both age columns share one check that also compares the minimum with the maximum.
 */
using System;
using System.Data;
using System.Linq;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.ImportExport.ViewModels
{
    public class ImportAgeCategoriesViewModel : BaseImportViewModel
    {
        public ImportAgeCategoriesViewModel(IFenraTorContext appContext, IDialogService dialogService)
            : base(appContext, dialogService)
        {
        }

        /// <summary>
        /// Columns are code (unique within the table), name, and two age columns that may hold
        /// nulls.
        /// </summary>
        public static DataTable GetDataTable()
        {
            var table = new DataTable("ageCategoryData");
            table.Columns.AddRange(new[]
            {
                new DataColumn("code") { Unique = true },
                new DataColumn("name"),
                new DataColumn("minage") { AllowDBNull = true },
                new DataColumn("maxage") { AllowDBNull = true }
            });

            return table;
        }

        /// <summary>
        /// A code such as "u12" finds an existing "U12"; if none matches, a new category is added
        /// with the code in upper case. Name and ages are then overwritten on the found or new
        /// entity alike.
        /// </summary>
        protected override void SaveRow(IDbContext context, DataRow row)
        {
            FenraTor.DAL.Entities.AgeCategory ageCategory = null;

            var code = (string)row["code"];
            ageCategory = context.Set<FenraTor.DAL.Entities.AgeCategory>().FirstOrDefault(x => x.Code.ToUpper() == code.ToUpper());

            if (ageCategory == null)
            {
                ageCategory = (new FenraTor.DAL.Entities.AgeCategory { Code = code.ToUpper() });
                context.Set<FenraTor.DAL.Entities.AgeCategory>().Add(ageCategory);
            }

            ageCategory.Name = this.TransformToString(row["name"]);
            ageCategory.MinAge = this.TransformToInteger(row["minage"]);
            ageCategory.MaxAge = this.TransformToInteger(row["maxage"]);
        }

        protected override string ValidateValue(string columnName, string value, DataRow row)
        {
            switch (columnName)
            {
                case "code":
                    return this.ValidateString(columnName, 4, value, true);
                case "name":
                    return this.ValidateString(columnName, 64, value, true);
                case "minage":
                case "maxage":
                    return this.ValidateMinMaxAge(columnName, value, row);
                // The "error" column passes without checks; any column not listed throws.
                case "error":
                    return String.Empty;
                default:
                    throw new NotImplementedException("No validation method for field: " + columnName);

            }
        }

        /// <summary>
        /// Each age first goes through ValidateNumber with bounds 0 and 120, and a non-empty result
        /// is returned as is. Only when checking minage, and only if maxage passes an unbounded
        /// ValidateNumber check, are the two compared: minage 18 with maxage 12 returns the
        /// InvalidMinMaxAgeError text, while 12 and 18 pass. Comparing only on minage keeps a bad
        /// pair to a single error.
        /// </summary>
        private string ValidateMinMaxAge(String columnName, string value, DataRow row)
        {
            var result = this.ValidateNumber(columnName, value, 0, 120, false);

            if (!String.IsNullOrWhiteSpace(result))
                return result;

            if (columnName == "minage" && String.IsNullOrEmpty(this.ValidateNumber("maxage", row["maxage"] as string, decimal.MinValue, decimal.MaxValue, true)))
            {
                var minAge = TransformToInteger(value);
                var maxAge = TransformToInteger(row["maxage"]);
                if (maxAge.HasValue && minAge.HasValue)
                {
                    if (minAge > maxAge)
                        return ResourceManager.GetString("InvalidMinMaxAgeError");
                }
            }

            return String.Empty;
        }
    }
}
