/*
 * Reads Vitesse JSON files from disk and gathers the skaters named in their start lists. Both read
 * methods load the whole file as text and deserialize it with Json.NET into the Vitesse model.
 * GetStartListCompetitors then walks the parsed competitions to build a de-duplicated competitor
 * list for saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FenraTor.ImportExport.Models.Vitesse;

namespace FenraTor.ImportExport.Support
{
    internal static class VitesseReader
    {
        public static async Task<EventFile> ReadEventFileAsync(string eventFilePath)
        {
            // The reader is disposed when the method returns, after the whole file has been read
            // into memory.
            using var reader = new System.IO.StreamReader(eventFilePath);
            var jsonContent = await reader.ReadToEndAsync();
            var eventFile = JsonConvert.DeserializeObject<EventFile>(jsonContent);
            return eventFile;
        }

        public static async Task<StartListFile> ReadStartListFileAsync(string startListFilePath)
        {
            using var reader = new System.IO.StreamReader(startListFilePath);
            var jsonContent = await reader.ReadToEndAsync();
            var eventFile = JsonConvert.DeserializeObject<StartListFile>(jsonContent);
            return eventFile;
        }

        /// <summary>
        /// Collects each distinct skater across all start lists, keyed by Number. It keeps the
        /// first object seen for each number, in the order the numbers first appear. Competitions
        /// of any type other than the three matched below contribute nothing.
        /// </summary>
        public static VitesseSkater[] GetStartListCompetitors(VitesseCompetition[] competitions)
        {
            var skaters = new List<VitesseSkater>();
            foreach (var competition in competitions)
            {
                switch (competition)
                {
                    case IndividualVitesseCompetition individualCompetition:
                    {
                        foreach (var race in individualCompetition.StartList)
                        {
                            // Either lane may be empty, so null participants are skipped. For
                            // example, races 12 vs 15 and then 15 vs 20 add 12, 15 and 20 once
                            // each.
                            var participants = new[] { race.Inner, race.Outer };
                            foreach (var participant in participants)
                            {
                                if (participant != null && skaters.All(x => x.Number != participant.Number))
                                {
                                    skaters.Add(participant);
                                }
                            }
                        }

                        break;
                    }
                    case MassStartVitesseCompetition massStartCompetition:
                    {
                        foreach (var race in massStartCompetition.StartList)
                        {
                            // Each mass-start race holds a single skater, checked against the
                            // numbers already collected.
                            if (skaters.All(x => x.Number != race.Skater.Number))
                            {
                                skaters.Add(race.Skater);
                            }
                        }
                        break;
                    }
                    case TeamVitesseCompetition teamCompetition:
                    {
                        foreach (var race in teamCompetition.StartList)
                        {
                            // Crossing and finishing groups are merged into one list, and a
                            // missing group counts as empty.
                            var participants = new List<VitesseSkater>(race.Crossing?.Skaters ?? new List<VitesseSkater>());
                            participants.AddRange(race.Finishing?.Skaters ?? new List<VitesseSkater>());
                            foreach (var participant in participants)
                            {
                                if (skaters.All(x => x.Number != participant.Number))
                                {
                                    skaters.Add(participant);
                                }
                            }
                        }
                        break;
                    }
                }
            }

            return skaters.ToArray();
        }
    }
}
