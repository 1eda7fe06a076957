/*
 * Turns spreadsheet competitor rows into skaters and event competitors. GetDataTable gives the
 * column layout that the menu's reader fills. ValidateValue checks each cell by its column name.
 * SaveRow writes an accepted row into the given database context: it reuses a skater found by ISU
 * ID and a competitor found by event and start number, and adds new ones otherwise. The lookup
 * sets for country, region and ISU ID checks are built when the view model is created.
 */
using System.Data;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure.Interfaces;
using System.Linq;
using FenraTor.Infrastructure;
using Prism.Services.Dialogs;
using FenraTor.DAL.Entities;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FenraTor.ImportExport.ViewModels
{
    public class ImportCompetitorsViewModel : BaseImportViewModel
    {
        #region Properties

        public ImportCompetitorsViewModel(IFenraTorContext appContext, IDialogService dialogService) : base(appContext, dialogService)
        {
        }

        /// <summary>
        /// The pattern needs "SS", three word characters, a 1 or 2, a day 00 to 31, a month 01 to
        /// 12, a year 1900 to 2099 and two more digits; for example "SSABC11503199801" splits as
        /// SS, ABC, 1, 15, 03, 1998, 01.
        /// </summary>
        private readonly Regex _isuRegex = new Regex(@"(SS)(\w{3})(1|2)([012][0-9]|3[01])(0[1-9]|1[012])(19\d{2}|20\d{2})(\d{2})", RegexOptions.Compiled);
        private readonly IEnumerable<string> _validCountryCodes = Country.All().Select(x => x.Code);
        private readonly IEnumerable<string> _validRegionCodes = Region.All().Select(x => x.Identifier);



        #endregion

        #region Methods

        /// <summary>
        /// Each column name must equal a header cell after that cell is lowercased and trimmed,
        /// because ReadFile rejects a sheet that lacks any of these names.
        /// </summary>
        public static DataTable GetDataTable()
        {
            var dataTable = new DataTable(@"competitorData");
            dataTable.Columns.AddRange(new[] {
                new DataColumn(@"cnr"),
                new DataColumn(@"firstname"),
                new DataColumn(@"lastname"),
                new DataColumn(@"gender"),
                new DataColumn(@"birthdate"),
                new DataColumn(@"country"),
                new DataColumn(@"region"),
                new DataColumn(@"isuid"),
                new DataColumn(@"club"),
                new DataColumn(@"teamsponsor"),
                new DataColumn(@"city") });

            return dataTable;
        }

        protected override void SaveRow(IDbContext context, DataRow row)
        {
            // A non-blank ISU ID that matches a stored skater updates that skater, while a blank
            // or unmatched one adds a new skater, so each import of a row without an ISU ID adds
            // another skater.
            Skater skater = null;
            // A row added in the grid holds DBNull in the cells left empty, which reads as null.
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
            // ToUpper lets "f" and "m" map as well; any other value leaves Gender as it already
            // was.
            switch (((string)row[@"gender"]).ToUpper())
            {
                case "F": skater.Gender = Genders.Female; break;
                case "M": skater.Gender = Genders.Male; break;
            }
            skater.Country = new Country((string)row[@"country"]);
            skater.BirthDate = string.IsNullOrWhiteSpace(row[@"birthdate"] as string) ? (DateTime?)null : DateTime.Parse((string)row[@"birthdate"]);

            var regionValue = TransformToString(row[@"region"]);
            // The region is stored as country and region joined by an underscore and uppercased,
            // so "nl" and "nh" give "NL_NH", the same key that ValidateRegion looks up; a blank
            // region gives an empty Region.
            skater.Region = !string.IsNullOrWhiteSpace(regionValue) ? new Region($"{row[@"country"]}_{row[@"region"]}".ToUpper()) : new Region();

            skater.ISUID = TransformToString(row[@"isuid"]);
            skater.Club = TransformToString(row[@"club"]);
            skater.TeamSponsor = TransformToString(row[@"teamsponsor"]);
            skater.City = TransformToString(row[@"city"]);

            // The competitor is keyed by the selected event and the start number; if number 12
            // already exists in the event, that record is kept and only pointed at this row's
            // skater.
            var cnr = Convert.ToInt32(row[@"cnr"]);
            IndividualCompetitor competitor = null;
            competitor = context.Set<IndividualCompetitor>().FirstOrDefault(x => x.EventId == AppContext.SelectedEvent.EventId && x.CNR == cnr);

            if (competitor == null)
            {
                competitor = new IndividualCompetitor { CNR = cnr, EventId = AppContext.SelectedEvent.EventId };
                context.Set<IndividualCompetitor>().Add(competitor);
            }
            competitor.Skater = skater;
        }

        /// <summary>
        /// Returns an empty string for a valid cell and a message otherwise; the "error" column
        /// gets no check, and a column without a case throws.
        /// </summary>
        protected override string ValidateValue(string columnName, string value, DataRow row)
        {
            switch (columnName)
            {
                case @"cnr": return ValidateNumber(columnName, value);
                case @"firstname": return ValidateString(columnName, 64, value, true);
                case @"lastname": return ValidateString(columnName, 64, value, true);
                case @"gender": return ValidateChoices(columnName, value, new[] { "M", "F" }, true);
                case @"birthdate": return ValidateDateTime(columnName, value, false);
                case @"country": return ValidateCountry(value);
                // The region check reads the row's country cell because region codes are only
                // defined per country.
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

        private string ValidateCountry(string value)
        {
            // Matches exactly against the known codes, so case must agree.
            if (!_validCountryCodes.Contains(value))
                return string.Format(ResourceManager.GetString(@"InvalidCountryCodeError"), @"Country", value);

            return string.Empty;
        }

        private string ValidateRegion(string country, string region)
        {
            // A blank region is accepted; a region without a country gets its own error; otherwise
            // the uppercased "country_region" key must be a known identifier.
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
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            if (_isuRegex.IsMatch(value))
                return string.Empty;

            return string.Format(ResourceManager.GetString(@"InvalidIsuIdError"), value);
        }
        #endregion
    }
}
