/*
 * Deletes the laps of every result in one competition, then, if a result editor bridge was given,
 * tells it to drop the calculated laps it holds for that competition.
 */
using System.Linq;
using FenraTor.Dialog.Commands;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;

namespace FenraTor.Dialog.CommandHandlers
{
    public class DeleteLapsCommandHandler : IAppCommandHandler<DeleteLapsCommand>
    {
        private readonly IDbContextFactory _contextFactory;
        private readonly IResultEditorSessionBridge _bridge;

        /// <summary>
        /// The bridge is optional; without it, deletion still happens but nothing is notified.
        /// </summary>
        public DeleteLapsCommandHandler(IDbContextFactory contextFactory, IResultEditorSessionBridge bridge = null)
        {
            _contextFactory = contextFactory;
            _bridge = bridge;
        }

        public void Handle(DeleteLapsCommand command)
        {
            using (var db = _contextFactory.GetDbContext())
            {
                // Laps are loaded into memory first because RemoveRange takes entities, not a
                // query.
                var laps = db.Set<Lap>().Where(x => x.Result.CompetitionId == command.CompetitionId).ToList();
                db.Set<Lap>().RemoveRange(laps);
                db.SaveChanges();
            }

            // Runs only after the context is disposed, so the bridge is called once the deletion
            // is saved.
            _bridge?.InvalidateCalculatedLaps(command.CompetitionId);
        }
    }
}
