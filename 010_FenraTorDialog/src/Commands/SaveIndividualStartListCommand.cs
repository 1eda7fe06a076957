/*
 * Carries one competition's individual results to be saved as its start list.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using System;

namespace FenraTor.Dialog.Commands
{
    public class SaveIndividualStartListCommand : IAppCommand
    {
        public SaveIndividualStartListCommand(int competitionId, IndividualResult[] results)
        {
            // A fresh random Id on each construction keeps two commands with identical data
            // distinguishable.
            Id = Guid.NewGuid();
            CompetitionId = competitionId;
            Results = results;
        }

        public Guid Id { get; }

        public int CompetitionId { get; }

        public IndividualResult[] Results { get; }
    }
}
