/*
 * Shows a bell only while IsRinging is true. While it is also loaded, visible and system
 * client-area animation is on, the bell swings through a repeating 0.75 s keyframe animation on
 * the ShakeRotation and ShakeNudge transforms. Changes to IsRinging, Loaded and IsVisibleChanged
 * rebuild the animation, and Unloaded stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FenraTor.Scoreboard.ViewModels.Scoreboard;

namespace FenraTor.Scoreboard.Views.Scoreboard;

public partial class BellView : UserControl
{
    public static readonly DependencyProperty IsRingingProperty =
        DependencyProperty.Register(nameof(IsRinging), typeof(bool), typeof(BellView),
            new PropertyMetadata(false, (owner, _) => ((BellView)owner).UpdateAnimation()));

    public bool IsRinging
    {
        get => (bool)GetValue(IsRingingProperty);
        set => SetValue(IsRingingProperty, value);
    }

    public BellView()
    {
        InitializeComponent();
        // Starts collapsed to match IsRinging's default of false.
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    private void UpdateAnimation()
    {
        // Named transforms do not exist until InitializeComponent has run.
        if (ShakeRotation == null) return;
        // Clears any running animation, so every early return below leaves the bell at rest.
        StopAnimation();
        Visibility = IsRinging ? Visibility.Visible : Visibility.Collapsed;
        if (!IsRinging || !IsLoaded || !IsVisible || !SystemParameters.ClientAreaAnimation) return;

        var duration = TimeSpan.FromSeconds(0.75);
        var rotation = new DoubleAnimationUsingKeyFrames { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        var nudge = new DoubleAnimationUsingKeyFrames { Duration = duration, RepeatBehavior = RepeatBehavior.Forever };
        // 左右へ一度傾いた後に反対へ揺れ、急に止めない減衰キー。
        double[] times = [0, 0.08, 0.2, 0.35, 0.5, 0.65, 0.78, 0.9, 1];
        // Rotation angles in degrees, paired with X offsets in nudges.
        double[] angles = [0, 35, -22, 15, -9, 5, -3, 1, 0];
        double[] nudges = [0, 1, -1, 1, 0, 0, 0, 0, 0];
        for (var index = 0; index < times.Length; index++)
        {
            // Easing grows gentler as the swing decays: the first two keys use one spline, keys 2
            // to 4 another, and the rest a third.
            var spline = index <= 1 ? new KeySpline(.2, 0, .8, 1) : index <= 4 ? new KeySpline(.3, 0, .7, 1) : new KeySpline(.4, 0, .6, 1);
            // Times are fractions of the duration, so 0.2 becomes 0.15 s.
            var time = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(times[index] * duration.TotalSeconds));
            rotation.KeyFrames.Add(new SplineDoubleKeyFrame(angles[index], time, spline));
            nudge.KeyFrames.Add(new SplineDoubleKeyFrame(nudges[index], time, spline));
        }
        ShakeRotation.BeginAnimation(RotateTransform.AngleProperty, rotation);
        ShakeNudge.BeginAnimation(TranslateTransform.XProperty, nudge);
    }

    private void StopAnimation()
    {
        // Passing null removes the animation and returns the property to its base value.
        ShakeRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        ShakeNudge.BeginAnimation(TranslateTransform.XProperty, null);
    }
}
