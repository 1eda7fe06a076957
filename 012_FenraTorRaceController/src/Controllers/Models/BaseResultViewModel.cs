/*
 * Holds one competitor's result row for data binding, with most setters going through Prism's
 * SetProperty so bound views are told of changes. Status can be set directly or through the short
 * codes of StatusString, and a Status change also raises a change for StatusString. Time and
 * Status are kept in step: giving a row with no status a time marks it Finished, and clearing the
 * time drops Finished. Reset is virtual, and the derived rows clear their own data and call it.
 */
using Prism.Mvvm;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System;

namespace FenraTor.RaceController.Controllers.Models
{
	public abstract class BaseResultViewModel : BindableBase, IBaseResult
	{
		private int? _rank;
		private decimal? _time;
		private decimal? _timeBehind;
		private ResultStatus? _status;
		private Distance _distance;
		private int _cnr;
		private Country _country;
		private Lanes? _startLane;
		private Armbands _armband;
		private StartLocations? _startLocation;
		private int _startNumber;
		private string? _competitorName;
		private string? _competitorShortName;
		private int? _capNumber;

		public Distance Distance
		{
			get => _distance;
			set => SetProperty(ref _distance, value);
		}
		public int CNR
		{
			get => _cnr;
			set => SetProperty(ref _cnr, value);
		}
		public int? CapNumber
		{
			get => _capNumber;
			set => SetProperty(ref _capNumber, value);
		}
		/// <summary>
		/// Unlike the SetProperty-backed members, this and the other id properties raise no change
		/// notification when set.
		/// </summary>
		public int CompetitorId { get; set; }
		public string? CompetitorName
		{
			get => _competitorName;
			set => SetProperty(ref _competitorName, value);
		}
		public string? CompetitorShortName
		{
			get => _competitorShortName;
			set => SetProperty(ref _competitorShortName, value);
		}
		public Country Country
		{
			get => _country;
			set => SetProperty(ref _country, value);
		}
		public Lanes? StartLane
		{
			get => _startLane;
			set => SetProperty(ref _startLane, value);
		}
		public StartLocations? StartLocation
		{
			get => _startLocation;
			set => SetProperty(ref _startLocation, value);
		}
		public int ResultId { get; set; }
		public int CompetitionId { get; set; }
		public Armbands Armband
		{
			get => _armband;
			set => SetProperty(ref _armband, value);
		}

		public int StartNumber
		{
			get => _startNumber;
			set => SetProperty(ref _startNumber, value);
		}
		/// <summary>
		/// Overridable so a derived row can act on a code edit before the base mapping runs.
		/// </summary>
		public virtual string StatusString
		{
			// Both no status and Finished show as an empty code, so a finished time
			// carries no label.
			get => Status switch
			{
				null => "",
				ResultStatus.Finished => "",
				ResultStatus.Eliminated => "ELM",
				ResultStatus.DidNotFinish => "DNF",
				ResultStatus.Disqualified => "DQ",
				ResultStatus.DidNotStart => "DNS",
				ResultStatus.Withdrawn => $"WDR",
				_ => throw new ArgumentOutOfRangeException($"Status not implemented"),
			};
			// Only "(none)" clears a code; the empty string that the getter shows for no status or
			// Finished is not a case here and throws.
			set
			{
				switch (value)
				{
					// Clearing the code keeps Finished while a time is present, so a timed
					// row never loses its status this way.
					case "(none)":
						if (Time != null)
						{
							Status = ResultStatus.Finished;
							break;
						}
						Status = null;
						break;
					case "DNF":
						Status = ResultStatus.DidNotFinish;
						break;
					case "ELM":
						Status = ResultStatus.Eliminated;
						break;
					case "DQ":
						Status = ResultStatus.Disqualified;
						break;
					case "DNS":
						Status = ResultStatus.DidNotStart;
						break;
					case "WDR":
						Status = ResultStatus.Withdrawn;
						break;
					default:
						throw new ArgumentOutOfRangeException($"Unkown status string:{value}");
				}
			}
		}
		public int? Rank
		{
			get => _rank;
			set => SetProperty(ref _rank, value);
		}
		public decimal? Time
		{
			get => _time;
			// The callback runs only when the time actually changes. Clearing the time drops
			// Finished, and setting a time on a row with no status marks it finished.
			// Other statuses such as DQ are left alone.
			set => SetProperty(ref _time, value, () =>
			{
				if (value == null && Status == ResultStatus.Finished)
				{
					Status = null;
				}
				else if (value != null && Status == null)
				{
					Status = ResultStatus.Finished;
				}
			});
		}
		public decimal? TimeBehind
		{
			get => _timeBehind;
			set => SetProperty(ref _timeBehind, value);
		}
		public ResultStatus? Status
		{
			get => _status;
			// The callback runs only on an actual change, so setting the same status twice raises
			// no StatusString notification.
			set => SetProperty(ref _status, value, () => RaisePropertyChanged(nameof(StatusString)));
		}

		/// <summary>
		/// Status is cleared before Time, so the Time callback then sees no status and leaves it
		/// null.
		/// </summary>
		public virtual void Reset()
		{
			Rank = null;
			Status = null;
			Time = null;
			TimeBehind = null;
		}
	}
}
