/*
 * Draws a non-interactive progress strip for one scan task. It has a translucent accent fill
 * scaled to Percent, a thin sliding bar for indeterminate scans, a shortened root path, and a
 * progress text that swaps to "done" when the task completes. Every dependency property change
 * goes through OnStateChanged into UpdateState, which animates only once the control is loaded and
 * motion is enabled. Loaded reapplies state without animation, SizeChanged reclips the corners and
 * restarts the sliding bar for the new width, and Unloaded stops all animations.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DiskLens.App.Controls;

public sealed class ScanTaskProgressControl : Grid
{
    public static readonly DependencyProperty PercentProperty =
        DependencyProperty.Register(
            nameof(Percent),
            typeof(double),
            typeof(ScanTaskProgressControl),
            new PropertyMetadata(0.0, OnStateChanged));

    public static readonly DependencyProperty RootLabelProperty =
        DependencyProperty.Register(
            nameof(RootLabel),
            typeof(string),
            typeof(ScanTaskProgressControl),
            new PropertyMetadata(string.Empty, OnStateChanged));

    public static readonly DependencyProperty ProgressTextProperty =
        DependencyProperty.Register(
            nameof(ProgressText),
            typeof(string),
            typeof(ScanTaskProgressControl),
            new PropertyMetadata("0%", OnStateChanged));

    public static readonly DependencyProperty IsCompleteProperty =
        DependencyProperty.Register(
            nameof(IsComplete),
            typeof(bool),
            typeof(ScanTaskProgressControl),
            new PropertyMetadata(false, OnStateChanged));

    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(
            nameof(IsIndeterminate),
            typeof(bool),
            typeof(ScanTaskProgressControl),
            new PropertyMetadata(false, OnStateChanged));

    public static readonly DependencyProperty IsMotionEnabledProperty =
        DependencyProperty.Register(
            nameof(IsMotionEnabled),
            typeof(bool),
            typeof(ScanTaskProgressControl),
            new PropertyMetadata(true, OnStateChanged));

    /// <summary>
    /// ScaleX from 0 to 1 is the fraction of the width the fill covers, growing from the left edge
    /// because the fill keeps the default transform origin.
    /// </summary>
    private readonly ScaleTransform _fillScale;
    private readonly ScaleTransform _doneScale;
    private readonly TranslateTransform _doneOffset;
    private readonly TranslateTransform _scanOffset;
    private readonly Border _scanIndicator;
    private readonly TextBlock _root;
    private readonly TextBlock _percent;
    private readonly TextBlock _done;
    /// <summary>
    /// Completion state seen by the previous UpdateState, so the "done" transition plays once per
    /// false-to-true change rather than on every later update.
    /// </summary>
    private bool _wasComplete;
    /// <summary>
    /// True while the endless sweep runs, so repeated updates don't restart it from the left;
    /// cleared on resize and unload so the next call builds a sweep for the current width.
    /// </summary>
    private bool _indicatorAnimating;

    public ScanTaskProgressControl()
    {
        _fillScale = new ScaleTransform(0, 1);
        _doneScale = new ScaleTransform(1, 1);
        _doneOffset = new TranslateTransform();
        _scanOffset = new TranslateTransform();
        _scanIndicator = new Border
        {
            Height = 2,
            Width = 32,
            Opacity = 0.8,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed
        };
        _root = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        _percent = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _done = new TextBlock
        {
            Text = "done",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Opacity = 0,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // Purely visual, so hit testing is off and clicks reach the elements beneath.
        IsHitTestVisible = false;

        // Children are added as fill, indicator, then text content, so the text draws above both
        // bars.
        var fill = new Border
        {
            Opacity = 0.24,
            RenderTransform = _fillScale
        };
        fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        Children.Add(fill);

        _scanIndicator.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        _scanIndicator.RenderTransform = _scanOffset;
        Children.Add(_scanIndicator);

        // Column 1 has a fixed width and holds _percent and _done in the same cell, so they
        // crossfade in place; column 0 takes the rest and trims the path with an ellipsis.
        var content = new Grid
        {
            Margin = new Thickness(10, 0, 32, 0)
        };
        content.ColumnDefinitions.Add(new ColumnDefinition());
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
        _root.Margin = new Thickness(0, 0, 6, 0);
        content.Children.Add(_root);
        Grid.SetColumn(_percent, 1);
        Grid.SetColumn(_done, 1);
        content.Children.Add(_percent);
        content.Children.Add(_done);
        Children.Add(content);

        foreach (var text in new[] { _root, _percent, _done })
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        }

        var doneRenderTransform = new TransformGroup();
        doneRenderTransform.Children.Add(_doneScale);
        doneRenderTransform.Children.Add(_doneOffset);
        _done.RenderTransform = doneRenderTransform;
        SizeChanged += (_, _) =>
        {
            // A RectangleGeometry has a fixed size, so the rounded clip is rebuilt on every
            // resize; it also hides the sweep bar while it is outside the strip.
            Clip = new RectangleGeometry(new Rect(RenderSize), 5, 5);
            // Clearing the flag stops UpdateIndeterminate from returning early, so the sweep
            // restarts with the new ActualWidth as its end point.
            _indicatorAnimating = false;
            UpdateIndeterminate(IsLoaded && IsMotionEnabled);
        };
        // A control that is already complete when loaded shows "done" at once, and the fill jumps
        // straight to its target.
        Loaded += (_, _) => UpdateState(animate: false);
        Unloaded += (_, _) => StopAnimations();
    }

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public string RootLabel
    {
        get => (string)GetValue(RootLabelProperty);
        set => SetValue(RootLabelProperty, value);
    }

    public string ProgressText
    {
        get => (string)GetValue(ProgressTextProperty);
        set => SetValue(ProgressTextProperty, value);
    }

    public bool IsComplete
    {
        get => (bool)GetValue(IsCompleteProperty);
        set => SetValue(IsCompleteProperty, value);
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public bool IsMotionEnabled
    {
        get => (bool)GetValue(IsMotionEnabledProperty);
        set => SetValue(IsMotionEnabledProperty, value);
    }

    private static void OnStateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var control = (ScanTaskProgressControl)sender;
        // Before loading, or with motion disabled, every change is applied instantly.
        control.UpdateState(control.IsLoaded && control.IsMotionEnabled);
    }

    private void UpdateState(bool animate)
    {
        UpdateRootLabel();
        _percent.Text = ProgressText;
        UpdateIndeterminate(animate);
        // Fraction of the width to fill: 42.5 gives 0.425, 150 gives 1, and NaN or infinity gives
        // 0.
        var target = Math.Clamp(double.IsFinite(Percent) ? Percent : 0, 0, 100) / 100.0;
        // Read before clearing, so a new animation starts from the fill's current on-screen width
        // even mid-animation.
        var start = _fillScale.ScaleX;
        _fillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        // Setting the base value means the no-animation path lands at target, and removing the
        // animation later reveals the correct width.
        _fillScale.ScaleX = target;
        // Skips a pointless animation for negligible changes, such as 0.5 to 0.50005.
        if (animate && Math.Abs(start - target) > 0.0001)
        {
            _fillScale.BeginAnimation(
                ScaleTransform.ScaleXProperty,
                new DoubleAnimation(start, target, TimeSpan.FromMilliseconds(300))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
        }

        // Timeline: the percent text fades out from 300 to 430 ms, after the 300 ms fill
        // animation. "done" fades in from 410 to 580 ms. It moves from 3 px down to -1 at 600 ms
        // and settles at 0 at 750 ms, while scaling from 0.94 to 1 with a slight BackEase
        // overshoot.
        if (IsComplete && !_wasComplete && animate)
        {
            // Delayed animations leave the base value showing until their BeginTime, so these
            // bases keep the percent visible and "done" hidden during the delay.
            _percent.Opacity = 1;
            _done.Opacity = 0;
            _percent.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(130)) { BeginTime = TimeSpan.FromMilliseconds(300) });
            _done.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)) { BeginTime = TimeSpan.FromMilliseconds(410) });
            var y = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(410) };
            y.KeyFrames.Add(new EasingDoubleKeyFrame(3, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            y.KeyFrames.Add(new EasingDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(190)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            y.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(340)), new CubicEase { EasingMode = EasingMode.EaseOut }));
            _doneOffset.BeginAnimation(TranslateTransform.YProperty, y);
            foreach (var scaleAxis in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            {
                _doneScale.BeginAnimation(
                    scaleAxis,
                    new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(340))
                    {
                        BeginTime = TimeSpan.FromMilliseconds(410),
                        EasingFunction = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut }
                    });
            }
        }
        else if (!IsComplete || !animate)
        {
            // Animations are removed first, otherwise held end values would hide the snapped base
            // opacities.
            StopStatusAnimations();
            _percent.Opacity = IsComplete ? 0 : 1;
            _done.Opacity = IsComplete ? 1 : 0;
        }

        _wasComplete = IsComplete;
    }

    private void UpdateRootLabel()
    {
        // Paths longer than 16 characters become the volume, an ellipsis and the last segment. For
        // example, "C:\Data\Archive\Reports\Quarterly\" trims to a leaf of "Quarterly" and shows
        // "C:\…\Quarterly".
        var fullPath = RootLabel ?? string.Empty;
        if (fullPath.Length > 16)
        {
            var trimmed = fullPath.TrimEnd('\\', '/');
            var leaf = Path.GetFileName(trimmed);
            var volume = Path.GetPathRoot(fullPath) ?? string.Empty;
            // The length check leaves a path that is nothing beyond its root unchanged, since
            // there is no segment to show after the ellipsis.
            if (!string.IsNullOrEmpty(leaf) &&
                trimmed.Length > volume.TrimEnd('\\', '/').Length)
            {
                fullPath = volume + "…\\" + leaf;
            }
        }

        _root.Text = fullPath;
    }

    private void UpdateIndeterminate(bool animate)
    {
        // Hidden once complete, even if IsIndeterminate is still true.
        var visible = IsIndeterminate && !IsComplete;
        _scanIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The sweep's end point depends on the width, so before layout the bar stays parked and
        // SizeChanged starts it later.
        if (visible && animate && ActualWidth > 0)
        {
            // Keeps a running sweep seamless across frequent progress updates.
            if (_indicatorAnimating)
            {
                return;
            }

            // Runs from -32, just off the left edge for a 32-wide bar, to ActualWidth, just past
            // the right edge, every 1.8 s.
            _scanOffset.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(-32, ActualWidth, TimeSpan.FromMilliseconds(1800))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                });
            _indicatorAnimating = true;
        }
        else
        {
            _scanOffset.BeginAnimation(TranslateTransform.XProperty, null);
            // The bar is parked centred, even when hidden. A width of 200 gives X = 84, and widths
            // under 32 give 0.
            _scanOffset.X = Math.Max(0, (ActualWidth - 32) / 2);
            _indicatorAnimating = false;
        }
    }

    /// <summary>
    /// Removing each animation reverts its property to the base value; callers then set the base
    /// opacities they need.
    /// </summary>
    private void StopStatusAnimations()
    {
        _percent.BeginAnimation(UIElement.OpacityProperty, null);
        _done.BeginAnimation(UIElement.OpacityProperty, null);
        _doneOffset.BeginAnimation(TranslateTransform.YProperty, null);
        _doneScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _doneScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    /// <summary>
    /// Runs on Unloaded. The fill reverts to the base ScaleX that UpdateState already set, so no
    /// width is lost, and Loaded reapplies the full state.
    /// </summary>
    private void StopAnimations()
    {
        _fillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scanOffset.BeginAnimation(TranslateTransform.XProperty, null);
        _indicatorAnimating = false;
        StopStatusAnimations();
    }
}
