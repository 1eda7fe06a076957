/*
 * Loads the selected event with its track once, at construction, and exposes upper-cased strings
 * for the scoreboard header. Title, date range, track, place and country are all read from the
 * loaded event and its track.
 */
using System;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard;

using System.Data.Entity;

public class EventInfoViewModel : ViewModel
{
    public EventInfoViewModel(IScoreboardAppContext appContext)
    {
        // With no selected event the constructor returns and Event stays null, so EventTitle
        // yields null.
        if (appContext.SelectedEvent == null)
        {
            return;
        }

        using (IDbContext dbContext = appContext.GetDbContext())
        {
            // Include loads Track in the same query, so the track getters don't need the context
            // after it is disposed; First throws if no event has that id.
            Event = dbContext.Set<Event>()
                .Include(x => x.Track)
                .First(x => x.EventId == appContext.SelectedEvent.EventId);
        }
    }

    private Event _event;
    public Event Event
    {
        get => _event;
        set
        {
            // The derived properties have no backing fields, so each one gets its own change
            // notification here for bindings to refresh.
            SetProperty(ref _event, value);
            RaisePropertyChanged(nameof(EventTitle));
            RaisePropertyChanged(nameof(EventDate));
            RaisePropertyChanged(nameof(TrackTitle));
            RaisePropertyChanged(nameof(EventPlace));
            RaisePropertyChanged(nameof(EventTrackAndPlace));
            RaisePropertyChanged(nameof(EventCountryName));
        }
    }

    public string EventTitle => Event?.Name.ToUpper();

    public string EventDate
    {
        get
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;

            // Across months or years both ends show day and short month, as "30 JUN - 2 JUL" plus
            // year; within one month only the end carries the full month, as "12 - 14 MARCH" plus
            // year.
            if (Event.Start.Month != Event.End.Month || Event.Start.Year != Event.End.Year)
            {
                return $"{Event.Start.ToString("d MMM", culture)} - {Event.End.ToString("d MMM yyyy", culture)}".ToUpper();
            }
            return $"{Event.Start.Day} - {Event.End.ToString("d MMMM yyyy", culture)}".ToUpper();
        }
    }

    public string TrackTitle => Event.Track.Name.ToUpper();

    public string EventPlace => Event.Track.Place.ToUpper();

    public string EventTrackAndPlace => $"{TrackTitle}, {EventPlace}";

    public string EventCountryName => Event.Track.Country.Name.ToUpper();
}
