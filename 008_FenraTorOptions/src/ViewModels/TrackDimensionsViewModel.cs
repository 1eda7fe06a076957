/*
 * Derives curve, crossing and lap lengths from three track inputs and, on Save, uses them to place
 * the transponder loops. OnDialogOpened must run first, since it supplies the title and the loop
 * list that Save relies on. Save fills all eight loop locations, adding any missing ones, updates
 * them in place and returns the same list under "loops" with OK; Cancel closes without touching
 * it.
 */
using System.Collections.Generic;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using System;
using System.ComponentModel;
using System.Linq;
using FenraTor.Options.ViewModels.Support;
using FenraTor.Port.Concrete.Protocols.Transponder;

namespace FenraTor.Options.ViewModels;

public class TrackDimensionsViewModel : ViewModel, IDialogAware
{
	private readonly double _trackLength = 400.0;
	private double _innerLaneRadius;
	private double _laneWidth;
	private double _straightLength;
	/// <summary>
	/// Advances by one for each loop that CalculateLoops creates and is never reset, and ids
	/// already on existing loops are kept.
	/// </summary>
	private int _loopId = 101;
	private BindingList<EditableTransponderLoop> _loops;

	public TrackDimensionsViewModel()
	{
		SaveCommand = new DelegateCommand(Save);
		CancelCommand = new DelegateCommand(Cancel);
	}

	public DelegateCommand CancelCommand { get; }

	private void Cancel()
	{
		RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
	}

	public DelegateCommand SaveCommand { get; }

	private void Save()
	{
		CalculateLoops();

		RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters
		{
			{ "loops", _loops }
		}));
	}

	private string GetLoopId()
	{
		string result = _loopId.ToString();
		_loopId++;
		return result;
	}

	private void CalculateLoops()
	{
		// F1 is the 500 m finish, F2 the 1000 m finish, F3 the 1000 m start on the crossing straight
		// (as AmbNetwork names them); L1-L5 are the curve loops in track order.
		// This order sets which new loop gets which id: the first missing location gets 101, the
		// next 102, and so on.
		foreach (LoopLocation location in new List<LoopLocation>
		{
			LoopLocation.F1,
			LoopLocation.L1,
			LoopLocation.L2,
			LoopLocation.F3,
			LoopLocation.L3,
			LoopLocation.L4,
			LoopLocation.L5,
			LoopLocation.F2
		})
		{
			// Each location takes the first loop found there, and any further loops at that
			// location are left as they are.
			EditableTransponderLoop loop = _loops.FirstOrDefault(x => x.Location == location);

			if (loop == null)
			{
				loop = new EditableTransponderLoop
				{
					Location = location,
					Id = GetLoopId()
				};
				_loops.Add(loop);
			}

			switch (location)
			{
				case LoopLocation.F1:
					loop.Name = "500F";
					loop.Position = 0;
					loop.InnerLaneCorrection = 0;
					loop.OuterLaneCorrection = 0;
					break;
				case LoopLocation.L1:
					loop.Name = "RCM";
					// Positions and corrections are fractions of the fixed 400, not of
					// CalculatedLength. With InnerLaneRadius 25.5, LaneWidth 4 and StraightLength
					// 112, FinishToRightCorner is 12 and AverageCurveLength is 28π ≈ 87.96. That
					// puts L1 at (12 + 43.98) / 400 ≈ 0.140, with corrections of ±3.14 / 400 ≈
					// ±0.0079.
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength / 2.0) / (decimal)_trackLength;
					loop.InnerLaneCorrection = (decimal)(CurveTravelDiff / 2.0) / (decimal)_trackLength;
					loop.OuterLaneCorrection = (decimal)(CurveTravelDiff / 2.0 * -1.0) / (decimal)_trackLength;
					break;
				case LoopLocation.L2:
					loop.Name = "RCX";
					// Here the whole CurveTravelDiff applies, positive on the inner lane and
					// negative on the outer; in the example L2 sits at 99.96 / 400 ≈ 0.250 and F3
					// at 156 / 400 = 0.39.
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength) / (decimal)_trackLength;
					loop.InnerLaneCorrection = (decimal)CurveTravelDiff / (decimal)_trackLength;
					loop.OuterLaneCorrection = (decimal)(CurveTravelDiff * -1.0) / (decimal)_trackLength;
					break;
				case LoopLocation.F3:
					loop.Name = "1000S";
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength + CrossingLength / 2.0) / (decimal)_trackLength;
					loop.InnerLaneCorrection = (decimal)CurveTravelDiff / (decimal)_trackLength;
					loop.OuterLaneCorrection = (decimal)(CurveTravelDiff * -1.0) / (decimal)_trackLength;
					break;
				case LoopLocation.L3:
					loop.Name = "LCI";
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength + CrossingLength) / (decimal)_trackLength;
					loop.InnerLaneCorrection = (decimal)CurveTravelDiff / (decimal)_trackLength;
					loop.OuterLaneCorrection = (decimal)(CurveTravelDiff * -1.0) / (decimal)_trackLength;
					break;
				case LoopLocation.L4:
					loop.Name = "LCM";
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength + CrossingLength + AverageCurveLength / 2.0) / (decimal)_trackLength;
					loop.InnerLaneCorrection = (decimal)(CurveTravelDiff / 2.0) / (decimal)_trackLength;
					loop.OuterLaneCorrection = (decimal)(CurveTravelDiff / 2.0 * -1.0) / (decimal)_trackLength;
					break;
				case LoopLocation.L5:
					loop.Name = "LCX";
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength + CrossingLength + AverageCurveLength) / (decimal)_trackLength;
					// In the example L5 lands at 300 / 400 = 0.75 and F2 at 356 / 400 = 0.89.
					loop.InnerLaneCorrection = 0;
					loop.OuterLaneCorrection = 0;
					break;
				case LoopLocation.F2:
					loop.Name = "1000F";
					loop.Position = (decimal)(FinishToRightCorner + AverageCurveLength + CrossingLength + AverageCurveLength + StraightLength / 2.0) / (decimal)_trackLength;
					loop.InnerLaneCorrection = 0;
					loop.OuterLaneCorrection = 0;
					break;
			}
		}
	}

	/// <summary>
	/// SetProperty calls this only when an input actually changes, and the derived values it names
	/// have no backing fields.
	/// </summary>
	private void OnBaseValuesChange()
	{
		RaisePropertyChanged("SkaterRadiusInnerLane");
		RaisePropertyChanged("SkaterRadiusOuterLane");
		RaisePropertyChanged("InnerLaneCurveLength");
		RaisePropertyChanged("OuterLaneCurveLength");
		RaisePropertyChanged("CrossingLength");
		RaisePropertyChanged("CalculatedLength");
	}

	public double InnerLaneRadius
	{
		get => _innerLaneRadius;
		set => SetProperty(ref _innerLaneRadius, value, OnBaseValuesChange);
	}

	public double LaneWidth
	{
		get => _laneWidth;
		set => SetProperty(ref _laneWidth, value, OnBaseValuesChange);
	}

	public double FinishToRightCorner => StraightLength - 100.0;

	public double StraightLength
	{
		get => _straightLength;
		set => SetProperty(ref _straightLength, value, OnBaseValuesChange);
	}

	public double AverageCurveLength => (InnerLaneCurveLength + OuterLaneCurveLength) / 2.0;
	/// <summary>
	/// This is half the outer-minus-inner curve difference, which reduces to π × LaneWidth / 2, so
	/// 4 m lanes give about 6.28.
	/// </summary>
	public double CurveTravelDiff => Math.Abs(AverageCurveLength - InnerLaneCurveLength);

	/// <summary>
	/// Hypotenuse of LaneWidth and StraightLength: 4 and 112 give √12560 ≈ 112.07.
	/// </summary>
	public double CrossingLength => Math.Sqrt(Math.Pow(LaneWidth, 2.0) + Math.Pow(StraightLength, 2.0));

	public double SkaterRadiusInnerLane => _innerLaneRadius + 0.5;

	/// <summary>
	/// Each radius adds 0.5, and the outer one also adds LaneWidth, so the example gives 26 and 30;
	/// each curve length is radius × π.
	/// </summary>
	public double SkaterRadiusOuterLane => InnerLaneRadius + _laneWidth + 0.5;

	public double InnerLaneCurveLength => SkaterRadiusInnerLane * Math.PI;

	public double OuterLaneCurveLength => SkaterRadiusOuterLane * Math.PI;

	/// <summary>
	/// The example sums to 81.68 + 112.07 + 94.25 + 112 ≈ 400.0.
	/// </summary>
	public double CalculatedLength => InnerLaneCurveLength + CrossingLength + OuterLaneCurveLength + StraightLength;

	private string _title;

	public string Title
	{
		get => _title;
		private set => SetProperty(ref _title, value);
	}

	public bool CanCloseDialog()
	{
		return true;
	}

	public void OnDialogClosed()
	{
	}

	public void OnDialogOpened(IDialogParameters parameters)
	{
		Title = parameters.GetValue<string>("title");
		// Keeps the caller's list itself, so CalculateLoops updates and extends that same list.
		_loops = parameters.GetValue<BindingList<EditableTransponderLoop>>("loops");
	}

	public event Action<IDialogResult> RequestClose;
}
