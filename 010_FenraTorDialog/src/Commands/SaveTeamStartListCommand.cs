/*
 * Carries one competition's team results to be saved as its start list.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using System;

namespace FenraTor.Dialog.Commands
{
    public class SaveTeamStartListCommand : IAppCommand
    {
        public SaveTeamStartListCommand(int competitionId, TeamResult[] results)
        {
            Id = Guid.NewGuid();
            CompetitionId = competitionId;
            Results = results;
        }

        public Guid Id { get; }

        /// <summary>
        /// Unlike the other start list commands, both properties are settable, so the competition
        /// and results can be replaced after construction.
        /// </summary>
        public int CompetitionId { get; set; }

        public TeamResult[] Results { get; set; }
    }
}
