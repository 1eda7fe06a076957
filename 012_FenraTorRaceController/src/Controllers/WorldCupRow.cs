/*
 * Plain data row for one standing: id, optional rank and points, name and status, built on Prism's
 * BindableBase.
 */
namespace FenraTor.RaceController.Controllers
{
    using Prism.Mvvm;

    public class WorldCupRow : BindableBase
    {
        public int StandingId { get; set; }
        public int? Rank { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public int? Points { get; set; }
    }
}
