/*
 * Runs and draws a small side-scrolling jump game inside a WPF element, with all game state in
 * instance fields and a DispatcherTimer driving it. While IsActive is true, a click on the overlay
 * button or the Enter key moves the game from Ready to Running. Each timer tick in AdvanceFrame
 * then applies gravity, scrolls obstacles and clouds, spawns new ones, checks for collisions,
 * raises the score and calls InvalidateVisual. OnRender paints the sky, clouds, ground, obstacles,
 * player and score line. Outside Running it also paints an overlay and stores its button rectangle
 * for the next mouse hit test. Colours come from brush dependency properties whose defaults are
 * frozen static brushes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DiskLens.App.Localization;

namespace DiskLens.App.Controls;

public sealed class ScanRunnerControl : FrameworkElement
{
    /// <summary>
    /// Ready waits for the start button, Running is advanced by the timer, and GameOver shows the
    /// last score with a restart button; jump input is accepted only in Running.
    /// </summary>
    private enum RunnerState
    {
        Ready,
        Running,
        GameOver
    }

    /// <summary>
    /// Obstacles stand on the ground line, so only X is stored and changed; the top edge is derived
    /// from the ground Y and Height whenever they are drawn or hit-tested.
    /// </summary>
    private sealed class Obstacle
    {
        public Obstacle(double x, double width, double height)
        {
            X = x;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>
    /// Clouds scroll at their own Speed in pixels per second and never collide; Y is fixed at
    /// creation.
    /// </summary>
    private sealed class Cloud
    {
        public Cloud(double x, double y, double width, double height, double speed)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Speed = speed;
        }

        public double X { get; set; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Speed { get; }
    }

    /// <summary>
    /// Units are pixels and seconds: Gravity 2100 px/s² against JumpVelocity -720 px/s gives an
    /// apex after about 720/2100 ≈ 0.34 s and a peak near 720²/(2·2100) ≈ 123 px, before per-tick
    /// stepping effects.
    /// </summary>
    private const double TickIntervalMilliseconds = 33;
    private const double Gravity = 2100;
    private const double JumpVelocity = -720;
    private const double GroundOffset = 34;
    private const double PlayerSize = 28;
    private const double BaseSpeed = 280;
    private const double ObstacleSpacingMinimum = 190;
    private const double ObstacleSpacingVariance = 160;
    /// <summary>
    /// Obstacle spacing is 190 plus up to 160 random pixels plus 22% of the current speed; at speed
    /// 280 that is 251.6 to 411.6 px.
    /// </summary>
    private const double ObstacleSpacingSpeedFactor = 0.22;
    private const string ReadyHintText = "点击开始游戏后即可起跳躲避文件方块";
    private const string RestartLabel = "重新开始";
    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _stopwatch;
    private readonly Random _random = new();
    private readonly List<Obstacle> _obstacles = [];
    private readonly List<Cloud> _clouds = [];
    /// <summary>
    /// Set by DrawOverlay while rendering and read by the mouse handler, so the clickable button is
    /// wherever it was last painted; Empty means no click hits it.
    /// </summary>
    private Rect _callToActionRect = Rect.Empty;

    private RunnerState _currentState = RunnerState.Ready;
    /// <summary>
    /// Stopwatch time of the previous tick; it is reset whenever a run starts, so the first delta
    /// does not include idle time.
    /// </summary>
    private long _lastTickMilliseconds;
    /// <summary>
    /// Top edge of the player square in control coordinates; it equals GetGroundY() - PlayerSize
    /// while standing.
    /// </summary>
    private double _playerY;
    private double _playerVelocity;
    private int _score;
    /// <summary>
    /// Kept across runs and activations; it is only ever raised, never reset.
    /// </summary>
    private int _bestScore;
    private int _lastRunScore;
    /// <summary>
    /// False until ResetWorld runs at a usable size; it is cleared on activation so the world is
    /// rebuilt for the current dimensions.
    /// </summary>
    private bool _hasInitializedWorld;

    public ScanRunnerControl()
    {
        // Focusable lets the control take keyboard focus, so OnKeyDown receives Space, Up and
        // Enter.
        Focusable = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;

        _stopwatch = Stopwatch.StartNew();
        // This DispatcherTimer constructor starts the timer at once, which is why it is stopped on
        // the next line. Ticks run on the control's own dispatcher at Background priority, so
        // AdvanceFrame can touch fields and visuals directly.
        _timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(TickIntervalMilliseconds),
            DispatcherPriority.Background,
            (_, _) => AdvanceFrame(),
            Dispatcher);
        _timer.Stop();
    }

    /// <summary>
    /// Changing this resets or pauses the game through OnIsActiveChanged; while it is false, input
    /// is ignored and no overlay is drawn.
    /// </summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public Brush ThemeSkyBrush
    {
        get => (Brush)GetValue(ThemeSkyBrushProperty);
        set => SetValue(ThemeSkyBrushProperty, value);
    }

    public Brush ThemeGroundBrush
    {
        get => (Brush)GetValue(ThemeGroundBrushProperty);
        set => SetValue(ThemeGroundBrushProperty, value);
    }

    public Brush ThemePlayerBrush
    {
        get => (Brush)GetValue(ThemePlayerBrushProperty);
        set => SetValue(ThemePlayerBrushProperty, value);
    }

    public Brush ThemeObstacleBrush
    {
        get => (Brush)GetValue(ThemeObstacleBrushProperty);
        set => SetValue(ThemeObstacleBrushProperty, value);
    }

    public Brush ThemeOverlayBrush
    {
        get => (Brush)GetValue(ThemeOverlayBrushProperty);
        set => SetValue(ThemeOverlayBrushProperty, value);
    }

    public Brush ThemeTextBrush
    {
        get => (Brush)GetValue(ThemeTextBrushProperty);
        set => SetValue(ThemeTextBrushProperty, value);
    }

    public Brush ThemeSecondaryTextBrush
    {
        get => (Brush)GetValue(ThemeSecondaryTextBrushProperty);
        set => SetValue(ThemeSecondaryTextBrushProperty, value);
    }

    public Brush ThemeMutedTextBrush
    {
        get => (Brush)GetValue(ThemeMutedTextBrushProperty);
        set => SetValue(ThemeMutedTextBrushProperty, value);
    }

    public Brush ThemeButtonBrush
    {
        get => (Brush)GetValue(ThemeButtonBrushProperty);
        set => SetValue(ThemeButtonBrushProperty, value);
    }

    public Brush ThemeButtonTextBrush
    {
        get => (Brush)GetValue(ThemeButtonTextBrushProperty);
        set => SetValue(ThemeButtonTextBrushProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        // The sky is painted even at zero size so the element still shows its background;
        // everything after the size check needs a real layout.
        drawingContext.DrawRoundedRectangle(ThemeSkyBrush, null, bounds, 18, 18);

        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        // May build the world lazily on the first render at a usable size; below 160×120 the lists
        // stay empty and only the ground and player are drawn.
        EnsureWorld();

        foreach (var cloud in _clouds)
        {
            DrawCloud(drawingContext, cloud);
        }

        var groundY = GetGroundY();
        drawingContext.DrawLine(
            HorizonPen,
            new Point(0, groundY),
            new Point(ActualWidth, groundY));
        drawingContext.DrawRectangle(
            ThemeGroundBrush,
            null,
            new Rect(0, groundY, ActualWidth, Math.Max(0, ActualHeight - groundY)));

        foreach (var obstacle in _obstacles)
        {
            var obstacleRect = new Rect(
                obstacle.X,
                groundY - obstacle.Height,
                obstacle.Width,
                obstacle.Height);
            drawingContext.DrawRoundedRectangle(ThemeObstacleBrush, null, obstacleRect, 6, 6);
        }

        // The player's X is fixed at 42 and only its Y changes; IntersectsPlayer uses the same
        // rectangle.
        var playerRect = new Rect(42, _playerY, PlayerSize, PlayerSize);
        drawingContext.DrawRoundedRectangle(ThemePlayerBrush, null, playerRect, 8, 8);
        drawingContext.DrawEllipse(
            Brushes.White,
            null,
            new Point(playerRect.X + 19, playerRect.Y + 10),
            2.2,
            2.2);

        DrawHud(drawingContext);

        // Clearing the button rectangle while inactive keeps a later click from hitting an overlay
        // that is no longer shown.
        if (!IsActive)
        {
            _callToActionRect = Rect.Empty;
            return;
        }

        switch (_currentState)
        {
            case RunnerState.Ready:
                DrawOverlay(
                    drawingContext,
                    L.T("扫描跳跃小游戏"),
                    ReadyHintText,
                    L.T("开始游戏"));
                break;
            case RunnerState.GameOver:
                DrawOverlay(
                    drawingContext,
                    L.F($"本轮结束 · 得分 {_lastRunScore}"),
                    L.T("你撞上了文件方块，点击“重新开始”再试一次。"),
                    RestartLabel);
                break;
            // Running shows no overlay, so the rectangle is cleared; the mouse handler jumps in
            // this state without consulting it.
            default:
                _callToActionRect = Rect.Empty;
                break;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Taking focus on click lets later key presses reach OnKeyDown.
        Focus();

        if (!IsActive)
        {
            return;
        }

        var point = e.GetPosition(this);
        // While running, a click anywhere jumps; outside Running, only a click inside the last
        // drawn button starts or restarts the game.
        if (_currentState == RunnerState.Running)
        {
            TryJump();
            e.Handled = true;
            return;
        }

        if (!_callToActionRect.Contains(point))
        {
            return;
        }

        if (_currentState == RunnerState.Ready)
        {
            StartGame();
            e.Handled = true;
            return;
        }

        if (_currentState == RunnerState.GameOver)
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

        // While running, only Space and Up are handled; Enter is ignored until the run ends.
        if (_currentState == RunnerState.Running)
        {
            if (e.Key is Key.Space or Key.Up)
            {
                TryJump();
                e.Handled = true;
            }
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        if (_currentState == RunnerState.Ready)
        {
            StartGame();
            e.Handled = true;
            return;
        }

        if (_currentState == RunnerState.GameOver)
        {
            RestartGame();
            e.Handled = true;
        }
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ScanRunnerControl)d).HandleIsActiveChanged((bool)e.NewValue);
    }

    /// <summary>
    /// The timer is stopped in both branches, so a run in progress ends without ever reaching
    /// GameOver.
    /// </summary>
    private void HandleIsActiveChanged(bool isActive)
    {
        _timer.Stop();

        if (isActive)
        {
            // Clearing the flag and the lists makes the next EnsureWorld rebuild the world at the
            // current size; _bestScore is kept.
            _hasInitializedWorld = false;
            _obstacles.Clear();
            _clouds.Clear();
            _score = 0;
            _lastRunScore = 0;
            _playerVelocity = 0;
            _currentState = RunnerState.Ready;
            // Resyncing the tick clock here avoids a large first delta, although AdvanceFrame also
            // clamps it.
            _lastTickMilliseconds = _stopwatch.ElapsedMilliseconds;
            InvalidateVisual();
            Focus();
            return;
        }

        // Deactivation leaves obstacles and score as they were; they are discarded when IsActive
        // becomes true again.
        _currentState = RunnerState.Ready;
        _callToActionRect = Rect.Empty;
        InvalidateVisual();
    }

    private void StartGame()
    {
        if (!IsActive)
        {
            return;
        }

        // ResetWorld runs unconditionally after this, so every run starts from a fresh world and a
        // zero score.
        EnsureWorld();
        ResetWorld();
        _lastRunScore = 0;
        _currentState = RunnerState.Running;
        // Reading the stopwatch before starting the timer makes the first tick's delta cover only
        // the timer interval.
        _lastTickMilliseconds = _stopwatch.ElapsedMilliseconds;
        _timer.Start();
        Focus();
        InvalidateVisual();
    }

    /// <summary>
    /// Start and restart share one path, and the best score survives both.
    /// </summary>
    private void RestartGame()
    {
        StartGame();
    }

    private void AdvanceFrame()
    {
        if (!IsActive || _currentState != RunnerState.Running)
        {
            return;
        }

        EnsureWorld();

        var now = _stopwatch.ElapsedMilliseconds;
        // The delta is clamped to 10–50 ms, so a 200 ms stall advances the world by only 0.05 s
        // and obstacles move at most 440 × 0.05 = 22 px per tick; a tick that fires early still
        // moves them by at least 0.01 s.
        var deltaSeconds = Math.Clamp((now - _lastTickMilliseconds) / 1000.0, 0.01, 0.05);
        _lastTickMilliseconds = now;

        var groundY = GetGroundY();
        // Velocity is updated first, then position uses the new velocity.
        _playerVelocity += Gravity * deltaSeconds;
        _playerY += _playerVelocity * deltaSeconds;

        var maxPlayerY = groundY - PlayerSize;
        // Landing clamps the player to the ground and zeroes its velocity, which lets TryJump
        // treat it as grounded.
        if (_playerY >= maxPlayerY)
        {
            _playerY = maxPlayerY;
            _playerVelocity = 0;
        }

        // Speed grows by 0.8 px/s per score point and is capped at 160 above base: at score 100 it
        // is 360, and from score 200 on it stays at 440.
        var obstacleSpeed = BaseSpeed + Math.Min(ObstacleSpacingVariance, _score * 0.8);
        // Iterating backwards lets RemoveAt drop off-screen obstacles without skipping the next
        // one.
        for (var index = _obstacles.Count - 1; index >= 0; index--)
        {
            var obstacle = _obstacles[index];
            obstacle.X -= obstacleSpeed * deltaSeconds;
            if (obstacle.X + obstacle.Width < -8)
            {
                _obstacles.RemoveAt(index);
                continue;
            }

            // A hit ends the frame at once, so clouds, spawning and score are not updated on that
            // tick.
            if (IntersectsPlayer(obstacle, groundY))
            {
                HandleGameOver();
                return;
            }
        }

        for (var index = _clouds.Count - 1; index >= 0; index--)
        {
            var cloud = _clouds[index];
            cloud.X -= cloud.Speed * deltaSeconds;
            if (cloud.X + cloud.Width < -10)
            {
                _clouds.RemoveAt(index);
            }
        }

        SpawnCloudIfNeeded();
        SpawnObstacleIfNeeded(obstacleSpeed);

        // Deltas of 0.01–0.05 s give 0.18–0.9 before rounding, so with Math.Max every running tick
        // adds exactly one point; for example 0.033 s × 18 = 0.594 rounds to 1.
        _score += Math.Max(1, (int)Math.Round(deltaSeconds * 18));
        _bestScore = Math.Max(_bestScore, _score);
        InvalidateVisual();
    }

    private void HandleGameOver()
    {
        _timer.Stop();
        // Stored separately because StartGame resets _score, while the GameOver overlay still
        // needs the finished run's value.
        _lastRunScore = _score;
        _bestScore = Math.Max(_bestScore, _score);
        _currentState = RunnerState.GameOver;
        InvalidateVisual();
    }

    private void TryJump()
    {
        if (!IsActive || _currentState != RunnerState.Running)
        {
            return;
        }

        EnsureWorld();
        var groundY = GetGroundY();
        // A 1 px tolerance counts the player as grounded when it is within one pixel of the
        // ground; jumps in mid-air are refused.
        var onGround = _playerY >= groundY - PlayerSize - 1;
        if (!onGround)
        {
            return;
        }

        _playerVelocity = JumpVelocity;
    }

    /// <summary>
    /// Builds the world only once per activation, and only when the control is at least 160 px wide
    /// (the value of ObstacleSpacingVariance) and 120 px tall.
    /// </summary>
    private void EnsureWorld()
    {
        if (ActualWidth < ObstacleSpacingVariance || ActualHeight < 120)
        {
            return;
        }

        if (_hasInitializedWorld)
        {
            return;
        }

        ResetWorld();
    }

    /// <summary>
    /// Needs a laid-out size, because the player's Y, the cloud positions and the first obstacle
    /// all come from ActualWidth and ActualHeight.
    /// </summary>
    private void ResetWorld()
    {
        _obstacles.Clear();
        _clouds.Clear();
        _score = 0;
        _playerVelocity = 0;
        _playerY = GetGroundY() - PlayerSize;
        _hasInitializedWorld = true;

        for (var index = 0; index < 3; index++)
        {
            _clouds.Add(CreateCloud(initial: true));
        }

        // At width 500 the first obstacle starts at X 400, which leaves about (400 − 42 − 28) /
        // 280 ≈ 1.2 s before it reaches the player at base speed.
        _obstacles.Add(CreateObstacle(ActualWidth * 0.8));
    }

    /// <summary>
    /// The spacing is re-rolled every tick, so a new obstacle is added on the first tick that the
    /// newest one sits further left than the right edge minus that tick's spacing.
    /// </summary>
    private void SpawnObstacleIfNeeded(double speed)
    {
        // With no obstacles left, a new one enters 40 px beyond the right edge.
        if (_obstacles.Count == 0)
        {
            _obstacles.Add(CreateObstacle(ActualWidth + 40));
            return;
        }

        var lastObstacle = _obstacles[^1];
        var desiredSpacing = ObstacleSpacingMinimum
            + _random.NextDouble() * ObstacleSpacingVariance
            + speed * ObstacleSpacingSpeedFactor;

        // At width 600, speed 280 and a rolled spacing of 300, the next obstacle appears once the
        // last one passes X 300, and it starts at X 624.
        if (lastObstacle.X < ActualWidth - desiredSpacing)
        {
            _obstacles.Add(CreateObstacle(ActualWidth + 24));
        }
    }

    private void SpawnCloudIfNeeded()
    {
        // A new cloud starts off-screen when the list is empty or the newest cloud has moved 180
        // px in from the right edge.
        if (_clouds.Count == 0 || _clouds[^1].X < ActualWidth - 180)
        {
            _clouds.Add(CreateCloud(initial: false));
        }
    }

    private Obstacle CreateObstacle(double x)
    {
        // Obstacles are 18–34 px wide and 20–44 px tall, against the player's 28 px square.
        var width = 18 + _random.NextDouble() * 16;
        var height = 20 + _random.NextDouble() * 24;
        return new Obstacle(x, width, height);
    }

    private Cloud CreateCloud(bool initial)
    {
        var width = 52 + _random.NextDouble() * 38;
        var height = 16 + _random.NextDouble() * 10;
        // Initial clouds are scattered across the visible width, using a range of at least 120 px;
        // later ones start 20 px off the right edge.
        var x = initial
            ? _random.NextDouble() * Math.Max(120, ActualWidth - width)
            : ActualWidth + 20;
        // Y lies in the top band, from 18 up to 26% of the height minus the cloud height, with at
        // least 12 px of range.
        var y = 18 + _random.NextDouble() * Math.Max(12, ActualHeight * 0.26 - height);
        // Cloud speed is 16–34 px/s, far below the 280+ px/s obstacle speed.
        var speed = 16 + _random.NextDouble() * 18;
        return new Cloud(x, y, width, height, speed);
    }

    /// <summary>
    /// This must match the rectangles drawn in OnRender, so that a hit counted here is the overlap
    /// the player sees.
    /// </summary>
    private bool IntersectsPlayer(Obstacle obstacle, double groundY)
    {
        var playerRect = new Rect(42, _playerY, PlayerSize, PlayerSize);
        var obstacleRect = new Rect(
            obstacle.X,
            groundY - obstacle.Height,
            obstacle.Width,
            obstacle.Height);
        return playerRect.IntersectsWith(obstacleRect);
    }

    private double GetGroundY()
    {
        // A height of 200 puts the ground at 166; below a height of 106 the ground stays at 72.
        return Math.Max(72, ActualHeight - GroundOffset);
    }

    private void DrawCloud(DrawingContext drawingContext, Cloud cloud)
    {
        // Three overlapping ellipses form the cloud around its vertical centre; the middle one is
        // larger and raised 4 px.
        var y = cloud.Y + cloud.Height * 0.5;
        drawingContext.DrawEllipse(CloudBrush, null, new Point(cloud.X + 16, y), 14, 8);
        drawingContext.DrawEllipse(CloudBrush, null, new Point(cloud.X + 30, y - 4), 18, 10);
        drawingContext.DrawEllipse(CloudBrush, null, new Point(cloud.X + 48, y), 14, 8);
    }

    private void DrawHud(DrawingContext drawingContext)
    {
        // FormattedText needs the DPI scale to lay out glyphs for the current monitor.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var scoreText = CreateText(
            L.F($"得分 {_score}"),
            ButtonTypeface,
            13,
            ThemeSecondaryTextBrush,
            pixelsPerDip);
        // The score is placed about 110 px from the right edge but never left of 12 px; the best
        // score sits at the top left.
        drawingContext.DrawText(scoreText, new Point(Math.Max(12, ActualWidth - 110), 12));

        var bestText = CreateText(
            L.F($"最高 {_bestScore}"),
            ButtonTypeface,
            12,
            ThemeMutedTextBrush,
            pixelsPerDip);
        drawingContext.DrawText(bestText, new Point(14, 12));
    }

    private void DrawOverlay(
        DrawingContext drawingContext,
        string title,
        string message,
        string buttonText)
    {
        // The card is 264 px wide or the control width minus 24, whichever is smaller; text wraps
        // 16 px inside each side.
        var width = Math.Max(1, Math.Min(ActualWidth - 24, 264));
        var textWidth = Math.Max(1, width - 32);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var titleText = CreateText(title, TitleTypeface, 16, ThemeTextBrush, pixelsPerDip, textWidth);
        var messageText = CreateText(message, BodyTypeface, 11.5, ThemeSecondaryTextBrush, pixelsPerDip, textWidth);
        // Height stacks 16 top padding, the title, an 8 gap, the message, a 12 gap, the 36 button
        // and 14 at the bottom; a 21 px title and a 30 px message give 137, capped at the control
        // height minus 24.
        var overlayHeight = Math.Min(
            Math.Max(1, ActualHeight - 24),
            16 + titleText.Height + 8 + messageText.Height + 12 + 36 + 14);
        var overlayRect = new Rect(
            Math.Max(0, (ActualWidth - width) / 2),
            Math.Max(0, (ActualHeight - overlayHeight) / 2),
            width,
            overlayHeight);

        drawingContext.DrawRoundedRectangle(ThemeOverlayBrush, OverlayOutlinePen, overlayRect, 12, 12);
        drawingContext.DrawText(titleText, new Point(overlayRect.X + 16, overlayRect.Y + 16));

        var messageTop = overlayRect.Y + 16 + titleText.Height + 8;
        // When the card is capped, the message is limited to the space above the button area and
        // cut with an ellipsis rather than overlapping the button.
        messageText.MaxTextHeight = Math.Max(1, overlayRect.Bottom - 36 - 26 - messageTop);
        messageText.Trimming = TextTrimming.CharacterEllipsis;
        drawingContext.DrawText(messageText, new Point(overlayRect.X + 16, messageTop));

        var buttonWidth = Math.Max(1, Math.Min(148, width - 24));
        // Kept in a field because OnMouseLeftButtonDown hit-tests against it; the button sits 16
        // px above the card's bottom edge.
        _callToActionRect = new Rect(
            overlayRect.X + (overlayRect.Width - buttonWidth) / 2,
            overlayRect.Bottom - 36 - 16,
            buttonWidth,
            36);

        drawingContext.DrawRoundedRectangle(ThemeButtonBrush, ButtonOutlinePen, _callToActionRect, 8, 8);

        var buttonLabel = CreateText(
            buttonText,
            ButtonTypeface,
            13,
            ThemeButtonTextBrush,
            pixelsPerDip);
        // Centres the label inside the button using its measured width and height.
        var labelX = _callToActionRect.X + (_callToActionRect.Width - buttonLabel.Width) / 2;
        var labelY = _callToActionRect.Y + (_callToActionRect.Height - buttonLabel.Height) / 2;
        drawingContext.DrawText(buttonLabel, new Point(labelX, labelY));
    }

    private static FormattedText CreateText(
        string text,
        Typeface typeface,
        double size,
        Brush brush,
        double pixelsPerDip,
        double? maxTextWidth = null)
    {
        // Text goes through L.T before layout, with the current UI culture and a left-to-right
        // flow.
        var formattedText = new FormattedText(
            L.T(text),
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush,
            pixelsPerDip);

        // Without a width the text stays on one line; with one, it wraps at that width.
        if (maxTextWidth is { } textWidth)
        {
            formattedText.MaxTextWidth = textWidth;
        }

        return formattedText;
    }

    /// <summary>
    /// A frozen pen cannot be changed, so one instance can be held in a static field and reused on
    /// every render.
    /// </summary>
    private static Pen CreatePen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// AffectsRender makes any brush change trigger a redraw without an extra change handler.
    /// </summary>
    private static DependencyProperty RegisterThemeBrush(string propertyName, Brush defaultValue)
    {
        return DependencyProperty.Register(
            propertyName,
            typeof(Brush),
            typeof(ScanRunnerControl),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Static initializers run in textual order, so these default brushes must stay above the
    /// dependency property fields that use them as defaults.
    /// </summary>
    private static readonly Brush SkyBrush = Freeze(new LinearGradientBrush(
        Color.FromRgb(245, 249, 253),
        Color.FromRgb(233, 241, 248),
        new Point(0, 0),
        new Point(1, 1)));

    private static readonly Brush GroundBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(201, 214, 226)));

    private static readonly Brush PlayerBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(122, 146, 170)));

    private static readonly Brush ObstacleBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(155, 175, 194)));

    private static readonly Brush CloudBrush = Freeze(
        new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)));

    private static readonly Brush OverlayBrush = Freeze(
        new SolidColorBrush(Color.FromArgb(214, 248, 251, 254)));

    private static readonly Brush OverlayTitleBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(15, 23, 42)));

    private static readonly Brush OverlayBodyBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(93, 109, 126)));

    private static readonly Brush ButtonBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(144, 171, 196)));

    private static readonly Brush ButtonTextBrush = Freeze(
        new SolidColorBrush(Color.FromRgb(255, 255, 255)));

    private static readonly Pen HorizonPen = CreatePen(Color.FromRgb(184, 198, 211), 1.2);
    private static readonly Pen OverlayOutlinePen = CreatePen(Color.FromRgb(213, 225, 236), 1);
    private static readonly Pen ButtonOutlinePen = CreatePen(Color.FromRgb(136, 160, 183), 1);
    private static readonly Typeface TitleTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal,
        FontWeights.Bold,
        FontStretches.Normal);
    private static readonly Typeface BodyTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal,
        FontWeights.Normal,
        FontStretches.Normal);
    private static readonly Typeface ButtonTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal,
        FontWeights.SemiBold,
        FontStretches.Normal);

    /// <summary>
    /// AffectsRender redraws on change, and OnIsActiveChanged resets or pauses the game.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(ScanRunnerControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsActiveChanged));

    public static readonly DependencyProperty ThemeSkyBrushProperty =
        RegisterThemeBrush(nameof(ThemeSkyBrush), SkyBrush);

    public static readonly DependencyProperty ThemeGroundBrushProperty =
        RegisterThemeBrush(nameof(ThemeGroundBrush), GroundBrush);

    public static readonly DependencyProperty ThemePlayerBrushProperty =
        RegisterThemeBrush(nameof(ThemePlayerBrush), PlayerBrush);

    public static readonly DependencyProperty ThemeObstacleBrushProperty =
        RegisterThemeBrush(nameof(ThemeObstacleBrush), ObstacleBrush);

    public static readonly DependencyProperty ThemeOverlayBrushProperty =
        RegisterThemeBrush(nameof(ThemeOverlayBrush), OverlayBrush);

    public static readonly DependencyProperty ThemeTextBrushProperty =
        RegisterThemeBrush(nameof(ThemeTextBrush), OverlayTitleBrush);

    public static readonly DependencyProperty ThemeSecondaryTextBrushProperty =
        RegisterThemeBrush(nameof(ThemeSecondaryTextBrush), OverlayBodyBrush);

    /// <summary>
    /// Muted and secondary text share the same default brush.
    /// </summary>
    public static readonly DependencyProperty ThemeMutedTextBrushProperty =
        RegisterThemeBrush(nameof(ThemeMutedTextBrush), OverlayBodyBrush);

    public static readonly DependencyProperty ThemeButtonBrushProperty =
        RegisterThemeBrush(nameof(ThemeButtonBrush), ButtonBrush);

    public static readonly DependencyProperty ThemeButtonTextBrushProperty =
        RegisterThemeBrush(nameof(ThemeButtonTextBrush), ButtonTextBrush);
}
