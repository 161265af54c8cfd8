/*
 * Draws and runs a small hexagon stacking game as a WPF element, with all drawing done in
 * OnRender. Setting IsActive to true resets the board and shows a start overlay. Enter, Space or a
 * click on the overlay button starts a run, and a DispatcherTimer then calls AdvanceFrame about
 * every 16 ms. Each frame eases the drawn rotation toward the stepped target, spawns pieces, moves
 * them inward and lands them on one of six lane stacks, where TryResolveMatches clears runs of
 * equal top colors. Falling pieces keep fixed world lanes while stacks are indexed relative to the
 * core, and _rotationSteps maps one to the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskLens.App.Controls;

public sealed class HextrisScanControl : FrameworkElement
{
    /// <summary>
    /// Ready and GameOver each show an overlay with a button, and Running is the only state in
    /// which frames advance and rotation input applies.
    /// </summary>
    private enum GameState
    {
        Ready,
        Running,
        GameOver
    }

    /// <summary>
    /// WorldLane is a screen-fixed lane that never rotates. Distance is the radial distance from
    /// the center to the piece's inner edge, and it shrinks every frame.
    /// </summary>
    private sealed class FallingPiece
    {
        public FallingPiece(int worldLane, int colorIndex, double distance)
        {
            WorldLane = worldLane;
            ColorIndex = colorIndex;
            Distance = distance;
        }

        public int WorldLane { get; }

        public int ColorIndex { get; }

        public double Distance { get; set; }
    }

    /// <summary>
    /// Sets only how often frames are attempted, because the motion step comes from measured
    /// stopwatch time clamped in AdvanceFrame.
    /// </summary>
    private const double TickIntervalMilliseconds = 16;
    /// <summary>
    /// Units per second. UpdateFallingPieces adds score * 0.18 capped at 90, so the top speed of
    /// 166 is reached at a score of 500.
    /// </summary>
    private const double BaseFallSpeed = 76;
    private const double RotationStepDegrees = 60;
    /// <summary>
    /// The lerp fraction per frame is delta * 14, capped at 1, so a 16 ms frame closes 22.4% of the
    /// remaining rotation gap.
    /// </summary>
    private const double RotationSmoothing = 14;
    /// <summary>
    /// Stacks start at CoreRadius + RingGap = 54 from the center, and each stacked segment adds
    /// SegmentDepth (24) radially.
    /// </summary>
    private const double CoreRadius = 44;
    private const double RingGap = 10;
    private const double SegmentDepth = 24;
    private const int LaneCount = 6;
    /// <summary>
    /// Minimum number of neighbouring lanes, wrapping around the ring, whose top colors must match
    /// before they clear.
    /// </summary>
    private const int MatchThreshold = 3;
    /// <summary>
    /// A landing that leaves a lane at 6 segments ends the run, and a full lane reaches 54 + 6 * 24
    /// = 198 from the center.
    /// </summary>
    private const int MaxLaneHeight = 6;
    private const string StartLabel = "Start Game";
    private const string RestartLabel = "Restart";

    /// <summary>
    /// Piece and stack color indices point into this array, and NormalizeColorIndex wraps any index
    /// into its four entries.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(244, 73, 63),
        Color.FromRgb(250, 197, 24),
        Color.FromRgb(27, 205, 127),
        Color.FromRgb(47, 150, 221)
    };

    /// <summary>
    /// Frozen brushes can be held in static fields and shared by every instance of the control.
    /// </summary>
    private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(239, 243, 246)));
    private static readonly Brush OuterHexBrush = Freeze(new SolidColorBrush(Color.FromRgb(206, 213, 220)));
    private static readonly Brush CoreBrush = Freeze(new SolidColorBrush(Color.FromRgb(43, 59, 78)));
    private static readonly Brush HudLabelBrush = Freeze(new SolidColorBrush(Color.FromRgb(194, 203, 212)));
    private static readonly Brush HudValueBrush = Freeze(new SolidColorBrush(Color.FromRgb(52, 72, 93)));
    private static readonly Brush OverlayBrush = Freeze(new SolidColorBrush(Color.FromArgb(220, 248, 251, 253)));
    private static readonly Brush OverlayTitleBrush = Freeze(new SolidColorBrush(Color.FromRgb(15, 23, 42)));
    private static readonly Brush OverlayBodyBrush = Freeze(new SolidColorBrush(Color.FromRgb(92, 108, 124)));
    private static readonly Brush ButtonBrush = Freeze(new SolidColorBrush(Color.FromRgb(59, 130, 246)));
    private static readonly Brush ButtonTextBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 255, 255)));
    private static readonly Brush AccentBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 198, 30)));

    private static readonly Pen OuterHexPen = CreatePen(Color.FromRgb(52, 152, 219), 3.2);
    private static readonly Pen OverlayPen = CreatePen(Color.FromRgb(214, 225, 235), 1);
    private static readonly Pen ButtonPen = CreatePen(Color.FromRgb(37, 99, 235), 1);

    private static readonly Typeface LightTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface SemiboldTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface BoldTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Only differences between its readings are used, so its starting point does not matter.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly Random _random = new();
    private readonly List<FallingPiece> _fallingPieces = new();
    /// <summary>
    /// One list per core-relative lane, holding color indices from innermost [0] to outermost [^1],
    /// so [^1] is the top that matching compares.
    /// </summary>
    private readonly List<int>[] _laneStacks = Enumerable.Range(0, LaneCount).Select(_ => new List<int>()).ToArray();

    private GameState _currentState = GameState.Ready;
    /// <summary>
    /// Reset whenever a run starts or the control activates, so the first frame's delta does not
    /// include idle time.
    /// </summary>
    private long _lastTickMilliseconds;
    /// <summary>
    /// An unbounded count of 60° steps that may go negative, and NormalizeLane folds it into 0–5
    /// wherever lanes are mapped.
    /// </summary>
    private int _rotationSteps;
    /// <summary>
    /// The drawn rotation trails _rotationSteps * 60 and is used only for drawing, while landing
    /// uses _rotationSteps directly.
    /// </summary>
    private double _currentRotationDegrees;
    private int _score;
    private int _bestScore;
    /// <summary>
    /// Holds the score at game over for the overlay title, and ResetBoard clears it.
    /// </summary>
    private int _lastRunScore;
    /// <summary>
    /// Written by DrawOverlay during render and read by the mouse handler. It is Rect.Empty
    /// whenever no overlay is drawn, and Contains on an empty rect is false, so a stale button
    /// cannot be clicked.
    /// </summary>
    private Rect _callToActionRect = Rect.Empty;

    /// <summary>
    /// AffectsRender redraws the control on change, and OnIsActiveChanged resets the game state.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(HextrisScanControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsActiveChanged));

    public HextrisScanControl()
    {
        // Keyboard events reach OnKeyDown only if the element can take focus, and the Focus calls
        // elsewhere rely on this.
        Focusable = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;

        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(TickIntervalMilliseconds), DispatcherPriority.Render, (_, _) => AdvanceFrame(), Dispatcher);
        // This DispatcherTimer constructor overload starts the timer right away, so it is stopped
        // here until StartGame runs.
        _timer.Stop();
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // The background is drawn before the size check, so a zero-sized control still produces a
        // valid, empty drawing.
        var rect = new Rect(0, 0, ActualWidth, ActualHeight);
        drawingContext.DrawRoundedRectangle(BackgroundBrush, null, rect, 18, 18);

        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // The center sits 8 units below the middle to leave room for the HUD, and DrawHud repeats
        // the same offset so the score lands on the core.
        var center = new Point(ActualWidth / 2, ActualHeight / 2 + 8);
        // Only the decorative hexagon and the slashes scale with size. For 400×300 the outer
        // radius is 108 and the inner hex radius is 66.96, while stacks and pieces use fixed
        // units.
        var outerRadius = Math.Min(ActualWidth, ActualHeight) * 0.36;
        var innerHexRadius = outerRadius * 0.62;

        // Drawn back to front: the core covers the inner ends of stacks and pieces, and the HUD's
        // score text is drawn over the core.
        DrawDecorativeAccents(drawingContext, center, outerRadius);
        DrawOuterHexagon(drawingContext, center, innerHexRadius);
        DrawAttachedSegments(drawingContext, center);
        DrawFallingPieces(drawingContext, center);
        DrawCore(drawingContext, center);
        DrawHud(drawingContext);

        // With the control inactive no overlay is drawn, so the button rect is cleared and clicks
        // cannot start a run.
        if (!IsActive)
        {
            _callToActionRect = Rect.Empty;
            return;
        }

        switch (_currentState)
        {
            case GameState.Ready:
                DrawOverlay(drawingContext, center, "Hextris Scan Break", "Rotate the center with A / D or Left / Right. Match 3 colors to clear.", StartLabel);
                break;
            case GameState.GameOver:
                DrawOverlay(drawingContext, center, $"Game Over - {_lastRunScore}", "Stacks reached the core. Restart and keep the scan break going.", RestartLabel);
                break;
            default:
                _callToActionRect = Rect.Empty;
                break;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();

        if (!IsActive)
        {
            return;
        }

        var position = e.GetPosition(this);
        // During a run, a left click anywhere rotates one step right, whatever the click position.
        if (_currentState == GameState.Running)
        {
            RotateRight();
            e.Handled = true;
            return;
        }

        // Outside a run, only a click inside the button rect from the last render starts or
        // restarts.
        if (!_callToActionRect.Contains(position))
        {
            return;
        }

        if (_currentState == GameState.Ready)
        {
            StartGame();
            e.Handled = true;
            return;
        }

        if (_currentState == GameState.GameOver)
        {
            RestartGame();
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (!IsActive)
        {
            return;
        }

        if (_currentState == GameState.Running)
        {
            // A and Left decrement the step count, while D and Right increment it.
            if (e.Key is Key.A or Key.Left)
            {
                RotateLeft();
                e.Handled = true;
                return;
            }

            if (e.Key is Key.D or Key.Right)
            {
                RotateRight();
                e.Handled = true;
            }

            return;
        }

        // Outside a run, only Enter or Space start or restart, and other keys pass through
        // unhandled.
        if (e.Key is not (Key.Return or Key.Space))
        {
            return;
        }

        if (_currentState == GameState.Ready)
        {
            StartGame();
            e.Handled = true;
            return;
        }

        if (_currentState == GameState.GameOver)
        {
            RestartGame();
            e.Handled = true;
        }
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((HextrisScanControl)d).HandleIsActiveChanged((bool)e.NewValue);
    }

    private void HandleIsActiveChanged(bool isActive)
    {
        // The timer stops in both directions. Activating resets the board but leaves it in Ready,
        // while deactivating keeps the stacks and scores on screen without an overlay. _bestScore
        // survives both.
        _timer.Stop();
        _callToActionRect = Rect.Empty;

        if (isActive)
        {
            ResetBoard();
            _currentState = GameState.Ready;
            _lastTickMilliseconds = _stopwatch.ElapsedMilliseconds;
            Focus();
        }
        else
        {
            _currentState = GameState.Ready;
        }

        InvalidateVisual();
    }

    private void StartGame()
    {
        if (!IsActive)
        {
            return;
        }

        ResetBoard();
        _currentState = GameState.Running;
        // Resetting the tick time here keeps the first frame's delta small instead of spanning the
        // time spent on the overlay.
        _lastTickMilliseconds = _stopwatch.ElapsedMilliseconds;
        _timer.Start();
        Focus();
        InvalidateVisual();
    }

    private void RestartGame()
    {
        StartGame();
    }

    private void AdvanceFrame()
    {
        // Guards against ticks that arrive after deactivation or game over.
        if (!IsActive || _currentState != GameState.Running)
        {
            return;
        }

        var now = _stopwatch.ElapsedMilliseconds;
        // The delta is clamped to 8–40 ms, so a 200 ms stall advances motion by only 40 ms and
        // pieces cannot jump far past their landing point. A normal 16 ms tick gives 0.016.
        var deltaSeconds = Math.Clamp((now - _lastTickMilliseconds) / 1000.0, 0.008, 0.04);
        _lastTickMilliseconds = now;

        // Rotation is eased before landing checks run, though landing uses the integer steps
        // rather than the eased angle.
        UpdateRotation(deltaSeconds);
        SpawnWaveIfNeeded();
        UpdateFallingPieces(deltaSeconds);
        InvalidateVisual();
    }

    private void UpdateRotation(double deltaSeconds)
    {
        var targetRotation = _rotationSteps * RotationStepDegrees;
        _currentRotationDegrees = Lerp(_currentRotationDegrees, targetRotation, Math.Min(1, deltaSeconds * RotationSmoothing));
    }

    private void SpawnWaveIfNeeded()
    {
        // A wave spawns when no pieces are falling or when the newest piece, the last one
        // appended, has fallen to a distance of 170 or less.
        if (_fallingPieces.Count > 0 && _fallingPieces[^1].Distance > 170)
        {
            return;
        }

        // About a 28% chance of a two-piece wave.
        var pieceCount = _random.NextDouble() > 0.72 ? 2 : 1;
        var chosenLanes = new HashSet<int>();

        for (var index = 0; index < pieceCount; index++)
        {
            var lane = _random.Next(LaneCount);
            // The set keeps the two pieces of a wave in different lanes, and with at most 2 of 6
            // lanes taken the retry loop ends.
            while (!chosenLanes.Add(lane))
            {
                lane = _random.Next(LaneCount);
            }

            // Pieces start between 320 and 410 units from the center.
            _fallingPieces.Add(new FallingPiece(lane, _random.Next(Palette.Length), 320 + _random.NextDouble() * 90));
        }
    }

    private void UpdateFallingPieces(double deltaSeconds)
    {
        var speed = BaseFallSpeed + Math.Min(90, _score * 0.18);

        // Walking backwards lets RemoveAt drop a landed piece without shifting pieces not yet
        // visited.
        for (var index = _fallingPieces.Count - 1; index >= 0; index--)
        {
            var piece = _fallingPieces[index];
            piece.Distance -= speed * deltaSeconds;

            // Maps the world lane to a stack index as (world − steps) mod 6. With steps = 1, world
            // lane 0 maps to stack 5, which is drawn at 5 * 60 + 60 = 360°, the same place as
            // world lane 0.
            var relativeLane = NormalizeLane(piece.WorldLane - _rotationSteps);
            var stackHeight = _laneStacks[relativeLane].Count * SegmentDepth;
            // A piece lands once its inner edge is within 10.8 of the stack top. An empty lane
            // lands at 54 + 10.8 = 64.8, and a lane holding two segments lands at 112.8.
            var landingDistance = CoreRadius + RingGap + stackHeight + SegmentDepth * 0.45;
            if (piece.Distance > landingDistance)
            {
                continue;
            }

            _fallingPieces.RemoveAt(index);
            _laneStacks[relativeLane].Add(piece.ColorIndex);
            // Each landed piece scores 4.
            _score += 4;
            _bestScore = Math.Max(_bestScore, _score);

            // Matches clear before the height check, so a landing that completes a match can lower
            // its lane below 6 and avoid game over.
            TryResolveMatches();

            if (_laneStacks[relativeLane].Count >= MaxLaneHeight)
            {
                EnterGameOver();
                // Returning stops this frame's remaining pieces from moving or landing after game
                // over.
                return;
            }
        }
    }

    /// <summary>
    /// A clear exposes new tops that can form new matches, so the scan repeats until a full pass
    /// finds none. Each pass clears at most one streak.
    /// </summary>
    private void TryResolveMatches()
    {
        var matched = true;
        while (matched)
        {
            matched = false;
            var visited = new bool[LaneCount];

            for (var lane = 0; lane < LaneCount; lane++)
            {
                if (visited[lane] || _laneStacks[lane].Count == 0)
                {
                    continue;
                }

                // A streak walks only forward and wraps. If lanes 5, 0 and 1 share a top color,
                // lane 0 finds just [0,1], but lane 5 walks 5→0→1, since the walk ignores visited,
                // and matches.
                var color = _laneStacks[lane][^1];
                var streak = new List<int> { lane };
                visited[lane] = true;

                // The step limit caps a streak at six lanes, so a ring of one color does not loop
                // forever.
                for (var step = 1; step < LaneCount; step++)
                {
                    var nextLane = (lane + step) % LaneCount;
                    if (_laneStacks[nextLane].Count == 0 || _laneStacks[nextLane][^1] != color)
                    {
                        break;
                    }

                    streak.Add(nextLane);
                    visited[nextLane] = true;
                }

                if (streak.Count < MatchThreshold)
                {
                    continue;
                }

                foreach (var streakLane in streak)
                {
                    // Removes only the top segment of each lane in the streak.
                    _laneStacks[streakLane].RemoveAt(_laneStacks[streakLane].Count - 1);
                }

                // Scores 18 per cleared lane, so a three-lane match adds 54.
                _score += streak.Count * 18;
                _bestScore = Math.Max(_bestScore, _score);
                matched = true;
                // Restarts the pass with a fresh visited array, because the tops have changed.
                break;
            }
        }
    }

    private void EnterGameOver()
    {
        // Stopping the timer ends frame updates, and only StartGame restarts it.
        _timer.Stop();
        _currentState = GameState.GameOver;
        _lastRunScore = _score;
        _bestScore = Math.Max(_bestScore, _score);
        InvalidateVisual();
    }

    /// <summary>
    /// Changes only the target. The drawing eases toward it, but lane mapping for landing switches
    /// at once.
    /// </summary>
    private void RotateLeft()
    {
        _rotationSteps--;
    }

    private void RotateRight()
    {
        _rotationSteps++;
    }

    /// <summary>
    /// Clears everything except _bestScore, which lasts for the life of the control.
    /// </summary>
    private void ResetBoard()
    {
        foreach (var lane in _laneStacks)
        {
            lane.Clear();
        }

        _fallingPieces.Clear();
        _score = 0;
        _lastRunScore = 0;
        _rotationSteps = 0;
        _currentRotationDegrees = 0;
    }

    private void DrawHud(DrawingContext drawingContext)
    {
        // FormattedText needs the DPI scale to lay out glyphs correctly.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var bestLabel = CreateText("HIGH SCORE", LightTypeface, 12.5, HudLabelBrush, pixelsPerDip);
        drawingContext.DrawText(bestLabel, new Point((ActualWidth - bestLabel.Width) / 2, 6));

        var bestValue = CreateText(_bestScore.ToString(CultureInfo.InvariantCulture), LightTypeface, 26, HudValueBrush, pixelsPerDip);
        drawingContext.DrawText(bestValue, new Point((ActualWidth - bestValue.Width) / 2, 20));

        var score = CreateText(_score.ToString(CultureInfo.InvariantCulture), SemiboldTypeface, 22, Brushes.White, pixelsPerDip);
        var center = new Point(ActualWidth / 2, ActualHeight / 2 + 8);
        drawingContext.DrawText(score, new Point(center.X - score.Width / 2, center.Y - score.Height / 2 + 2));
    }

    private void DrawDecorativeAccents(DrawingContext drawingContext, Point center, double outerRadius)
    {
        DrawSlash(drawingContext, new Point(center.X - outerRadius - 88, center.Y - 18), 160, -28);
        DrawSlash(drawingContext, new Point(center.X + outerRadius + 88, center.Y + 18), 160, 28);
    }

    private void DrawSlash(DrawingContext drawingContext, Point center, double length, double rotationDegrees)
    {
        drawingContext.PushTransform(new TranslateTransform(center.X, center.Y));
        drawingContext.PushTransform(new RotateTransform(rotationDegrees));
        // The rect runs from x = -12 with a width of 24, so it is centered on the transformed
        // origin.
        drawingContext.DrawRoundedRectangle(AccentBrush, null, new Rect(-12, -length / 2, SegmentDepth, length), 8, 8);
        drawingContext.Pop();
        drawingContext.Pop();
    }

    private void DrawOuterHexagon(DrawingContext drawingContext, Point center, double radius)
    {
        var geometry = CreateHexagonGeometry(center, radius, 0);
        drawingContext.DrawGeometry(OuterHexBrush, OuterHexPen, geometry);
    }

    private void DrawCore(DrawingContext drawingContext, Point center)
    {
        // The core uses the eased rotation so it turns together with the stacks drawn around it.
        var geometry = CreateHexagonGeometry(center, CoreRadius, _currentRotationDegrees);
        drawingContext.DrawGeometry(CoreBrush, null, geometry);
    }

    private void DrawAttachedSegments(DrawingContext drawingContext, Point center)
    {
        for (var lane = 0; lane < LaneCount; lane++)
        {
            for (var depth = 0; depth < _laneStacks[lane].Count; depth++)
            {
                // Each stacked segment starts at 54 + depth * 24 from the center and is rotated by
                // the drawn angle.
                var geometry = CreateSegmentGeometry(center, lane, depth, SegmentDepth, CoreRadius + RingGap, _currentRotationDegrees);
                drawingContext.DrawGeometry(CreateColorBrush(_laneStacks[lane][depth]), null, geometry);
            }
        }
    }

    private void DrawFallingPieces(DrawingContext drawingContext, Point center)
    {
        // Farthest pieces are drawn first so nearer ones paint over them. Base rotation 0 keeps
        // pieces in world lanes.
        foreach (var piece in _fallingPieces.OrderByDescending(item => item.Distance))
        {
            var geometry = CreateSegmentGeometry(center, piece.WorldLane, 0, SegmentDepth, piece.Distance, 0);
            drawingContext.DrawGeometry(CreateColorBrush(piece.ColorIndex), null, geometry);
        }
    }

    private void DrawOverlay(DrawingContext drawingContext, Point center, string title, string body, string buttonText)
    {
        // The panel is at most 330 wide and narrows to ActualWidth − 56 on small controls.
        var overlayWidth = Math.Min(ActualWidth - 56, 330);
        var overlayHeight = 144;
        var overlayRect = new Rect(center.X - overlayWidth / 2, center.Y - overlayHeight / 2, overlayWidth, overlayHeight);
        drawingContext.DrawRoundedRectangle(OverlayBrush, OverlayPen, overlayRect, 18, 18);

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var titleText = CreateText(title, BoldTypeface, 20, OverlayTitleBrush, pixelsPerDip, overlayRect.Width - 44);
        drawingContext.DrawText(titleText, new Point(overlayRect.X + 22, overlayRect.Y + 18));

        var bodyText = CreateText(body, LightTypeface, 12.5, OverlayBodyBrush, pixelsPerDip, overlayRect.Width - 44);
        drawingContext.DrawText(bodyText, new Point(overlayRect.X + 22, overlayRect.Y + 54));

        // The button is 148×34, centered horizontally and 48 above the panel bottom, and it is
        // stored for hit testing in OnMouseLeftButtonDown.
        _callToActionRect = new Rect(overlayRect.X + (overlayRect.Width - 148) / 2, overlayRect.Bottom - 48, 148, 34);
        drawingContext.DrawRoundedRectangle(ButtonBrush, ButtonPen, _callToActionRect, 16, 16);

        var buttonLabel = CreateText(buttonText, SemiboldTypeface, 13.5, ButtonTextBrush, pixelsPerDip);
        drawingContext.DrawText(
            buttonLabel,
            new Point(
                _callToActionRect.X + (_callToActionRect.Width - buttonLabel.Width) / 2,
                _callToActionRect.Y + (_callToActionRect.Height - buttonLabel.Height) / 2));
    }

    private Geometry CreateSegmentGeometry(
        Point center,
        int lane,
        int depthIndex,
        double segmentDepth,
        double startDistance,
        double baseRotationDegrees)
    {
        // Lane 0 points straight up at −90°. Because WPF's y axis points down, higher lanes step
        // clockwise by 60°.
        var angle = (lane * RotationStepDegrees - 90 + baseRotationDegrees) * Math.PI / 180.0;
        var direction = new Vector(Math.Cos(angle), Math.Sin(angle));
        var tangent = new Vector(-direction.Y, direction.X);

        var near = startDistance + depthIndex * segmentDepth;
        var far = near + segmentDepth;
        // The half-width is 0.36 of the distance, at least 12, and the far edge is at least 4
        // wider, so each segment widens outward. At near = 54 and far = 78 the half-widths are
        // 19.44 and 28.08.
        var nearHalfWidth = Math.Max(12, near * 0.36);
        var farHalfWidth = Math.Max(nearHalfWidth + 4, far * 0.36);

        var nearCenter = center + direction * near;
        var farCenter = center + direction * far;

        var p0 = nearCenter - tangent * nearHalfWidth;
        var p1 = nearCenter + tangent * nearHalfWidth;
        var p2 = farCenter + tangent * farHalfWidth;
        var p3 = farCenter - tangent * farHalfWidth;

        var figure = new PathFigure
        {
            StartPoint = p0,
            IsClosed = true,
            IsFilled = true
        };

        figure.Segments.Add(new LineSegment(p1, true));
        figure.Segments.Add(new LineSegment(p2, true));
        figure.Segments.Add(new LineSegment(p3, true));

        return Freeze(new PathGeometry(new[] { figure }));
    }

    private static Geometry CreateHexagonGeometry(Point center, double radius, double rotationDegrees)
    {
        var points = new Point[6];
        for (var index = 0; index < points.Length; index++)
        {
            // Vertex 0 sits straight up and the rest step clockwise, matching the lane angles used
            // in CreateSegmentGeometry.
            var angle = (index * RotationStepDegrees - 90 + rotationDegrees) * Math.PI / 180.0;
            points[index] = new Point(
                center.X + Math.Cos(angle) * radius,
                center.Y + Math.Sin(angle) * radius);
        }

        var figure = new PathFigure
        {
            StartPoint = points[0],
            IsClosed = true,
            IsFilled = true
        };

        for (var index = 1; index < points.Length; index++)
        {
            figure.Segments.Add(new LineSegment(points[index], true));
        }

        return Freeze(new PathGeometry(new[] { figure }));
    }

    private static int NormalizeLane(int lane)
    {
        // C#'s % keeps the dividend's sign, so −1 % 6 gives −1, which the next line turns into 5.
        var normalized = lane % LaneCount;
        return normalized < 0 ? normalized + LaneCount : normalized;
    }

    private static Brush CreateColorBrush(int colorIndex)
    {
        var normalizedIndex = NormalizeColorIndex(colorIndex);
        // A new frozen brush is built on every call, once for each segment drawn.
        return Freeze(new SolidColorBrush(Palette[normalizedIndex]));
    }

    private static int NormalizeColorIndex(int colorIndex)
    {
        var normalized = colorIndex % Palette.Length;
        return normalized < 0 ? normalized + Palette.Length : normalized;
    }

    private static double Lerp(double from, double to, double progress)
    {
        return from + (to - from) * progress;
    }

    private static FormattedText CreateText(
        string text,
        Typeface typeface,
        double fontSize,
        Brush brush,
        double pixelsPerDip,
        double? maxWidth = null)
    {
        var formattedText = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush,
            pixelsPerDip);

        // With a width limit, text that is too long is cut with an ellipsis instead of spilling
        // past the overlay.
        if (maxWidth.HasValue)
        {
            formattedText.MaxTextWidth = maxWidth.Value;
            formattedText.Trimming = TextTrimming.CharacterEllipsis;
        }

        return formattedText;
    }

    private static Pen CreatePen(Color color, double thickness)
    {
        var pen = new Pen(new SolidColorBrush(color), thickness);
        pen.Freeze();
        return pen;
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
