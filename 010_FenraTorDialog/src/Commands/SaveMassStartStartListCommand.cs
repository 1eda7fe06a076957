/*
 * Carries one competition's mass start results to be saved as its start list.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using System;

namespace FenraTor.Dialog.Commands
{
    public class SaveMassStartStartListCommand : IAppCommand
    {
        public SaveMassStartStartListCommand(int competitionId, MassStartResult[] results)
        {
            CompetitionId = competitionId;
            // The array is stored by reference, so later changes the caller makes to it show
            // through here.
            Results = results;
        }

        public Guid Id { get; }

        public int CompetitionId { get; }

        public MassStartResult[] Results { get; }
    }
}
