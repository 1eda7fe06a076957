/*
 * Names the competition whose laps a handler should delete.
 */
using FenraTor.Infrastructure.Interfaces;
using System;

namespace FenraTor.Dialog.Commands
{
    public class DeleteLapsCommand : IAppCommand
    {
        private readonly Guid _id;
        public Guid Id => _id;

        /// <summary>
        /// Any integer is accepted; no check that the competition exists.
        /// </summary>
        public DeleteLapsCommand(int competitionId)
        {
            CompetitionId = competitionId;
        }

        public int CompetitionId { get; }
    }
}
