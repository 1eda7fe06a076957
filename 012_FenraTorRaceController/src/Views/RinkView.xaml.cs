using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.Converters;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.ViewModels;

namespace FenraTor.RaceController.Views;

/// <summary>
/// Interaction logic for RinkView.xaml
/// </summary>
public partial class RinkView : UserControl
{
    /// <summary>
    /// Registered without metadata, so setting Information triggers no callback or repaint in this
    /// view.
    /// </summary>
    public static readonly DependencyProperty InformationProperty =
        DependencyProperty.Register(nameof(Information), typeof(CompetitionInformationViewModel), typeof(RinkView));

    /// <summary>
    /// One dot per race, matched by CNR rather than by reference.
    /// </summary>
    private readonly List<RinkSkater> _skaters;

    public CompetitionInformationViewModel Information
    {
        get => (CompetitionInformationViewModel)GetValue(InformationProperty);
        set => SetValue(InformationProperty, value);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RinkView"/> class.
    /// </summary>
    /// <param name="trackViewModel">The track view model.</param>
    public RinkView(RinkViewModel trackViewModel)
    {
        InitializeComponent();
        DataContext = trackViewModel;

        _skaters = new List<RinkSkater>();

        // Subscribing before the loop means races added later still get a dot, alongside the ones
        // created here from the current contents.
        trackViewModel.Races.CollectionChanged += RacesOnCollectionChanged;
        foreach (var race in trackViewModel.Races)
        {
            var skater = new RinkSkater(this, race);
            _skaters.Add(skater);
            RinkCanvas.Children.Add(skater);
        }
    }

    /// <summary>
    /// Racesons the collection changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
    private void RacesOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A Reset carries no OldItems, so every dot is removed here and the list is rebuilt only
        // from any NewItems that follow.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (var skater in _skaters)
            {
                RinkCanvas.Children.Remove(skater);
            }

            _skaters.Clear();
        }

        // Old dots go first, so a moved or replaced race gets a dot again from the new items below.
        if (e.OldItems != null)
        {
            foreach (IRace race in e.OldItems)
            {
                var skater = _skaters.FirstOrDefault(x => x.CNR == race.CNR);
                if (skater != null)
                {
                    _skaters.Remove(skater);
                    RinkCanvas.Children.Remove(skater);
                }
            }
        }

        if (e.NewItems != null)
        {
            foreach (IRace race in e.NewItems)
            {
                // A race whose CNR already has a dot is skipped, so re-adding a race never draws a
                // second dot.
                var skater = _skaters.FirstOrDefault(x => x.CNR == race.CNR);
                if (skater == null)
                {
                    skater = new RinkSkater(this, race);
                    _skaters.Add(skater);
                    RinkCanvas.Children.Add(skater);
                }
            }
        }
    }
}

/// <summary>
/// Class for running animations
/// </summary>
/// <seealso cref="UserControl" />
internal class RinkSkater : UserControl
{
    /// <summary>
    /// The parent control
    /// </summary>
    private readonly UserControl _parent;

    /// <summary>
    /// The race
    /// </summary>
    private readonly IRace _race;

    /// <summary>
    /// The storyboard
    /// </summary>
    private readonly Storyboard _storyboard;

    /// <summary>
    /// Key used by RinkView to match dots to races on collection changes.
    /// </summary>
    public int CNR => _race.CNR;

    /// <summary>
    /// Initializes a new instance of the <see cref="RinkSkater" /> class.
    /// </summary>
    /// <param name="parentControl">The parent control.</param>
    /// <param name="race">The race.</param>
    public RinkSkater(UserControl parentControl, IRace race)
    {
        _race = race;
        _parent = parentControl;
        // The 4x4 dot is shifted by half its size (-2, -2) so its centre, not its top-left corner,
        // sits on the animated Canvas.Left/Top point.
        var ellipse = new System.Windows.Shapes.Ellipse
        {
            Height = 4,
            Width = 4,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TranslateTransform(-2, -2),
        };

        var converter = new RaceArmbandConverter();
        // The converter must return a Color for every armband; the unboxing cast below throws if
        // it returns null or another type.
        var colour = converter.Convert(race.Armband, typeof(Color), null!, null!);
        // Armband colour fills the centre out to 0.315 of the radius and then fades to black at
        // the rim.
        ellipse.Fill = new RadialGradientBrush(new GradientStopCollection
        {
            new GradientStop(Colors.Black, 1),
            new GradientStop((Color)colour!, 0.315),
        });

        Content = ellipse;
        _storyboard = new Storyboard();
        PrepareStartAnimation();
        // Begin with isControllable true restarts the path from its start; the Pause, Seek and
        // SkipToFill calls on this storyboard depend on it being controllable.
        _race.Started += (sender, args) => { _storyboard.Begin(this, true); };
        _race.Resetting += (sender, args) => { PrepareStartAnimation(); };
        _race.Passage += (sender, args) => { SetAnimation(); };
        // Jumps the dot to the end of the current path and holds it there.
        _race.Finished += (sender, args) => { _storyboard.SkipToFill(this); };
        _race.PropertyChanged += (sender, args) =>
        {
            if (args.PropertyName == nameof(IRace.Armband))
            {
                RePaintEllipse();
            }
        };
    }

    /// <summary>
    /// Prepares the start animation.
    /// </summary>
    private void PrepareStartAnimation()
    {
        SetAnimation();
        // Rebuild the animation, rewind it to zero and pause it, so the dot waits at the path
        // start until Started begins it.
        _storyboard.SeekAlignedToLastTick(this, TimeSpan.Zero, TimeSeekOrigin.BeginTime);
        _storyboard.Pause(this);
    }

    /// <summary>
    /// Re-paints the ellipse.
    /// </summary>
    private void RePaintEllipse()
    {
        var ellipse = (System.Windows.Shapes.Ellipse)Content;
        var converter = new RaceArmbandConverter();
        var colour = converter.Convert(_race.Armband, typeof(Color), null!, null!);
        ellipse!.Fill = new RadialGradientBrush(new GradientStopCollection
        {
            new GradientStop(Colors.Black, 1),
            new GradientStop((Color)colour!, 0.315),
        });
    }

    /// <summary>
    /// Sets the animation.
    /// </summary>
    private void SetAnimation()
    {
        // Each call replaces both animations, so only the path for the current lap ever runs.
        _storyboard.Children.Clear();

        double timeInSeconds;
        TimeSpan span;
        var finishLap = decimal.One;
        PathGeometry path;
        switch (_race.Distance.DistanceType)
        {
            case DistanceType.IndividualDistance:
                finishLap = decimal.One;
                path = this.GetIndividualDistancePath((IndividualRace)_race);
                break;

            case DistanceType.TeamSprint:
            case DistanceType.TeamPursuit:
                // 0.5, the lap value compared below for team distances; individual and relay use
                // 1.
                finishLap = new decimal(5, 0, 0, false, 1);
                path = this.GetTeamPath();
                break;

            case DistanceType.TeamRelay:
                finishLap = decimal.One;
                path = this.GetRelayPath((TeamRace)_race);
                break;

            // Any other distance type has no path and stops the rebuild.
            default: throw new ArgumentOutOfRangeException();
        }

        // When the lap equals finishLap, the duration comes from NextPassing, truncated to whole
        // seconds (35.7 becomes 35 s). Otherwise it comes from NextLapEstimate at constant speed,
        // since timeInSeconds stays 0 and no acceleration is applied.
        if (_race.Lap == finishLap)
        {
            timeInSeconds = Convert.ToDouble(_race.NextPassing);
            span = new TimeSpan(0, 0, (int)timeInSeconds);
        }
        else
        {
            timeInSeconds = 0;
            // Seconds to TimeSpan ticks at 10^7 ticks per second, e.g. an estimate of 28.4 gives
            // 284,000,000 ticks, which is 28.4 s.
            span = new TimeSpan(Convert.ToInt64(Convert.ToDouble(_race.NextLapEstimate) * Math.Pow(10, 7)));
        }

        var animationLeft = new DoubleAnimationUsingPath
        {
            PathGeometry = path,
            Duration = new Duration(span),
            Source = PathAnimationSource.X,
            AccelerationRatio = timeInSeconds > 10 ? 10 / timeInSeconds : 0,
        };

        var animationTop = new DoubleAnimationUsingPath
        {
            PathGeometry = path,
            Duration = new Duration(span),
            Source = PathAnimationSource.Y,
            AccelerationRatio = timeInSeconds > 10 ? 10 / timeInSeconds : 0,
        };

        // Both animations target this control's Canvas.Left and Canvas.Top, so the dot must sit
        // directly on a Canvas.
        Storyboard.SetTarget(animationLeft, this);
        Storyboard.SetTargetProperty(animationLeft, new PropertyPath(Canvas.LeftProperty));
        Storyboard.SetTarget(animationTop, this);
        Storyboard.SetTargetProperty(animationTop, new PropertyPath(Canvas.TopProperty));

        _storyboard.Children.Add(animationLeft);
        _storyboard.Children.Add(animationTop);

        // Starts the new path straight away. PrepareStartAnimation then rewinds and pauses it, so
        // the start position is held until Started.
        _storyboard.Begin(this, true);
    }

    /// <summary>
    /// Gets the relay path.
    /// </summary>
    /// <param name="race">The race.</param>
    /// <returns>the relay geometry to use</returns>
    private PathGeometry GetRelayPath(TeamRace race)
    {
        // The start path is used only while Lap is at most 1; later laps use the normal inner-lane
        // path.
        if (this._race.Lap <= decimal.One)
        {
            return this.GetRelayStartPath();
        }

        return this.GetRelayNormalPath();
    }

    /// <summary>
    /// Gets the relay Normal path.
    /// </summary>
    /// <returns>Relay path</returns>
    private PathGeometry GetRelayNormalPath()
    {
        return (PathGeometry)_parent.TryFindResource("InnerLaneNormalPath");
    }

    /// <summary>
    /// Gets the relay start path.
    /// </summary>
    /// <returns>Relay path</returns>
    private PathGeometry GetRelayStartPath()
    {
        return (PathGeometry)_parent.TryFindResource("InnerLaneStart500M");
    }

    private PathGeometry GetTeamPath()
    {
        var startPath = "TeamStraightStart";
        var crossingPath = "TeamCrossingStart";
        // Races that are not a TeamRace, or that have no start location, always use the crossing
        // path.
        var pathName = crossingPath;
        var startLocation = (_race as TeamRace)?.StartLocation;
        if (startLocation.HasValue)
        {
            switch (startLocation.Value)
            {
                case StartLocations.Finish1000M:
                    // Lap % 1 == 0.5 marks a half lap. From the finish straight a half lap uses the
                    // crossing path and a whole lap the straight path; the 1000 m start is the reverse.
                    pathName = (this._race.Lap % decimal.One) == new decimal(5, 0, 0, false, 1) ? crossingPath : startPath;
                    break;
                case StartLocations.Start1000M:
                    pathName = (this._race.Lap % decimal.One) == new decimal(5, 0, 0, false, 1) ? startPath : crossingPath;
                    break;
            }
        }

        return (PathGeometry)_parent.TryFindResource(pathName);
    }

    /// <summary>
    /// Gets the individual distance path.
    /// </summary>
    /// <param name="race">The race.</param>
    /// <returns>individual path</returns>
    private PathGeometry GetIndividualDistancePath(IndividualRace race)
    {
        if (this._race.Lap <= decimal.One)
        {
            return this.GetIndividualStartPath(race);
        }

        return this.GetIndividualNormalPath();
    }

    /// <summary>
    /// Gets the individual start path.
    /// </summary>
    /// <param name="race">The race.</param>
    /// <returns>individual geometric path</returns>
    private PathGeometry GetIndividualStartPath(IndividualRace race)
    {
        string pathName;
        switch (this._race.Distance.TotalDistance)
        {
            // With no distance or 10000, the dot starts on the normal path of the other lane from
            // its start lane.
            case null:
            case 10000:
                pathName = race.StartLane == Lanes.Inner ? "OuterLaneNormalPath" : "InnerLaneNormalPath";
                break;
            case 3000:
                pathName = race.StartLane == Lanes.Inner ? "InnerLaneStart5000M" : "OuterLaneStart5000M";
                break;
            case 300:
                pathName = race.StartLane == Lanes.Inner ? "InnerLaneStart1500M" : "OuterLaneStart1500M";
                break;
            // This guarded case must stay above the plain 100 case, or the plain case would take
            // every 100 before this one is reached.
            case 100 when race.Armband is Armbands.BlueGirl or Armbands.RedBoy:
                pathName = "WarmUpLaneStart100M";
                break;
            case 100:
            case 2500:
                pathName = race.StartLane == Lanes.Inner ? "InnerLaneStart500M" : "OuterLaneStart500M";
                break;

            default:
                // The resource name is built from the distance, e.g. 500 in the inner lane gives
                // "InnerLaneStart500M". If no such resource exists, TryFindResource returns null.
                pathName = race.StartLane == Lanes.Inner ? $"InnerLaneStart{this._race.Distance.TotalDistance}M" : $"OuterLaneStart{this._race.Distance.TotalDistance}M";
                break;
        }

        return (PathGeometry)_parent.TryFindResource(pathName);
    }

    /// <summary>
    /// Gets the individual path for the given lane.
    /// </summary>
    /// <returns>individual geometric path</returns>
    private PathGeometry GetIndividualNormalPath()
    {
        // Fallback for races that are not an IndividualRace.
        var pathName = "InnerLaneNormalPath";
        if (_race is IndividualRace race)
        {
            // 1000 has its own lane paths; every other distance uses the normal path of the
            // current lane.
            if (race.Distance.TotalDistance == 1000)
            {
                pathName = race.Lane == Lanes.Inner ? "InnerLane1000MPath" : "OuterLane1000MPath";
            }
            else
            {
                pathName = race.Lane == Lanes.Inner ? "InnerLaneNormalPath" : "OuterLaneNormalPath";
            }
        }

        return (PathGeometry)_parent.TryFindResource(pathName);
    }
}
