/*
 * Builds the printed schedule for the selected event from its competitions by overriding the query
 * steps of BaseDocumentGenerator. GetQueryable selects the event's competitions, FilterQueryable
 * passes them through unchanged, and OrderQueryable sorts them by time and then schedule number.
 * MergeDocument groups the sorted competitions into days, builds the competition rows for each day
 * and looks up one referee per category. It then mail-merges the event, header, days, footer and
 * per-day competition tables into the "event_schedule.docx" template. The nested DayRow and
 * CompetitionRow classes are the string-only row shapes handed to the merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Text;
using GemBox.Document;
using GemBox.Document.MailMerging;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Printing.Support;
using FenraTor.Printing.ViewModels.Abstract;

namespace FenraTor.Printing.ViewModels;

public class ScheduleDocumentGenerator : BaseDocumentGenerator<Competition>
{
    public ScheduleDocumentGenerator(IAppContext appContext, PrintContext printContext) : base(appContext, printContext)
    {
    }

    public override string FileName => "Schedule";
    protected override string TemplateName => "event_schedule.docx";
    public override string OutputPath => PrintService.EventPath;

    protected override IQueryable<Competition> GetQueryable(IDbContext context)
    {
        // The event id is read when the query is built, and the null-forgiving operator assumes
        // AppContext.SelectedEvent is set.
        return context.Set<Competition>().Where(x => x.EventId == AppContext.SelectedEvent!.EventId);
    }

    protected override IQueryable<Competition> FilterQueryable(IDbContext context, IQueryable<Competition> queryable)
    {
        return queryable;
    }

    protected override IOrderedQueryable<Competition> OrderQueryable(IDbContext context, IQueryable<Competition> queryable)
    {
        // Competitions at the same time are ordered by schedule number, so the day grouping below
        // sees them in print order.
        return queryable.OrderBy(x => x.ScheduleTime).ThenBy(x => x.ScheduleNumber);
    }

    protected override void MergeDocument(DocumentModel document, IDbContext context, IOrderedQueryable<Competition> queryable)
    {
        // The event row is loaded separately to supply the event fields of the merge, and it stays
        // null if no event has that id.
        var skateEvent = context.Set<Event>().FirstOrDefault(x => x.EventId == AppContext.SelectedEvent!.EventId);

        // A missing resource string falls back to empty text here and in the column headers, so
        // these merges get no null values.
        var header = new
        {
            Header = (ResourceManager.GetString("Print_Schedule_Schedule") ?? "").ToUpper(),
        };
        
        var columnHeaders = new
        {
            Col_Nr = ResourceManager.GetString("Print_Schedule_Nr") ?? "",
            Col_Time = ResourceManager.GetString("Print_Schedule_Time") ?? "",
            Col_Distance = ResourceManager.GetString("Print_Schedule_Distance") ?? "",
            Col_Starter = ResourceManager.GetString("Print_Schedule_Starter") ?? "", 
        };
        
        // Holds the day rows in schedule order, and each row collects its own competitions.
        var days = new List<DayRow>();

        DateTime? prevDate = null;
        foreach (var competition in queryable.ToList())
        {
            // The list is time-ordered, so a new day starts whenever the day-of-month differs from
            // the last day row's. For example, 9:00 and 14:00 on the 3rd plus 10:00 on the 4th
            // give two rows, each keyed by the first time seen that day.
            if (competition.ScheduleTime.Day != prevDate?.Day)
            {
                prevDate = competition.ScheduleTime;
                days.Add(new DayRow{ Id = competition.ScheduleTime, Day = competition.ScheduleTime.ToLongDateString()});
            }
        }
        
        foreach (var day in days)
        {
            // Each day reruns the ordered query filtered on the day-of-month number only, so
            // inside a day the competitions keep their time and number order.
            foreach (var competition in queryable.Where(x => x.ScheduleTime.Day == day.Id.Day).ToList())
            {
                // The distance text is the competition's own ToString, and a missing starter
                // prints as empty text.
                day.Competitions.Add(new CompetitionRow
                {
                    Nr = competition.ScheduleNumber.ToString(),
                    Time = competition.ScheduleTime.ToString("HH:mm"),
                    Distance = competition.ToString()!,
                    Starter = competition.Starter?.ToString() ?? "",
                });
            }
        }
        
        // Each category's referee comes from the first competition in schedule order with category
        // value "M" or "F". If there is no such competition, or it has no referee, the text after
        // the colon is empty.
        var men = queryable.FirstOrDefault(x => x.CategoryDbValue == "M");
        var mensRefereeString = "";
        if (men is not null)
        {
            mensRefereeString = men.Referee?.ToString() ?? "";
        }
        
        var ladies = queryable.FirstOrDefault(x => x.CategoryDbValue == "F");
        var ladiesRefereeString = "";
        if (ladies is not null)
        {
            ladiesRefereeString = ladies.Referee?.ToString() ?? "";
        }

        // The day count comes from the built list and the competition count from a fresh count of
        // the query. String concatenation turns a missing resource into empty text, so two days
        // with no resource gives ": 2".
        var footer = new
        {
            NumberOfDays = ResourceManager.GetString("Print_Schedule_NumberOfDays") + ": " + days.Count,
            NumberOfCompetitions = ResourceManager.GetString("Print_Schedule_NumberOfCompetitions") + ": " + queryable.Count(),
            MensReferee = $"{ResourceManager.GetString("Print_Referee")} {ResourceManager.GetString("Print_Men")}: {mensRefereeString}",
            LadiesReferee = $"{ResourceManager.GetString("Print_Referee")} {ResourceManager.GetString("Print_Ladies")}: {ladiesRefereeString}",
        };

        // The event, header, days and footer are merged first. The competition tables come
        // afterwards, with one Execute per day in the same order as the Days rows.
        document.MailMerge.Execute(BuildSkateEvent(skateEvent));
        document.MailMerge.Execute(header);
        document.MailMerge.Execute(days, "Days");
        document.MailMerge.Execute(footer);
        // Each per-day competition merge is followed by a merge of the column headers.
        foreach (var day in days)
        {
            document.MailMerge.Execute(day.Competitions, "Competitions");
            document.MailMerge.Execute(columnHeaders);
        }
      
    }
    
    
    /// <summary>
    /// Represents one schedule day: Id is the first competition time seen on that day, and Day is
    /// its long date text for the template.
    /// </summary>
    internal class DayRow
    {
        public DateTime Id { get; set; }
        public string Day { get; set; }
        /// <summary>
        /// Declared as a field rather than a property and created empty, so MergeDocument can add
        /// rows directly.
        /// </summary>
        public List<CompetitionRow> Competitions = new();
    }
        
    internal class CompetitionRow
    {
        public string Nr { get; set; }
        public string Time { get; set; }
        public string Distance { get; set; }    
        public string Starter { get; set; }
    }
}
