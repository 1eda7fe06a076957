/*
 * Synchronises the stored start list of one competition with the list sent in a command, for three
 * kinds of result rows: individual, team and mass start. Each Handle method looks up the
 * competition and rejects it unless its distance type fits the row kind. It then loads the
 * existing rows and compares them with the command by CompetitorId. Rows missing from the command
 * are removed, rows in both are updated in place, and rows only in the command are added, with
 * SaveChanges after each of these three phases. All three methods share the injected context and
 * repeat the same steps.
 */
using System;
using System.Linq;
using FenraTor.Dialog.Commands;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.CommandHandlers
{
    /// <summary>
    /// One handler serves three command types; each overload writes a different result entity, and
    /// the mass start overload copies CapNumber where the other two copy Armband.
    /// </summary>
    public class StartListCommandHandler : IAppCommandHandler<SaveIndividualStartListCommand>,
        IAppCommandHandler<SaveTeamStartListCommand>, IAppCommandHandler<SaveMassStartStartListCommand>
    {
        /// <summary>
        /// Every lookup and write goes through this context, and each phase is committed with its
        /// SaveChanges.
        /// </summary>
        private readonly IDbContext _context;

        /// <summary>
        /// With stored competitors {1,2,3} and a command listing {2,3,4}, competitor 1 is removed,
        /// 2 and 3 get the command's Armband and StartNumber, and 4 is added as a new
        /// IndividualResult.
        /// </summary>
        public void Handle(SaveIndividualStartListCommand command)
        {
            var dbSetCnr = _context.Set<IndividualResult>();

            var competition =
                _context.Set<Competition>().FirstOrDefault(x => x.CompetitionId == command.CompetitionId);

            if (competition == null)
            {
                throw new ArgumentException($"{command.CompetitionId} does not exist in the database");
            }

            // Any other distance type throws here, before any row is removed, changed or added.
            if (competition.Distance.DistanceType != DistanceType.IndividualDistance)
            {
                throw new ArgumentException($"{command
                    .CompetitionId} does not belong to a distance set to an individual distance");
            }

            // Materialised once, so all three phases compare against the rows as they were before
            // this call; removed entities stay in this list afterwards.
            var competitionList = dbSetCnr.Where(x => x.CompetitionId == competition.CompetitionId).ToList();
            
            // IDs that are stored but absent from the command; Except yields each ID only once.
            var deletedId = competitionList.Select(x => x.CompetitorId)
                .Except(command.Results.Select(x => x.CompetitorId)).ToList();
            // Not materialised here; RemoveRange below enumerates it.
            var deleted = competitionList.Where(x => deletedId.Contains(x.CompetitorId));

            dbSetCnr.RemoveRange(deleted);

            _context.SaveChanges();

            // Intersect keeps IDs that are both stored and requested, so the rows just removed are
            // left out even though they are still in competitionList.
            var updatedIds = competitionList.Select(x => x.CompetitorId)
                .Intersect(command.Results.Select(x => x.CompetitorId)).ToList();

            foreach (var result in competitionList.Where(r => updatedIds.Contains(r.CompetitorId)).ToList())
            {
                // If the command lists the same competitor twice, First takes the earlier entry.
                var dbResult = command.Results.First(x => x.CompetitorId == result.CompetitorId);
                // The loaded row is changed in place, so no new row is created for a competitor
                // who is kept.
                result.Armband = dbResult.Armband;
                result.StartNumber = dbResult.StartNumber;
            }

            _context.SaveChanges();

            // The IDs are compared with the original list, so only competitors with no stored row
            // for this competition are created.
            var createdCnrs = command.Results.Select(x => x.CompetitorId)
                .Except(competitionList.Select(x => x.CompetitorId)).ToList();

            foreach (var result in command.Results.Where(x => createdCnrs.Contains(x.CompetitorId)))
            {
                // CompetitionId comes from the command, which matched the competition looked up
                // above.
                dbSetCnr.Add(new IndividualResult
                {
                    CompetitionId = command.CompetitionId,
                    CompetitorId = result.CompetitorId,
                    Armband = result.Armband,
                    StartNumber = result.StartNumber
                });
            }

            _context.SaveChanges();
        }

        /// <summary>
        /// Runs the same three phases as the individual handler, but writes TeamResult rows.
        /// </summary>
        public void Handle(SaveTeamStartListCommand command)
        {
            var dbSetCnr = _context.Set<TeamResult>();

            var competition =
                _context.Set<Competition>().FirstOrDefault(x => x.CompetitionId == command.CompetitionId);

            if (competition == null)
            {
                throw new ArgumentException($"{command.CompetitionId} does not exist in the database");
            }

            // Team pursuit, relay and sprint distances all store their start list as TeamResult rows.
            if (competition.Distance.DistanceType != DistanceType.TeamPursuit &&
                competition.Distance.DistanceType != DistanceType.TeamRelay &&
                competition.Distance.DistanceType != DistanceType.TeamSprint)
            {
                throw new ArgumentException($"{command
                    .CompetitionId} does not belong to a distance set to an individual distance");
            }

            var competitionList = dbSetCnr.Where(x => x.CompetitionId == competition.CompetitionId).ToList();

            var deletedId = competitionList.Select(x => x.CompetitorId)
                .Except(command.Results.Select(x => x.CompetitorId)).ToList();
            var deleted = competitionList.Where(x => deletedId.Contains(x.CompetitorId));

            dbSetCnr.RemoveRange(deleted);

            _context.SaveChanges();

            var updatedIds = competitionList.Select(x => x.CompetitorId)
                .Intersect(command.Results.Select(x => x.CompetitorId)).ToList();

            foreach (var result in competitionList.Where(r => updatedIds.Contains(r.CompetitorId)).ToList())
            {
                var dbResult = command.Results.First(x => x.CompetitorId == result.CompetitorId);
                result.Armband = dbResult.Armband;
                result.StartNumber = dbResult.StartNumber;
            }

            _context.SaveChanges();

            var createdCnrs = command.Results.Select(x => x.CompetitorId)
                .Except(competitionList.Select(x => x.CompetitorId)).ToList();

            foreach (var result in command.Results.Where(x => createdCnrs.Contains(x.CompetitorId)))
            {
                dbSetCnr.Add(new TeamResult
                {
                    CompetitionId = command.CompetitionId,
                    CompetitorId = result.CompetitorId,
                    Armband = result.Armband,
                    StartNumber = result.StartNumber
                });
            }

            _context.SaveChanges();
        }

        public StartListCommandHandler(IDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Runs the same three phases as the other two handlers, but writes MassStartResult rows
        /// and copies CapNumber instead of Armband.
        /// </summary>
        public void Handle(SaveMassStartStartListCommand command)
        {
            var dbSetCnr = _context.Set<MassStartResult>();

            var competition =
                _context.Set<Competition>().FirstOrDefault(x => x.CompetitionId == command.CompetitionId);

            if (competition == null)
            {
                throw new ArgumentException($"{command.CompetitionId} does not exist in the database");
            }

            // Only mass start distances are accepted; any other type throws before any row is
            // touched.
            if (competition.Distance.DistanceType != DistanceType.MassStart)
            {
                throw new ArgumentException($"{command
                    .CompetitionId} does not belong to a distance set to an individual distance");
            }

            var competitionList = dbSetCnr.Where(x => x.CompetitionId == competition.CompetitionId).ToList();

            var deletedId = competitionList.Select(x => x.CompetitorId)
                .Except(command.Results.Select(x => x.CompetitorId)).ToList();
            var deleted = competitionList.Where(x => deletedId.Contains(x.CompetitorId));

            dbSetCnr.RemoveRange(deleted);

            _context.SaveChanges();

            var updatedIds = competitionList.Select(x => x.CompetitorId)
                .Intersect(command.Results.Select(x => x.CompetitorId)).ToList();

            foreach (var result in competitionList.Where(r => updatedIds.Contains(r.CompetitorId)).ToList())
            {
                var dbResult = command.Results.First(x => x.CompetitorId == result.CompetitorId);
                // For a kept competitor, the cap number and start number are overwritten with the
                // values from the command.
                result.CapNumber = dbResult.CapNumber;
                result.StartNumber = dbResult.StartNumber;
            }

            _context.SaveChanges();

            var createdCnrs = command.Results.Select(x => x.CompetitorId)
                .Except(competitionList.Select(x => x.CompetitorId)).ToList();

            foreach (var result in command.Results.Where(x => createdCnrs.Contains(x.CompetitorId)))
            {
                dbSetCnr.Add(new MassStartResult
                {
                    CompetitionId = command.CompetitionId,
                    CompetitorId = result.CompetitorId,
                    CapNumber = result.CapNumber,
                    StartNumber = result.StartNumber
                });
            }

            _context.SaveChanges();
        }
    }
}
