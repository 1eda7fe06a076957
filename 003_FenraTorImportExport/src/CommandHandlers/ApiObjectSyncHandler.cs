/*
 * Upserts data received from an external API into the Entity Framework model: events,
 * competitions, individual competitors, teams and officials. Each HandleAsync overload opens its
 * own context from the factory, looks up the parent record, matches existing rows on a natural
 * key, creates any that are missing and then overwrites their fields. Each overload returns the
 * number of entries written by SaveChangesAsync. Some calls depend on earlier ones: an event needs
 * its track to exist, competitions and competitor lists need the event, a team list needs the
 * event's competitors, and competitions look up officials by API id.
 */
using System.Data.Entity;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Commands;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.ImportExport.Models;

namespace FenraTor.ImportExport.CommandHandlers;

public partial class ApiObjectSyncHandler :
    IAppAsyncCommandHandler<SaveApiEventCommand>,
    IAppAsyncCommandHandler<SaveApiCompetitorListCommand>,
    IAppAsyncCommandHandler<SaveStartListCommand>,
    IAppAsyncCommandHandler<SaveTeamStartListCommand>,
    IAppAsyncCommandHandler<SaveApiOfficialsCommand>,
    IAppAsyncCommandHandler<SaveApiCompetitionCommand>,
    IAppAsyncCommandHandler<SaveApiTrackCommand>,
    IAppAsyncCommandHandler<SaveApiSkaterCommand>,
    IAppAsyncCommandHandler<SaveApiRecordListCommand>,
    IAppAsyncCommandHandler<SaveApiTeamRecordListCommand>,
    IAppAsyncCommandHandler<SaveApiTeamListCommand>,
    IAppAsyncCommandHandler<SaveApiIndividualResultsCommand>,
    IAppAsyncCommandHandler<SaveApiConditionsCommand>,
    IAppAsyncCommandHandler<SaveMsStartListCommand>,
    IAppAsyncCommandHandler<SaveApiMassStartResultsCommand>,
    IAppAsyncCommandHandler<SaveFinishPhotoListCommand>
{
    /// <summary>
    /// Contexts come from this factory and are disposed at the end of each call, so no tracked
    /// entities carry over from one command to the next.
    /// </summary>
    private readonly IDbContextFactory _db;

    public ApiObjectSyncHandler(IDbContextFactory db)
    {
        _db = db;
    }

    public async Task<int> HandleAsync(SaveApiCompetitionCommand command)
    {
        using var context = _db.GetDbContext();
        // Every event-scoped command is tied to the event by its ISU id. If no event has that id
        // the call throws before anything changes.
        var skatingEvent = await context.Set<Event>().FirstOrDefaultAsync(x => x.IsuId == command.IsuId);
        if (skatingEvent == null) throw new ArgumentException($"Event with isuId <{command.IsuId}> not found. You need to download/create an event first with this Id");

        // A competition is identified by its event plus its schedule number. A new one is attached
        // through the Event navigation property rather than by setting EventId.
        var competition = await context.Set<Competition>().FirstOrDefaultAsync(x => x.EventId == skatingEvent.EventId && x.ScheduleNumber == command.Competition.ScheduleNumber);
        if (competition == null)
        {
            competition = new Competition { ScheduleNumber = command.Competition.ScheduleNumber, Event = skatingEvent };
            context.Set<Competition>().Add(competition);
        }
        competition.Name = command.Competition.Title;
        // Codes other than M, F and X fall through, so the stored category is left as it was (or
        // at its default for a new competition).
        switch (command.Competition.Category)
        {
            case "M":
                competition.Category = Categories.Men;
                break;
            case "F":
                competition.Category = Categories.Women;
                break;
            case "X":
                competition.Category = Categories.Mixed;
                break;
        }
        competition.DistanceNumber = command.Competition.Number;
        competition.ScheduleNumber = command.Competition.ScheduleNumber;
        // ToLocalTime uses the server's time zone and treats an Unspecified kind as UTC, so the
        // stored schedule time depends on how the API value was parsed.
        competition.ScheduleTime = command.Competition.Start.ToLocalTime();
        competition.Distance = new Distance(command.Competition.FenraTorDistanceId);
        // As with category, an unknown division code leaves the current division unchanged.
        switch (command.Competition.Division)
        {
            case "A":
                competition.Division = Divisions.Division_A;
                break;
            case "B":
                competition.Division = Divisions.Division_B;
                break;
            case "J":
                competition.Division = Divisions.Junior;
                break;
            case "N":
                competition.Division = Divisions.NeoSenior;
                break;
        }
        // A null referee id keeps the current referee. An id with no matching Official makes
        // FirstOrDefaultAsync return null, which clears the referee; the starter below works the
        // same way.
        if (command.Competition.Referee != null)
            competition.Referee = await context.Set<Official>().FirstOrDefaultAsync(x => x.ApiId == command.Competition.Referee);
        if (command.Competition.Starter != null)
            competition.Starter = await context.Set<Official>().FirstOrDefaultAsync(x => x.ApiId == command.Competition.Starter);

        return await context.SaveChangesAsync();
    }

    public async Task<int> HandleAsync(SaveApiCompetitorListCommand command)
    {
        using var context = _db.GetDbContext();
        var skatingEvent = await context.Set<Event>().FirstOrDefaultAsync(x => x.IsuId == command.IsuId);
        if (skatingEvent == null) throw new ArgumentException($"Could not find event <{command.IsuId}> in database. You may need to download/create the event first");

        var skaterIds = command.Competitors.Select(x => x.Skater.Id).ToList();
        // Loads the event's matching skaters into the context before the competitors are synced.
        // Skaters with a null ApiId are compared as 0.
        await context.Set<Skater>().Where(x => skaterIds.Contains(x.ApiId ?? 0)).LoadAsync();

        var competitors = await context.Set<IndividualCompetitor>()
            .Include(x => x.Skater)
            .Where(x => x.EventId == skatingEvent.EventId)
            .ToListAsync();

        var cnrs = command.Competitors.Select(x => x.Number).ToList();
        // Competitors whose start number (CNR) is absent from the command are deleted. The list is
        // reconciled on CNR, not on skater identity.
        var removedCompetitors = competitors.Where(x => cnrs.All(y => y != x.CNR)).ToList();
        context.Set<IndividualCompetitor>().RemoveRange(removedCompetitors);

        var retainedCompetitors = competitors.Where(x => cnrs.Contains(x.CNR)).ToList();
        foreach (var competitor in retainedCompetitors)
        {
            // If the command repeats a number, the first entry wins for existing competitors.
            var apiCompetitor = command.Competitors.First(x => x.Number == competitor.CNR);
            competitor.Skater = await SyncSkater(context.Set<Skater>(), apiCompetitor.Skater);
        }

        // These are entries whose number matches no stored competitor. A number repeated in the
        // command would be added twice.
        var addedCompetitors =
            command.Competitors.Where(x => competitors.All(y => y.CNR != x.Number)).ToList();
        foreach (var api in addedCompetitors)
        {
            var skater = new IndividualCompetitor { CNR = api.Number, EventId = skatingEvent.EventId };
            skater.Skater = await SyncSkater(context.Set<Skater>(), api.Skater);

            var competitorEntity = skater;
            context.Set<IndividualCompetitor>().Add(competitorEntity);
        }

        return await context.SaveChangesAsync();
    }

    public async Task<int> HandleAsync(SaveApiTeamListCommand command)
    {
        using var context = _db.GetDbContext();
        var skatingEvent = await context.Set<Event>().FirstOrDefaultAsync(x => x.IsuId == command.IsuId);
        if (skatingEvent == null)
        {
            throw new InvalidOperationException($"Could not find isu event <{command.IsuId}> in database");
        }

        // Only this event's competitors can become team members, so the individual competitor list
        // must be synced before the team list.
        var competitors = await context.Set<IndividualCompetitor>().Where(x => x.EventId == skatingEvent.EventId).ToListAsync();
        var teams = await context.Set<TeamCompetitor>()
            .Include(x => x.Members.Select(m => m.Competitor))
            .Where(x => x.EventId == skatingEvent.EventId).ToListAsync();

        // This query is lazy and is enumerated by RemoveRange, before any new teams are added to
        // the context.
        var removedTeams = teams.Where(x => command.Teams.All(y => y.Number != x.CNR));
        context.Set<TeamCompetitor>().RemoveRange(removedTeams);

        foreach (var apiTeam in command.Teams)
        {
            var team = teams.FirstOrDefault(x => x.CNR == apiTeam.Number);
            if (team == null)
            {
                team = new TeamCompetitor { CNR = apiTeam.Number, EventId = skatingEvent.EventId };
                context.Set<TeamCompetitor>().Add(team);
            }

            // Any gender other than M or F, in either case, becomes Mixed. A null Gender throws at
            // ToUpper.
            if (apiTeam.Gender.ToUpper() == "M") team.Category = Categories.Men;
            else if (apiTeam.Gender.ToUpper() == "F") team.Category = Categories.Women;
            else team.Category = Categories.Mixed;

            team.Country = new Country(apiTeam.Country);
            team.Name = apiTeam.Name;

            var teamMemberIds = apiTeam.Members.Select(x => x.Member);
            // Members are matched on their competitor's ApiIdentifier. Those no longer listed are
            // marked for deletion and also taken out of the collection, so the lookup below cannot
            // find them again.
            var removedMembers = team.Members.Where(x => teamMemberIds.All(tm => x.Competitor.ApiIdentifier != tm)).ToList();
            context.Set<TeamMember>().RemoveRange(removedMembers!);

            foreach (var removedMember in removedMembers)
            {
                team.Members.Remove(removedMember);
            }

            foreach (var apiMember in apiTeam.Members)
            {
                var member = team.Members.FirstOrDefault(x => x.Competitor.ApiIdentifier == apiMember.Member);
                if (member == null)
                {
                    // A member whose competitor is unknown aborts the whole command, and because
                    // of that nothing from it is saved.
                    var competitor = competitors.FirstOrDefault(x => x.ApiIdentifier == apiMember.Member);
                    if (competitor == null) throw new InvalidOperationException($"Could not locatie competitor <{apiMember.Member}> in database. Please make sure the competitor exists");
                    member = new TeamMember
                    {
                        TeamCompetitor = team,
                        CompetitorId = competitor.CompetitorId,
                        Competitor = competitor
                    };

                    team.Members.Add(member);
                }

                // The member number is refreshed for existing and new members alike.
                member.Number = apiMember.Number;
            }
        }


        return await context.SaveChangesAsync();
    }

    public async Task<int> HandleAsync(SaveApiEventCommand command)
    {
        // Both dates must be set, and the end must not be before the start. For example, Start
        // 2024-02-10 with End 2024-02-09 throws.
        if (command.ApiEvent.Start == default(DateTime) || command.ApiEvent.End == default(DateTime) || command.ApiEvent.End < command.ApiEvent.Start)
        {
            throw new ArgumentException($"Invalid date range for event {command.ApiEvent}");
        }

        using var context = _db.GetDbContext();
        var track = await context.Set<Track>().FirstOrDefaultAsync(x => x.ApiId == command.ApiEvent.Track);
        if (track == null)
        {
            throw new ArgumentException($"Could not find track with id {command.ApiEvent.Track}. Please make sure the track is created first.");
        }
        var e = await context.Set<Event>().FirstOrDefaultAsync(x => x.IsuId == command.ApiEvent.IsuId);
        if (e == null)
        {
            // An existing season must cover both dates. Failing that, a standard season is built
            // from the start date, and the event is rejected if its end date falls after that
            // season's end.
            var season = await context.Set<Season>().Containing(command.ApiEvent.Start, command.ApiEvent.End).FirstOrDefaultAsync();
            if (season == null)
            {
                season = ApiEventSeason.CreateStandard(command.ApiEvent.Start);
                if (command.ApiEvent.End.Date > season.End) throw new ArgumentException($"Cannot create a July-June season containing the full date range for event {command.ApiEvent}");
                context.Set<Season>().Add(season);
            }
            // ShortName is set from the ISU id only on creation, so later syncs never overwrite
            // it.
            e = new Event { Season = season, IsuId = command.ApiEvent.IsuId, ShortName = command.ApiEvent.IsuId, };
            context.Set<Event>().Add(e);
        }

        // Name, dates and track are overwritten on every sync, including for existing events.
        e.Name = command.ApiEvent.Name;
        e.Start = command.ApiEvent.Start;
        e.End = command.ApiEvent.End;
        e.Track = track;

        return await context.SaveChangesAsync();
    }

    public async Task<int> HandleAsync(SaveApiOfficialsCommand command)
    {
        using var context = _db.GetDbContext();

        foreach (var apiOfficial in command.Officials)
        {
            // Each official is looked up on its own, one query per official, and matched on ApiId.
            var official = await context.Set<Official>().FirstOrDefaultAsync(x => x.ApiId == apiOfficial.Id);
            if (official == null)
            {
                official = new Official
                {
                    ApiId = apiOfficial.Id
                };
                context.Set<Official>().Add(official);
            }

            // A missing ISU id clears the stored ISUID.
            official.ISUID = apiOfficial.IsuId?.ToString();
            official.FirstName = apiOfficial.FirstName;
            official.LastName = apiOfficial.LastName;
            official.Country = new Country(apiOfficial.Country);
            official.BirthDate = apiOfficial.DateOfBirth;
            // Only "m", in either case, maps to Male and every other value to Female. A null
            // Gender throws.
            official.Gender = apiOfficial.Gender.ToLower() == "m" ? Genders.Male : Genders.Female;
        }

        return await context.SaveChangesAsync();
    }
}
