/*
 * Holds races with unique CNR values and treats each distinct start number as a pair, numbered
 * from 1 in ascending order. Add and AddRange skip repeated CNRs, and once two or more pairs
 * exist, they reassign armbands so every individual race matches the current numbering.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;

namespace FenraTor.RaceController.Support
{
    public class ObservableRaceCollection : ObservableCollection<IRace>
    {
        /// <summary>
        /// Both bounds return 0 for an empty collection.
        /// </summary>
        public int LowestStartNumber
        {
			get
			{
				if (Items.Count != 0)
				{
					return Items.Select(x => x.StartNumber).OrderBy(s => s).First();
				}
				return 0;
			}
		}
        public int HighestStartNumber
        {
			get
			{
				if (Items.Count != 0)
				{
					return Items.Select(x => x.StartNumber).OrderByDescending(s => s).First();
				}
				return 0;
			}
		}
		/// <summary>
		/// Recomputed on each access, for example start numbers 7, 3, 7, 5 give [3, 5, 7].
		/// </summary>
		public int[] CurrentStartNumbers => Items.OrderBy(x => x.StartNumber).Select(x => x.StartNumber).Distinct().ToArray();
        public int NumberOfPairs => CurrentStartNumbers.Length;
        
        

        /// <summary>
        /// This hides the base Add rather than overriding it, so calls made through an
        /// ObservableCollection reference skip the CNR check.
        /// </summary>
        public new void Add(IRace race)
        {
            AddRace(race);
		}

        private void AddRace(IRace race)
        {
            // A race whose CNR is already present is dropped without a change notification.
            if (Items.Any(x => ((x.CNR == race.CNR))))
            {
                return;
            }

            base.Add(race);
            
            // Armbands are only set once at least two distinct start numbers exist; then every race
            // in the collection is given the armband for its current pair.
            if(NumberOfPairs>1)
            {
                foreach (IRace item in Items)
                {
                    AssignArmband(item);
                }
            }
        }

        public void AddRange(IEnumerable<IRace> races)
        {
            IRace[] enumerable = races as IRace[] ?? races.ToArray();
            if (!enumerable.Any())
            {
                return;
            }

            foreach (IRace race in enumerable)
            {
                AddRace(race);
            }
        }

        /// <summary>
        /// Returns the 1-based position in CurrentStartNumbers: with [3, 5, 7], start number 7
        /// gives 3, and an absent number gives 0.
        /// </summary>
        public int PairNumber(IRace race)
        {
            var i = 0;
            for (; i < CurrentStartNumbers.Length; i++)
            {
	            if (race.StartNumber == CurrentStartNumbers[i])
	            {
		            return i+1;
	            }
            }
            return 0;
        }

        private void AssignArmband(IRace race)
        {
            // Races that are not IndividualRace, or whose distance id is ID_100, keep their
            // armband.
            if (race is IndividualRace ir && ir.Distance.DistanceId!= "ID_100")
            {
                ir.SetArmband(PairNumber(race));
            }
        }
    }
}
