/*
 * Shows a competition schedule one day per page for the event selected in the app context. Each
 * NextPage call reloads the event and its competitions from a fresh database context, moves
 * SelectedDay to the next day that has competitions, wrapping to the first, and refills the bound
 * list with ScheduleRow items for that day. The constructor builds the collection view over that
 * list and loads the first page.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;
using System.Windows.Data;
using FenraTor.DAL.Entities;
using System.Globalization;
using Prism.Mvvm;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

public class ScheduleViewModel : ViewModel
{
    private readonly IScoreboardAppContext _appContext;

    public ScheduleViewModel(IScoreboardAppContext appContext)
    {
        _appContext = appContext;
        
        ScheduleItems = new BindingListCollectionView(_schedule);
        
        NextPage(true);
    }

    public ICollectionView ScheduleItems { get; }

    private readonly BindingList<ScheduleRow> _schedule = [];
    private DateTime _selectedDay;
    private string? _eventTitle;

    public DateTime SelectedDay
    {
        get => _selectedDay;
        set
        {
            SetProperty(ref _selectedDay, value);
            // The upper-cased date text depends on SelectedDay, so its binding is told to refresh
            // too.
            RaisePropertyChanged(nameof(SelectedDayDisplayValue));
        }
    }
    
    public string SelectedDayDisplayValue
    {
        get
        {
            return SelectedDay.ToString("D", CultureInfo.CurrentCulture).ToUpper();
        }
    }

    public string? EventTitle
    {
        get => _eventTitle;
        set => SetProperty(ref _eventTitle,  value);
    }

    public void NextPage(bool firstPage = false)
    {
        using var db = _appContext.GetDbContext();

        // With no selected event the page stays as it was.
        if (_appContext.SelectedEvent is null) return;
        var selectedEvent = db.Set<Event>()
            .Include(x => x.Competitions)
            .First(x => x.EventId == _appContext.SelectedEvent.EventId);

        EventTitle = selectedEvent.Name.ToUpper();

        var competitions = selectedEvent.Competitions
            .OrderBy(x => x.ScheduleTime)
            .ToList();
        
        // Min and Max throw on an event with no competitions, so such an event shows an empty
        // schedule.
        if (competitions.Count == 0)
        {
            _schedule.Clear();
            return;
        }
        var firstDay = competitions.Min(x => x.ScheduleTime);
        var lastDay = competitions.Max(x => x.ScheduleTime);
        // Paging example: competitions on days 1, 3 and 4. From day 1 the next call goes to 3,
        // then 4, then wraps to 1 because day 4 is not before the last day.
        if (firstPage)
        {
            // SelectedDay keeps the time of day of the competition it came from; the comparisons
            // use only the Date part.
            SelectedDay = firstDay;
        } 
        else if (SelectedDay.Date < lastDay.Date)
        {
            var nextCompetition = competitions.FirstOrDefault(x => x.ScheduleTime.Date > SelectedDay.Date);
            SelectedDay = nextCompetition?.ScheduleTime ?? firstDay;
        }
        else
        {
            SelectedDay = firstDay;
        }
        
        // Rows for the chosen day, kept in schedule-time order from the sort above.
        var rows = competitions.Where(x => x.ScheduleTime.Date == SelectedDay.Date)
            .ToList().Select(x => new ScheduleRow(x));
        _schedule.Clear();
        _schedule.AddRange(rows);
    }
}

internal class ScheduleRow : BindableBase
{
    public ScheduleRow(Competition competition)
    {
        CompetitionId = competition.CompetitionId;
        Name = competition.Name.ToUpper();
        Time = competition.ScheduleTime;
    }

    public int CompetitionId { get; set; }
    public string Name { get; set; } = null!;
    public DateTime Time { get; set; }
    public string TimeDisplayValue
    {
        get
        {
            // Short time pattern of the current culture.
            return Time.ToString("t", CultureInfo.CurrentCulture);
        }
    }
}
