using FenraTor.DAL.Abstract;
using FenraTor.RaceController.Controllers.Models;
using System.Collections.Generic;

namespace FenraTor.RaceController.Controllers.Models
{
    /// <summary>
    /// Order: null entries last, then rows with a status before rows without one, then by status,
    /// time, start number and armband.
    /// </summary>
    public class ResultWrapperComparer : Comparer<BaseResultViewModel>
    {
        public override int Compare(BaseResultViewModel? x, BaseResultViewModel? y)
        {
            if (x == null && y != null)
            {
                return 1;
            }
            if (x != null && y == null) 
            {
                return -1;
            }
            if(x == null)
            {
                return 0;
            }
            // x and y are provided:
            if(x.Status != null)
            {
                if(y.Status == null) return -1; // x with status before y without
            }
            if (x.Status == null)
            {
                if (y.Status != null) return 1;
            }
            // Check the results for qualification reasons
            if (x.Status != null && y.Status != null)
            {
                // Statuses are compared by their enum order, so reordering ResultStatus changes
                // the ranking.
                if (x.Status > y.Status) return 1;
                if (x.Status < y.Status) return -1;
                // Rows sharing a status other than Finished count as equal, so their times
                // and start numbers are never used.
                if (x.Status != ResultStatus.Finished
                    && x.Status == y.Status) return 0;
            }
            // x and y are qualified:
            if (x.Time > y.Time && x.Time != null && y.Time != null) return 1;
            if (x.Time < y.Time && x.Time != null && y.Time != null) return -1;

            // Final tie-breakers keep the sort order stable for equal times.
            if (x.StartNumber > y.StartNumber) return 1; // x has higher starting number, y is lower => y is better
            if (x.StartNumber < y.StartNumber) return -1; // y has higher starting number, x is lower => x is better

            if (x.Armband > y.Armband) return 1; // x has higher armband -> y is better
            if(x.Armband < y.Armband) return -1; // y has higher armband -> x is better

			return 0; // x == y
        }
    }
}
