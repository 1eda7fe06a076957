/*
 * Builds the paged championship standings shown on the scoreboard. The constructor reads the page
 * size from the app context and loads the first page. Each later call to NextPage reloads the
 * selected championship's standings from a fresh database context, sorts them, recomputes the page
 * count and moves to the next page, wrapping to the first after the last. Each standing becomes a
 * StandingListItem that formats rank, name, location and points for display. The current page's
 * items go into a binding list that the view reads through StandingsCollectionView.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using Prism.Mvvm;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Scoreboard.Interfaces;
using FenraTor.Scoreboard.Resources.I18N;

namespace FenraTor.Scoreboard.ViewModels.Scoreboard
{
    public class ChampionshipViewModel : ViewModel
    {
        private readonly IScoreboardAppContext _appContext;
        private int _activePage;
        private string _championshipTitle;
        private bool _isNational;
        private int _pageCount;
        /// <summary>
        /// Holds only the rows of the active page; NextPage clears and refills it, and the
        /// collection view wraps this same list.
        /// </summary>
        private readonly BindingList<StandingListItem> _standings = new();
        private readonly System.Resources.ResourceManager _resources = new(typeof(Strings));

        public ChampionshipViewModel(IScoreboardAppContext appContext)
        {
            _appContext = appContext;
            // Falls back to eight rows per page when no app context is given.
            PageSize = _appContext?.ScoreboardController.ResultPageSize ?? 8;

            StandingsCollectionView = new BindingListCollectionView(_standings);
            // Loads page zero right away so the view has rows on first display.
            NextPage(true);
        }

        public ICollectionView StandingsCollectionView { get; }

        public string ChampionshipTitle
        {
            get => _championshipTitle;
            set => SetProperty(ref _championshipTitle, value);
        }

        public int PageSize { get; }

        public int PageCount
        {
            get => _pageCount;
            set
            {
                SetProperty(ref _pageCount, value);
                // PageInfo is computed from this value, so its change must be raised as well.
                RaisePropertyChanged(nameof(PageInfo));
            }
        }

        public int ActivePage
        {
            get => _activePage;
            set
            {
                SetProperty(ref _activePage, value);
                RaisePropertyChanged(nameof(PageInfo));
            }
        }

        public bool IsNational
        {
            get => _isNational;
            set => SetProperty(ref _isNational, value);
        }

        /// <summary>
        /// Shows the page number one-based: ActivePage 0 of 3 pages reads "(1/3)".
        /// </summary>
        public string PageInfo => $"({ActivePage + 1}/{PageCount})";

        /// <summary>
        /// Reloads the whole standings list on every call, so a changed result count updates
        /// PageCount before the page index moves. With no selected championship it returns before
        /// clearing, leaving the current rows in place.
        /// </summary>
        public void NextPage(bool firstPage = false)
        {
            if (_appContext.SelectedChampionship == null)
            {
                return;
            }

            _standings.Clear();
            using IDbContext dbContext = _appContext.GetDbContext();
            int pageSize = PageSize;

            Championship championship = dbContext.Set<Championship>()
                .Include(x => x.Stages.Select(y => y.Competition))
                .First(x => x.ChampionshipId == _appContext.SelectedChampionship.ChampionshipId);

            IsNational = _appContext.SelectedEvent?.IsNational ?? false;
            ChampionshipTitle = championship.Name;

            // Drops standings without a status. Ranked standings come first in ascending rank, and
            // unranked ones follow.
            var standingsOrderedPart1 = dbContext.Set<Standing>()
                .Include(x => x.Competitor.Skater)
                .Where(x => x.ChampionshipId == championship.ChampionshipId && x.Status != null)
                .OrderBy(x => x.Rank == null)
                .ThenBy(x => x.Rank);

            // Within equal rank, rows are ordered by status and then by total points, highest
            // first. The query runs in the database, and the mapping to list items runs in memory.
            var standingsList = standingsOrderedPart1
                .ThenBy(x => x.Status == null).ThenBy(x => x.Status).ThenByDescending(x => x.TotalPoints).ToList()
                .Select(x => new StandingListItem(x, IsNational)).ToList();

            // Example: 17 standings with a page size of 8 gives ceil(2.125) = 3 pages; no
            // standings gives 0.
            PageCount = (int)Math.Ceiling((decimal)standingsList.Count() / PageSize);

            if (firstPage)
            {
                ActivePage = 0;
            }
            else
            {
                // From the last page (index 2 of 3) it wraps back to 0; with zero pages the index
                // also ends at 0.
                if (ActivePage < PageCount - 1)
                {
                    ActivePage++;
                }
                else
                {
                    ActivePage = 0;
                }
            }

            var standings = standingsList
                .Skip(ActivePage * pageSize)
                .Take(pageSize);
            _standings.AddRange(standings);
        }
    }

    /// <summary>
    /// Display row for one standing, with values copied from the entity when it is built and
    /// formatted by the display properties below.
    /// </summary>
    internal class StandingListItem : BindableBase
    {
        public StandingListItem(Standing standing, bool isNational)
        {
            StandingId = standing.StandingId;
            IsNational = isNational;
            Rank = standing.Rank;
            IndividualCompetitor competitor = standing.Competitor;
            // The first name comes first, followed by the upper-cased last name.
            Name = $"{competitor.Skater.FirstName} {competitor.Skater.LastName.ToUpper()}";
            Country = competitor.CountryDisplay;
            Region = competitor.Skater.Region;
            Status = standing.Status;
            StatusShortCode = standing.StatusShortCode;
            TotalPoints = standing.TotalPoints;
            PointsBehind = standing.PointsBehind;
        }

        public int StandingId { get; set; }
        private int TimePrecision => HasTiebreak ? 3 : 2;
        public int? Rank { get; set; }
        public string Name { get; set; }
        public decimal? TotalPoints { get; set; }
        public ResultStatus? Status { get; set; }
        public Country Country { get; set; }
        public Region Region { get; set; }
        public string StatusShortCode { get; set; }

        /// <summary>
        /// In national mode, a region with a non-empty identifier is shown instead of the country;
        /// otherwise the country code is used.
        /// </summary>
        public string LocationCode => IsNational ? !string.IsNullOrEmpty(Region?.Identifier) ? Region.Code : Country.Code : Country.Code;

        public object LocationObject => IsNational ? !string.IsNullOrEmpty(Region?.Identifier) ? Region : Country : Country;

        /// <summary>
        /// Finished results show points with three decimals, so 12.5 becomes "12.500"; any other
        /// status shows its short code.
        /// </summary>
        public string TotalPointsDisplayValue => Status == ResultStatus.Finished ? TotalPoints?.ToString("0.000") : StatusShortCode;

        public decimal? PointsBehind { get; set; }
        /// <summary>
        /// Blank for unfinished results or a zero gap; otherwise the gap is rounded up to two
        /// decimals, so 0.341 shows as "0.35".
        /// </summary>
        public string PointsBehindDisplayValue => Status != ResultStatus.Finished || PointsBehind == 0m ? "" : RoundUp(PointsBehind, 2)?.ToString("0.00");

        public bool HasTiebreak { get; set; }
        public bool IsNational { get; set; }

        /// <summary>
        /// Rounds toward positive infinity by way of double: 1.234 becomes ceil(123.4) / 100 =
        /// 1.24. A null input gives null.
        /// </summary>
        private static decimal? RoundUp(decimal? input, int places)
        {
            if (input == null) return null;
            double multiplier = Math.Pow(10, Convert.ToDouble(places));
            return Convert.ToDecimal(Math.Ceiling(Convert.ToDouble(input) * multiplier) / multiplier);
        }
    }
}
