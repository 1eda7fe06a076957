/*
 * One entry in an event schedule, with start time, title, competition day and its links. Links is
 * not initialised, so it stays null until set.
 */
using System;
using System.Collections.Generic;

namespace FenraTor.API.Model
{
    public class ApiScheduleItem
    {
        public int Id { get; set; }
        public DateTime Start { get; set; }
        public string Title { get; set; }
        public int CompetitionDay { get; set; }
        public IList<ApiScheduleLink> Links { get; set; }

        public override string ToString()
        {
            return $"{Id}: {Title}";
        }
    }
}
