/*
 * Turns spreadsheet rows into skater records, with no event involved. GetDataTable gives the
 * column layout that the menu's reader fills; ISU ID is unique and nullable, and there is an extra
 * age-category column. ValidateValue checks each cell by column name, and SaveRow updates a skater
 * found by ISU ID or adds a new one. Category codes are loaded from the database the first time a
 * category is validated and kept for the life of the view model.
 */
using System.Data;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System;
using FenraTor.Infrastructure.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using FenraTor.Infrastructure;
using System.Text.RegularExpressions;

namespace FenraTor.ImportExport.ViewModels
{
    public class ImportSkatersViewModel : BaseImportViewModel
    {
        #region Properties

        public ImportSkatersViewModel(IFenraTorContext appContext, IDialogService dialogService) : base(appContext, dialogService)
        {
        }

        public static DataTable GetDataTable()
        {
            var dataTable = new DataTable(@"skaterData");
            dataTable.Columns.AddRange(new[] {
                new DataColumn(@"isuid") { AllowDBNull = true, Unique = true },
                new DataColumn(@"firstname"),
                new DataColumn(@"lastname"),
                new DataColumn(@"gender"),
                new DataColumn(@"birthdate"),
                new DataColumn(@"country"),
                new DataColumn(@"region"),
                new DataColumn(@"category") { AllowDBNull = true },
                new DataColumn(@"club"),
                new DataColumn(@"teamsponsor"),
                new DataColumn(@"city") });

            return dataTable;
        }
        /// <summary>
        /// Stays null until ValidateCategory first runs, then holds every stored age category code.
        /// </summary>
        private HashSet<string> _validCategories;
        /// <summary>
        /// The pattern needs "SS", three uppercase letters, a 1 or 2, a day 00 to 31, a month 01 to
        /// 12, a year 1900 to 2099 and two more digits, for example "SSABC11503199801".
        /// </summary>
        private readonly Regex _isuRegex = new Regex(@"(SS)([A-Z]{3})(1|2)([012][0-9]|3[01])(0[1-9]|1[012])(19\d{2}|20\d{2})(\d{2})", RegexOptions.Compiled);
        private readonly IEnumerable<string> _validCountryCodes = Country.All().Select(x => x.Code);
        private readonly IEnumerable<string> _validRegionCodes = Region.All().Select(x => x.Identifier);


        #endregion

        #region Methods

        protected override void SaveRow(IDbContext context, DataRow row)
        {
            Skater skater = null;
            // A non-blank ISU ID that matches a stored skater updates that skater; otherwise a new
            // skater is added, so rows without ISU IDs always create new ones.
            var isuId = row[@"isuid"] as string;
            if (!string.IsNullOrWhiteSpace(isuId))
                skater = context.Set<Skater>().FirstOrDefault(x => x.ISUID == isuId);

            if (skater == null)
            {
                skater = new Skater();
                context.Set<Skater>().Add(skater);
            }
            skater.FirstName = ((string)row[@"firstname"]).Trim();
            skater.LastName = ((string)row[@"lastname"]).Trim();

            // Cyrillic "М" is a different character from Latin "M", so each alphabet needs its own
            // case; after ToUpper, any other value leaves Gender unchanged.
            switch (((string)row[@"gender"]).ToUpper())
            {
                case "F": skater.Gender = Genders.Female; break;
                case "Ж": skater.Gender = Genders.Female; break;
                case "М": skater.Gender = Genders.Male; break;
                case "M": skater.Gender = Genders.Male; break;
            }

            skater.AgeCategoryCode = TransformToString(row[@"category"]);
            skater.Country = new Country((string)row[@"country"]);
            // Parses with the current culture and the base class's parsing styles, matching the
            // current-culture text that ReadData writes for date cells.
            skater.BirthDate = string.IsNullOrWhiteSpace(row[@"birthdate"] as string)
                ? (DateTime?)null
                : DateTime.Parse((string)row[@"birthdate"], CultureInfo.CurrentCulture, DateParsingStyles);

            var regionValue = TransformToString(row[@"region"]);
            // Stores the uppercased "country_region" key, so "nl" and "nh" become "NL_NH", as
            // ValidateRegion expects; a blank region gives an empty Region.
            skater.Region = !string.IsNullOrWhiteSpace(regionValue) ? new Region($"{row[@"country"]}_{row[@"region"]}".ToUpper()) : new Region();

            skater.ISUID = TransformToString(row[@"isuid"]);
            skater.Club = TransformToString(row[@"club"]);
            skater.TeamSponsor = TransformToString(row[@"teamsponsor"]);
            skater.City = TransformToString(row[@"city"]);
        }

        /// <summary>
        /// Returns an empty string for a valid cell and a message otherwise; the "error" column
        /// gets no check, and any other column without a case throws.
        /// </summary>
        protected override string ValidateValue(string columnName, string value, DataRow row)
        {
            switch (columnName)
            {
                case @"firstname": return ValidateString(columnName, 64, value, true);
                case @"lastname": return ValidateString(columnName, 64, value, true);
                // The accepted letters match the cases in SaveRow's gender switch, Latin and
                // Cyrillic.
                case @"gender": return ValidateChoices(columnName, value, new[] { "M", "F", "М", "Ж" }, true);
                case @"birthdate": return ValidateDateTime(columnName, value, false);
                case @"country": return ValidateCountry(value);
                case @"category": return ValidateCategory(value);
                case @"region": return ValidateRegion((string)row[@"country"], value);
                case @"isuid": return ValidateIsuId(value);
                case @"club": return ValidateString(columnName, 64, value, false);
                case @"teamsponsor": return ValidateString(columnName, 64, value, false);
                case @"city": return ValidateString(columnName, 64, value, false);
                case @"error": return string.Empty;
                default:
                    throw new NotImplementedException(@"No validation method for field: " + columnName);
            }
        }

        private string ValidateCategory(string value)
        {
            // The codes are loaded once, through a context that is disposed right after the query;
            // this happens on the first call even if that value is blank.
            if (_validCategories == null)
            {
                using (IDbContext context = AppContext.GetDbContext())
                    _validCategories = context.Set<AgeCategory>().Select(x => x.Code).ToHashSet();
            }


            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // HashSet lookup with the default comparer, so a code must match in case too.
            if (!_validCategories.Contains(value))
                return string.Format(ResourceManager.GetString(@"InvalidCategoryCodeError"), @"Category", value);

            return string.Empty;
        }

        private string ValidateCountry(string value)
        {
            if (!_validCountryCodes.Contains(value))
                return string.Format(ResourceManager.GetString(@"InvalidCountryCodeError"), @"Country", value);

            return string.Empty;
        }

        /// <summary>
        /// A blank region passes; a region without a country gets its own error; otherwise the
        /// uppercased "country_region" key must be a known region identifier.
        /// </summary>
        private string ValidateRegion(string country, string region)
        {
            if (string.IsNullOrWhiteSpace(region))
                return string.Empty;

            if (string.IsNullOrWhiteSpace(country))
                return ResourceManager.GetString(@"CountryRequiredForRegionsError");

            if (!_validRegionCodes.Contains((country + @"_" + region).ToUpper()))
                return string.Format(ResourceManager.GetString(@"InvalidRegionCodeError"), @"Region", region);

            return string.Empty;
        }

        private string ValidateIsuId(string value)
        {
            // A blank ISU ID is allowed, and SaveRow then treats the row as a new skater.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            if (!_isuRegex.IsMatch(value))
                return string.Format(ResourceManager.GetString(@"InvalidIsuIdError"), value);

            return string.Empty;
        }
        #endregion
    }
}
