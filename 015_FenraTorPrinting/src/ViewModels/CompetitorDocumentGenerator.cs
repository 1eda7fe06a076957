/*
 * Builds a competitor list document for the selected event by filling a Word template through
 * GemBox mail merge. The overrides form a query in stages: GetQueryable loads the event's
 * competitors with skater and age category, FilterQueryable narrows them by gender, and
 * OrderQueryable sorts them. MergeDocument turns the ordered results into CompetitorRow objects,
 * which are either flat or grouped into AgeGroupRow objects. GroupByCategory picks both the
 * template and the merge region, so the two always match. SelectOrderByField is Nr unless a caller
 * changes it before the query is ordered.
 */
using GemBox.Document;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Support;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels.Abstract;
using System.Data.Entity;
using System.IO;
using System.Linq.Expressions;
using System.Resources;

namespace FenraTor.Printing.ViewModels;

public sealed class CompetitorDocumentGenerator : BaseDocumentGenerator<IndividualCompetitor>
{
    public CompetitorDocumentGenerator(IAppContext appContext, PrintContext printContext) : base(appContext, printContext)
    {
        SelectOrderByField = CompetitorOrderByField.Nr;
    }

    #region BaseDocumentGenerator Members

    private string DocumentType => "Competitors";

    /// <summary>
    /// Any SelectedCategory other than Men gives "Women", even categories that FilterQueryable
    /// leaves unfiltered.
    /// </summary>
    public override string FileName => SelectedCategory is Categories.Men ? "Men" : "Women";
    /// <summary>
    /// The template picked here must contain the region that MergeDocument fills under the same
    /// flag: "AgeGroups" for the by-age-category template, "Competitors" otherwise.
    /// </summary>
    protected override string TemplateName => GroupByCategory ? "event_competitors_by_age_category.docx" : "event_competitors.docx";
    public override string OutputPath => PrintService.EventPath;

    protected override IQueryable<IndividualCompetitor> GetQueryable(IDbContext context)
    {
        return context.Set<IndividualCompetitor>()
                      .Include(x => x.Skater.AgeCategory)
                      .Where(x => x.EventId == AppContext.SelectedEvent.EventId);
    }

    protected override IQueryable<IndividualCompetitor> FilterQueryable(IDbContext context, IQueryable<IndividualCompetitor> queryable)
    {
        // Categories other than Men and Women fall through, so the queryable comes back unfiltered
        // with both genders.
        switch (SelectedCategory)
        {
            case Categories.Men:
                queryable = queryable.Where(x => x.Skater.GenderDbValue == "M");
                break;
            case Categories.Women:
                queryable = queryable.Where(x => x.Skater.GenderDbValue == "F");
                break;
        }

        return queryable;
    }

    protected override IOrderedQueryable<IndividualCompetitor> OrderQueryable(IDbContext context, IQueryable<IndividualCompetitor> queryable)
    {
        // The default arm sorts by CNR, which covers Nr and any other field value.
        IOrderedQueryable<IndividualCompetitor> value = SelectOrderByField switch
        {
            CompetitorOrderByField.FirstName => queryable.OrderBy(x => x.Skater.FirstName),
            CompetitorOrderByField.LastName => queryable.OrderBy(x => x.Skater.LastName),
            CompetitorOrderByField.Country => queryable.OrderBy(x => x.Skater.Country.Code),
            CompetitorOrderByField.BirthDate => queryable.OrderBy(x => x.Skater.BirthDate),
            _ => queryable.OrderBy(x => x.CNR)
        };

        return value;
    }

    protected override void MergeDocument(DocumentModel document, IDbContext context, IOrderedQueryable<IndividualCompetitor> queryable)
    {
        Event? evt = context.Set<Event>().FirstOrDefault(x => x.EventId == AppContext.SelectedEvent.EventId);
        // If the selected event is missing, the document is returned without any merge.
        if (evt is null)
        {
            return;
        }

        // For other categories the text is empty, so the title becomes the competitors label with
        // a trailing space.
        string categoryText = SelectedCategory switch
        {
            Categories.Men => ResourceManager.GetString("Print_Men")!,
            Categories.Women => ResourceManager.GetString("Print_Ladies")!,
            _ => ""
        };

        var printText = new
        {
            Title = $"{ResourceManager.GetString("Print_Competitors_Competitors")} {categoryText}".ToUpper()
        };

        var headingRow = new
        {
            HeadingNr = ResourceManager.GetString("Print_Competitors_Nr")!,
            HeadingName = ResourceManager.GetString("Print_Competitors_Name")!,
            HeadingCountry = evt.IsNational ? ResourceManager.GetString("Print_Competitors_Region")! : ResourceManager.GetString("Print_Competitors_Country")!,
            HeadingDateOfBirth = ResourceManager.GetString("Print_Competitors_DateOfBirth")!,
            HeadingAgeCategory = ResourceManager.GetString("Print_Competitors_AgeCategory")!
        };

        List<CompetitorRow> rows = [];

        foreach (IndividualCompetitor item in queryable.ToList())
        {
            string flagCode = CountryFlag.GetCode(item.Skater.Country.Code);

            using Stream? stream = PrintService.GetResourceStream("pack://application:,,,/FenraTor.Infrastructure;component/Resources/Flags/" + flagCode + ".png");
            // If no flag stream is found, Flag stays null for that row. The stream is disposed at
            // the end of each loop iteration.
            Picture? picture = stream is null ? null : new Picture(document, stream, PictureFormat.Png, 16, 16);

            // Name keeps the first name as given and uppercases the last name, so "Anna" with "de
            // Vries" becomes "Anna DE VRIES". A missing birth date gives "".
            rows.Add(new CompetitorRow
            {
                Nr = item.CNR,
                Name = item.Skater.FirstName + " " + item.Skater.LastName.ToUpper(),
                Country = evt.IsNational ? item.Skater.Region.Code : item.Skater.Country.Code,
                DateOfBirth = item.Skater.BirthDate?.ToString("dd-MM-yyyy") ?? "",
                AgeCategory = item.Skater.AgeCategoryCode ?? "",
                AgeCategoryName = item.Skater.AgeCategory?.Name,
                Club = item.Skater.Club,
                Flag = picture
            });
        }

        // Null age category codes have already become "", so they group together with empty codes
        // under the label "No Category". For example, codes "SEN", null and "" give two groups:
        // "SEN" with one competitor and "No Category" with two. The group name comes from the
        // first row in each group.
        var ageGroups = rows.GroupBy(x => x.AgeCategory)
                            .Select(x => new AgeGroupRow
                            {
                                AgeGroupCode = string.IsNullOrEmpty(x.Key)
                                    ? "No Category" 
                                    : x.Key,

                                AgeGroupName = x.FirstOrDefault()?.AgeCategoryName,
                                Competitors = x.ToList()
                            });

        var numberOfCompetitors = rows.Count;
        // This runs the query against the database a second time and applies Distinct in memory to
        // the loaded Country values.
        var numberOfCountries = queryable.Select(x => x.Skater.Country).ToList().Distinct().Count();

        var statsRow = new
        {
            NumberOfCompetitors = ResourceManager.GetString("Print_Competitors_NumberOfCompetitors") + ": " + numberOfCompetitors.ToString(),
            NumberOfCountries = ResourceManager.GetString("Print_Competitors_NumberOfCountries") + ": " + numberOfCountries.ToString()
        };

        document.MailMerge.Execute(BuildSkateEvent(evt));
        document.MailMerge.Execute(printText);

        // Only one of the two row collections is merged, matching the template chosen by
        // TemplateName.
        if (!GroupByCategory)
        {
            document.MailMerge.Execute(rows, "Competitors");
        }
        else
        {
            document.MailMerge.Execute(ageGroups,"AgeGroups");
        }

        document.MailMerge.Execute(headingRow);

        document.MailMerge.Execute(statsRow);
    }
    #endregion

    internal class CompetitorRow
    {
        public int Nr { get; set; }
        public string Name { get; set; }
        public string Country { get; set; }
        public string DateOfBirth { get; set; }
        public string AgeCategory { get; set; } 
        public string? AgeCategoryName { get; set; } 
        public string Club { get; set; }
        public Picture? Flag { get; set; }
    }

    internal class AgeGroupRow
    {
        public string? AgeGroupName { get; set; }
        public string AgeGroupCode { get; set; }
        /// <summary>
        /// Defaults to an empty list. The grouping in MergeDocument replaces it with each group's
        /// rows.
        /// </summary>
        public IList<CompetitorRow> Competitors { get; set; } = new List<CompetitorRow>();
    }

    /// <summary>
    /// The constructor sets this to Nr.
    /// </summary>
    public CompetitorOrderByField SelectOrderByField;
}
