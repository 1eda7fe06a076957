/*
 * Carries the conditions to upload for one schedule number of the event given by IsuId.
 */
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Interfaces;
using System;

namespace FenraTor.Dialog.Commands
{
    public class UploadConditionsCommand : IAppCommand
    {
        private readonly Guid _id;
        public Guid Id => _id;

        /// <summary>
        /// Values are stored as given with no checks, so a null isuId or conditions array passes
        /// through to whatever handles the command.
        /// </summary>
        public UploadConditionsCommand(string isuId, int scheduleNumber, Condition[] conditions)
        {
            IsuId = isuId;
            ScheduleNumber = scheduleNumber;
            Conditions = conditions;
        }

        public string IsuId { get; }

        public int ScheduleNumber { get; }

        public Condition[] Conditions { get; }
    }
}
