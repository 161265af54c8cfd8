/*
 * Draws a nested treemap of a FileSystemNode tree and turns mouse and keyboard input into
 * selection, zoom and selection-toggle commands. Layout runs off the UI thread. OnRender calls
 * EnsureLayout, which snapshots the current properties into a TreemapLayoutRequest. When that
 * request differs from the applied one, a Task plans the rectangles, the container paths and the
 * per-directory risk counts. ApplyPreparedLayout then swaps the results in on the dispatcher, but
 * only if that request is still the latest. Zoom transitions, click flashes and purpose-text
 * reveals share one Stopwatch and one CompositionTarget.Rendering handler, which stays attached
 * only while one of them runs. Hover tooltips are opened and closed by a private DispatcherTimer.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DiskLens.App.Models;
using DiskLens.Core.Layout;
using DiskLens.Core.Models;
using DiskLens.App.Localization;

namespace DiskLens.App.Controls;

/// <summary>
/// Has no child visuals: rectangles, labels, check boxes and risk rings are all drawn directly in
/// OnRender from the last applied layout.
/// </summary>
public sealed class TreemapControl : FrameworkElement
{
    public static readonly DependencyProperty RootNodeProperty =
        DependencyProperty.Register(nameof(RootNode), typeof(FileSystemNode), typeof(TreemapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Binds two-way by default, so the SetCurrentValue call in SelectNode reaches a bound source
    /// without replacing the binding.
    /// </summary>
    public static readonly DependencyProperty SelectedNodeProperty =
        DependencyProperty.Register(nameof(SelectedNode), typeof(FileSystemNode), typeof(TreemapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ZoomIntoCommandProperty =
        DependencyProperty.Register(nameof(ZoomIntoCommand), typeof(ICommand), typeof(TreemapControl), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty ScanNavigationBlockedCommandProperty =
        DependencyProperty.Register(nameof(ScanNavigationBlockedCommand), typeof(ICommand), typeof(TreemapControl), new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty IsReanalysisSelectionModeProperty =
        DependencyProperty.Register(nameof(IsReanalysisSelectionMode), typeof(bool), typeof(TreemapControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The value itself is never read here. Because it is marked AffectsRender, any change repaints
    /// the control and so redraws the check marks from ReanalysisSelectedPaths, even when that
    /// property still holds the same set instance.
    /// </summary>
    public static readonly DependencyProperty ReanalysisSelectionRevisionProperty =
        DependencyProperty.Register(nameof(ReanalysisSelectionRevision), typeof(int), typeof(TreemapControl), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Set of node paths with a drawn check mark while reanalysis selection is active; paths are
    /// matched by the set's own comparer.
    /// </summary>
    public static readonly DependencyProperty ReanalysisSelectedPathsProperty =
        DependencyProperty.Register(nameof(ReanalysisSelectedPaths), typeof(IReadOnlySet<string>), typeof(TreemapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ToggleReanalysisSelectionCommandProperty =
        DependencyProperty.Register(nameof(ToggleReanalysisSelectionCommand), typeof(ICommand), typeof(TreemapControl), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Non-null switches the control into cleanup-selection mode: clicks toggle paths, and members
    /// of the set are drawn as selected.
    /// </summary>
    public static readonly DependencyProperty CustomCleanupSelectedPathsProperty =
        DependencyProperty.Register(nameof(CustomCleanupSelectedPaths), typeof(IReadOnlySet<string>), typeof(TreemapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ToggleCustomCleanupSelectionCommandProperty =
        DependencyProperty.Register(nameof(ToggleCustomCleanupSelectionCommand), typeof(ICommand), typeof(TreemapControl), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Default 3; CreateLayoutRequest clamps it to 1..12 before it reaches the planner, so 0
    /// becomes 1 and 20 becomes 12.
    /// </summary>
    public static readonly DependencyProperty MaxDepthProperty =
        DependencyProperty.Register(nameof(MaxDepth), typeof(int), typeof(TreemapControl), new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Default 24; CreateLayoutRequest raises anything below 8 to 8.
    /// </summary>
    public static readonly DependencyProperty MaxVisibleChildrenPerRegionProperty =
        DependencyProperty.Register(nameof(MaxVisibleChildrenPerRegion), typeof(int), typeof(TreemapControl), new FrameworkPropertyMetadata(24, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsScanningProperty =
        DependencyProperty.Register(nameof(IsScanning), typeof(bool), typeof(TreemapControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Default 58; clamped to 0..100 before planning.
    /// </summary>
    public static readonly DependencyProperty CompactionLevelProperty =
        DependencyProperty.Register(nameof(CompactionLevel), typeof(int), typeof(TreemapControl), new FrameworkPropertyMetadata(58, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UseOverviewChromeProperty =
        DependencyProperty.Register(nameof(UseOverviewChrome), typeof(bool), typeof(TreemapControl), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Carries no AffectsRender flag. Turning it off cancels running effects through
    /// OnEnableViewportTransitionsChanged, which repaints itself. Turning it on takes effect on the
    /// next render, because the value is part of the layout request.
    /// </summary>
    public static readonly DependencyProperty EnableViewportTransitionsProperty =
        DependencyProperty.Register(nameof(EnableViewportTransitions), typeof(bool), typeof(TreemapControl), new FrameworkPropertyMetadata(true, OnEnableViewportTransitionsChanged));

    /// <summary>
    /// Replacing the batch pauses the old one; the new one starts advancing on the next render
    /// through SynchronizePurposeReveals.
    /// </summary>
    public static readonly DependencyProperty PurposeRevealsProperty =
        DependencyProperty.Register(nameof(PurposeReveals), typeof(TreemapPurposeRevealBatch), typeof(TreemapControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPurposeRevealsChanged));

    /// <summary>
    /// Controls whether shared-experience analyses count as visible. It is part of the layout
    /// request, so a change rebuilds the risk summaries; the callback also rebuilds the hover
    /// tooltip.
    /// </summary>
    public static readonly DependencyProperty ShowSharedExperienceAnalysisProperty =
        DependencyProperty.Register(nameof(ShowSharedExperienceAnalysis), typeof(bool), typeof(TreemapControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnSharedAnalysisVisibilityChanged));

    /// <summary>
    /// All theme brushes default to null, and each draw call falls back to the built-in frozen
    /// brush or pen when its theme brush is unset.
    /// </summary>
    public static readonly DependencyProperty ThemeCanvasBrushProperty = RegisterThemeBrush(nameof(ThemeCanvasBrush));
    public static readonly DependencyProperty ThemeDirectoryBrushProperty = RegisterThemeBrush(nameof(ThemeDirectoryBrush));
    public static readonly DependencyProperty ThemeFileBrushProperty = RegisterThemeBrush(nameof(ThemeFileBrush));
    public static readonly DependencyProperty ThemeAggregateBrushProperty = RegisterThemeBrush(nameof(ThemeAggregateBrush));
    public static readonly DependencyProperty ThemeLabelBrushProperty = RegisterThemeBrush(nameof(ThemeLabelBrush));
    public static readonly DependencyProperty ThemeMutedLabelBrushProperty = RegisterThemeBrush(nameof(ThemeMutedLabelBrush));
    public static readonly DependencyProperty ThemeBorderBrushProperty = RegisterThemeBrush(nameof(ThemeBorderBrush));

    /// <summary>
    /// Durations in milliseconds. Layouts applied while scanning animate in 150 ms and zooms in 220
    /// ms. The two fade-start values are progress thresholds handed to
    /// TreemapTransitionPresentation.GetOpacity for labels and for directory chrome.
    /// </summary>
    private const double ScanAnimationDurationMilliseconds = 150d;
    private const double ZoomAnimationDurationMilliseconds = 220d;
    private const double LabelFadeStartProgress = 0.78d;
    private const double DirectoryChromeFadeStartProgress = 0.9d;
    /// <summary>
    /// Directories with drawn children get a 34-unit band along their bottom edge. Both that band
    /// and directory labels need at least 96x64 units of bounds.
    /// </summary>
    private const double DirectoryHeaderBandHeight = 34d;
    private const double DirectoryContentInset = 4d;
    private const double DirectoryChromeMinimumWidth = 96d;
    private const double DirectoryChromeMinimumHeight = 64d;
    /// <summary>
    /// The click flash lasts 320 ms and peaks at 20% white over the clicked rectangle.
    /// </summary>
    private const double ClickFeedbackDurationMilliseconds = 320d;
    private const double ClickFeedbackPeakOpacity = 0.2d;

    private static readonly Color CanvasColor = Color.FromRgb(245, 248, 251);
    /// <summary>
    /// CreateBrush reads index 0 for directories and aggregates and index 1 for files.
    /// </summary>
    private static readonly Color[] NeutralPalette =
    [
        Color.FromRgb(240, 244, 248),
        Color.FromRgb(236, 241, 246),
        Color.FromRgb(232, 238, 244),
        Color.FromRgb(228, 235, 242),
        Color.FromRgb(242, 245, 249)
    ];

    /// <summary>
    /// The shared brushes and pens are frozen, so every control instance can use the same object
    /// and WPF does no change tracking on them.
    /// </summary>
    private static readonly Brush CanvasBrush = CreateCanvasBrush();
    /// <summary>
    /// The same palette at two alphas: rectangles are more translucent (180 instead of 225) while a
    /// scan is running.
    /// </summary>
    private static readonly Brush[] IdlePaletteBrushes = CreatePaletteBrushes(alpha: 225);
    private static readonly Brush[] ScanningPaletteBrushes = CreatePaletteBrushes(alpha: 180);
    /// <summary>
    /// The four risk fills also colour the segments of the directory risk ring.
    /// </summary>
    private static readonly Brush LowRiskFillBrush = Freeze(new SolidColorBrush(Color.FromRgb(220, 252, 231)));
    private static readonly Brush ReviewRiskFillBrush = Freeze(new SolidColorBrush(Color.FromRgb(254, 249, 195)));
    private static readonly Brush HighRiskFillBrush = Freeze(new SolidColorBrush(Color.FromRgb(254, 226, 226)));
    private static readonly Brush ProtectedRiskFillBrush = Freeze(new SolidColorBrush(Color.FromRgb(254, 202, 202)));
    private static readonly Brush ClickFeedbackBrush = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Pen OverviewDirectoryPen = CreateFrozenPen(Color.FromRgb(24, 24, 27), 1.35d);
    private static readonly Pen SelectedPen = CreateFrozenPen(Color.FromRgb(155, 171, 188), 1.45d);
    private static readonly Pen HoverDirectoryPen = CreateFrozenPen(Color.FromRgb(194, 206, 219), 1.05d);
    private static readonly Pen HoverFilePen = CreateFrozenPen(Color.FromRgb(194, 206, 219), 0.9d);
    private static readonly Pen ScanningPen = CreateFrozenPen(Color.FromRgb(206, 214, 223), 1d);
    private static readonly Pen PrimaryDirectoryPen = CreateFrozenPen(Color.FromRgb(213, 221, 229), 1.2d);
    private static readonly Pen NestedDirectoryPen = CreateFrozenPen(Color.FromRgb(213, 221, 229), 1.05d);
    private static readonly Pen FilePen = CreateFrozenPen(Color.FromRgb(213, 221, 229), 0.9d);

    /// <summary>
    /// The applied layout in drawing order. Later entries paint over earlier ones, which is why
    /// HitTestNode walks the list backwards.
    /// </summary>
    private IReadOnlyList<TreemapRectangle> _rectangles = [];
    /// <summary>
    /// Compared by reference in OnMouseMove and CreatePen, so an equal node from a rebuilt tree
    /// does not count as hovered.
    /// </summary>
    private FileSystemNode? _hoveredNode;
    /// <summary>
    /// Paths of rectangles that have at least one drawn descendant in the current layout. This set
    /// decides directory chrome, header-band label placement and whether check boxes may appear.
    /// </summary>
    private IReadOnlySet<string> _visibleContainerPaths = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Risk counts per directory path for the applied layout, keyed ordinally like node paths.
    /// </summary>
    private IReadOnlyDictionary<string, RiskSummary> _riskSummaries = new Dictionary<string, RiskSummary>(StringComparer.Ordinal);
    /// <summary>
    /// Called from the thread pool inside BuildPreparedLayout.
    /// </summary>
    private readonly TreemapDisplayPlanner _displayPlanner = new();
    /// <summary>
    /// Last request whose result is on screen, as opposed to the request whose Task is still
    /// running; both are null until the first layout.
    /// </summary>
    private TreemapLayoutRequest? _appliedLayoutRequest;
    private TreemapLayoutRequest? _queuedLayoutRequest;
    /// <summary>
    /// One clock for zoom animation, click feedback and purpose reveals, so all their timestamps
    /// are comparable.
    /// </summary>
    private readonly Stopwatch _animationStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Where each path's rectangle starts during an animation; paths without an entry fade in
    /// instead of moving.
    /// </summary>
    private IReadOnlyDictionary<string, TreemapRectangle> _animationFromRectangles = new Dictionary<string, TreemapRectangle>(StringComparer.Ordinal);
    /// <summary>
    /// Rectangles of the previous layout whose path is absent from the new one; they are drawn
    /// fading out under the new layout.
    /// </summary>
    private IReadOnlyList<TreemapRectangle> _exitingRectangles = [];
    /// <summary>
    /// -1 means no animation has started; GetAnimationProgress then reports 1.
    /// </summary>
    private long _animationStartedAtMilliseconds = -1L;
    private long _clickFeedbackStartedAtMilliseconds = -1L;
    private FileSystemNode? _clickFeedbackNode;
    /// <summary>
    /// Incremented on every queued request. A finished layout is applied only if its captured
    /// version still equals this field, which discards results of superseded requests.
    /// </summary>
    private int _layoutRequestVersion;
    private double _animationDurationMilliseconds = ScanAnimationDurationMilliseconds;
    private bool _isViewportTransition;
    private bool _isAnimating;
    /// <summary>
    /// Guards against attaching OnCompositionTargetRendering twice, and lets
    /// StopRenderingSubscriptionIfIdle detach it only when attached.
    /// </summary>
    private bool _isRenderingSubscribed;
    private bool _isPurposeRevealRendering;
    /// <summary>
    /// Last AccentBrush instance the band brush was derived from; the derived brush is rebuilt only
    /// when the resource returns a different instance.
    /// </summary>
    private Brush? _purposeAccentSource;
    private Brush _purposeBandBrush = Freeze(new SolidColorBrush(Color.FromRgb(224, 239, 201)));
    private DispatcherTimer? _hoverToolTipTimer;
    /// <summary>
    /// True between arming the timer and its first tick; the tick uses this flag to tell "open now"
    /// apart from "show duration is over".
    /// </summary>
    private bool _hoverToolTipWaitingToOpen;

    public TreemapControl()
    {
        // With the ToolTip service disabled, the ToolTip property only holds content, and it
        // appears only when OnHoverToolTipTimerTick sets IsOpen.
        ToolTipService.SetIsEnabled(this, false);
        // A weak-event subscription, so the long-lived language source does not keep this control
        // alive. It rebuilds the hover tooltip text when the language changes.
        PropertyChangedEventManager.AddHandler(L.Current, OnHoverLanguageChanged, nameof(L.Current.Language));
        // Becoming visible repaints, which lets reveals resume via OnRender. Hiding stops every
        // timer-driven effect so no frame callbacks run for an invisible control.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                InvalidateVisual();
            else
                PauseHiddenViewAnimations();
        };
        Unloaded += (_, _) => PauseHiddenViewAnimations();
    }

    public FileSystemNode? RootNode
    {
        get => (FileSystemNode?)GetValue(RootNodeProperty);
        set => SetValue(RootNodeProperty, value);
    }

    public FileSystemNode? SelectedNode
    {
        get => (FileSystemNode?)GetValue(SelectedNodeProperty);
        set => SetValue(SelectedNodeProperty, value);
    }

    public ICommand? ZoomIntoCommand
    {
        get => (ICommand?)GetValue(ZoomIntoCommandProperty);
        set => SetValue(ZoomIntoCommandProperty, value);
    }

    public ICommand? ScanNavigationBlockedCommand
    {
        get => (ICommand?)GetValue(ScanNavigationBlockedCommandProperty);
        set => SetValue(ScanNavigationBlockedCommandProperty, value);
    }

    public bool IsReanalysisSelectionMode
    {
        get => (bool)GetValue(IsReanalysisSelectionModeProperty);
        set => SetValue(IsReanalysisSelectionModeProperty, value);
    }

    public int ReanalysisSelectionRevision
    {
        get => (int)GetValue(ReanalysisSelectionRevisionProperty);
        set => SetValue(ReanalysisSelectionRevisionProperty, value);
    }

    public IReadOnlySet<string>? ReanalysisSelectedPaths
    {
        get => (IReadOnlySet<string>?)GetValue(ReanalysisSelectedPathsProperty);
        set => SetValue(ReanalysisSelectedPathsProperty, value);
    }

    public ICommand? ToggleReanalysisSelectionCommand
    {
        get => (ICommand?)GetValue(ToggleReanalysisSelectionCommandProperty);
        set => SetValue(ToggleReanalysisSelectionCommandProperty, value);
    }

    public IReadOnlySet<string>? CustomCleanupSelectedPaths
    {
        get => (IReadOnlySet<string>?)GetValue(CustomCleanupSelectedPathsProperty);
        set => SetValue(CustomCleanupSelectedPathsProperty, value);
    }

    public ICommand? ToggleCustomCleanupSelectionCommand
    {
        get => (ICommand?)GetValue(ToggleCustomCleanupSelectionCommandProperty);
        set => SetValue(ToggleCustomCleanupSelectionCommandProperty, value);
    }

    public int MaxDepth
    {
        get => (int)GetValue(MaxDepthProperty);
        set => SetValue(MaxDepthProperty, value);
    }

    public int MaxVisibleChildrenPerRegion
    {
        get => (int)GetValue(MaxVisibleChildrenPerRegionProperty);
        set => SetValue(MaxVisibleChildrenPerRegionProperty, value);
    }

    public bool IsScanning
    {
        get => (bool)GetValue(IsScanningProperty);
        set => SetValue(IsScanningProperty, value);
    }

    public int CompactionLevel
    {
        get => (int)GetValue(CompactionLevelProperty);
        set => SetValue(CompactionLevelProperty, value);
    }

    public bool UseOverviewChrome
    {
        get => (bool)GetValue(UseOverviewChromeProperty);
        set => SetValue(UseOverviewChromeProperty, value);
    }

    public bool EnableViewportTransitions
    {
        get => (bool)GetValue(EnableViewportTransitionsProperty);
        set => SetValue(EnableViewportTransitionsProperty, value);
    }

    public TreemapPurposeRevealBatch? PurposeReveals
    {
        get => (TreemapPurposeRevealBatch?)GetValue(PurposeRevealsProperty);
        set => SetValue(PurposeRevealsProperty, value);
    }

    public bool ShowSharedExperienceAnalysis
    {
        get => (bool)GetValue(ShowSharedExperienceAnalysisProperty);
        set => SetValue(ShowSharedExperienceAnalysisProperty, value);
    }

    public Brush? ThemeCanvasBrush
    {
        get => (Brush?)GetValue(ThemeCanvasBrushProperty);
        set => SetValue(ThemeCanvasBrushProperty, value);
    }

    public Brush? ThemeDirectoryBrush
    {
        get => (Brush?)GetValue(ThemeDirectoryBrushProperty);
        set => SetValue(ThemeDirectoryBrushProperty, value);
    }

    public Brush? ThemeFileBrush
    {
        get => (Brush?)GetValue(ThemeFileBrushProperty);
        set => SetValue(ThemeFileBrushProperty, value);
    }

    public Brush? ThemeAggregateBrush
    {
        get => (Brush?)GetValue(ThemeAggregateBrushProperty);
        set => SetValue(ThemeAggregateBrushProperty, value);
    }

    public Brush? ThemeLabelBrush
    {
        get => (Brush?)GetValue(ThemeLabelBrushProperty);
        set => SetValue(ThemeLabelBrushProperty, value);
    }

    public Brush? ThemeMutedLabelBrush
    {
        get => (Brush?)GetValue(ThemeMutedLabelBrushProperty);
        set => SetValue(ThemeMutedLabelBrushProperty, value);
    }

    public Brush? ThemeBorderBrush
    {
        get => (Brush?)GetValue(ThemeBorderBrushProperty);
        set => SetValue(ThemeBorderBrushProperty, value);
    }

    /// <summary>
    /// False during a zoom transition and over empty canvas, matching the cases in which clicks do
    /// nothing.
    /// </summary>
    public bool IsPointInteractive(Point point) => !IsViewportAnimationActive()
        && HitTestNode(point) is not null;

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The canvas is painted even without a root or size, so the control never shows stale
        // content.
        base.OnRender(drawingContext);

        drawingContext.DrawRectangle(
            ThemeCanvasBrush ?? CanvasBrush,
            null,
            new Rect(0, 0, ActualWidth, ActualHeight));

        // With no root or a zero size nothing can be laid out; reveals are paused so their clock
        // does not keep running.
        if (RootNode is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            PausePurposeReveals();
            return;
        }

        // May start an asynchronous layout but never waits for it. This frame draws the previously
        // applied rectangles, or nothing before the first result arrives.
        EnsureLayout();

        var renderRectangles = GetRenderRectangles();
        SynchronizePurposeReveals(renderRectangles);
        // Only zoom transitions drive fades. Scan-time animations report 1 here, so their
        // rectangles move without fading.
        var transitionProgress = _isAnimating && _isViewportTransition ? GetAnimationProgress() : 1d;
        // Exiting rectangles are drawn first, so incoming ones paint over them. Their opacity is 1
        // - progress, e.g. 0.3 at progress 0.7.
        if (RenderExitingRectangles(transitionProgress) && _exitingRectangles.Count > 0)
        {
            foreach (var rectangle in _exitingRectangles)
            {
                DrawRectangle(drawingContext, rectangle, isSelected: false, opacity: 1d - transitionProgress, transitionProgress, isExiting: true);
            }
        }
        foreach (var rectangle in renderRectangles)
        {
            var opacity = GetRectangleOpacity(rectangle, transitionProgress);
            // Matches by path rather than by reference, so selection survives a rebuilt tree;
            // paths in the cleanup set are outlined as selected too.
            var isSelected = IsSameNode(rectangle.Node, SelectedNode) || CustomCleanupSelectedPaths?.Contains(rectangle.Node.Path) == true;
            DrawRectangle(drawingContext, rectangle, isSelected, opacity, transitionProgress);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Hover is cleared during zoom transitions because the rectangles under the pointer are
        // still moving.
        var previousHoveredNode = _hoveredNode;
        _hoveredNode = IsViewportAnimationActive()
            ? null
            : HitTestNode(e.GetPosition(this));
        // The tooltip is rebuilt and the control repainted only when the hovered node actually
        // changes, not on every mouse move.
        if (!ReferenceEquals(previousHoveredNode, _hoveredNode))
        {
            RefreshHoveredToolTip();
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoveredNode is null) return;
        _hoveredNode = null;
        RefreshHoveredToolTip();
        InvalidateVisual();
    }

    /// <summary>
    /// Handed to LanguageThread.Run with this control's Dispatcher. A tooltip that is already open
    /// is rebuilt and shown again at once, so its text changes in place instead of waiting for a
    /// new hover delay.
    /// </summary>
    private void OnHoverLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        LanguageThread.Run(Dispatcher, () =>
        {
            if (_hoveredNode is not null)
            {
                var tooltip = ToolTip as ToolTip;
                RefreshHoveredToolTip(showImmediately: tooltip?.IsOpen == true);
            }
        });
    }

    /// <summary>
    /// Always closes and replaces the current tooltip. The content is null when nothing is hovered,
    /// and then no timer is armed. Otherwise the timer fires after the initial show delay, or the
    /// tick runs right away when showImmediately is set.
    /// </summary>
    private void RefreshHoveredToolTip(bool showImmediately = false)
    {
        CloseHoveredToolTip();
        ToolTip = CreateNodeToolTip(_hoveredNode);
        if (ToolTip is not System.Windows.Controls.ToolTip || !IsVisible || !IsEnabled || IsViewportAnimationActive())
        {
            return;
        }

        _hoverToolTipTimer ??= CreateHoverToolTipTimer();
        _hoverToolTipWaitingToOpen = true;
        if (showImmediately)
        {
            OnHoverToolTipTimerTick(this, EventArgs.Empty);
            return;
        }

        // The service's InitialShowDelay is reused as the open delay, with at least 1 ms so a zero
        // setting still goes through the timer.
        _hoverToolTipTimer.Interval = TimeSpan.FromMilliseconds(
            Math.Max(1, ToolTipService.GetInitialShowDelay(this)));
        _hoverToolTipTimer.Start();
    }

    private DispatcherTimer CreateHoverToolTipTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
        timer.Tick += OnHoverToolTipTimerTick;
        return timer;
    }

    /// <summary>
    /// Two-phase handler. On the first tick the waiting flag is set: it opens the tooltip and
    /// re-arms the timer with ShowDuration. On the next tick the flag is clear and the tooltip
    /// closes, giving the usual auto-hide behaviour.
    /// </summary>
    private void OnHoverToolTipTimerTick(object? sender, EventArgs e)
    {
        _hoverToolTipTimer?.Stop();
        if (!_hoverToolTipWaitingToOpen)
        {
            CloseHoveredToolTip();
            return;
        }

        _hoverToolTipWaitingToOpen = false;
        // State may have changed during the delay: hover lost, control hidden or disabled, or a
        // zoom started. In those cases the tooltip stays closed.
        if (ToolTip is not ToolTip tooltip || _hoveredNode is null
            || !IsVisible || !IsEnabled || IsViewportAnimationActive())
        {
            return;
        }

        tooltip.IsOpen = true;
        _hoverToolTipTimer!.Interval = TimeSpan.FromMilliseconds(
            Math.Max(1, ToolTipService.GetShowDuration(this)));
        _hoverToolTipTimer.Start();
    }

    /// <summary>
    /// Stops both phases of the timer and clears the waiting flag, so a pending tick cannot reopen
    /// a tooltip that was just dismissed.
    /// </summary>
    private void CloseHoveredToolTip()
    {
        _hoverToolTipTimer?.Stop();
        _hoverToolTipWaitingToOpen = false;
        if (ToolTip is ToolTip tooltip)
        {
            tooltip.IsOpen = false;
        }
    }

    /// <summary>
    /// Order of checks: a scan in progress blocks everything with a notice, a running zoom
    /// transition swallows the click, then the hit node is selected, then the mode decides the
    /// action (cleanup, reanalysis, otherwise zoom).
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        CloseHoveredToolTip();
        // Hover is dropped so the click's selection outline is not overridden by the hover pen.
        _hoveredNode = null;

        var hitNode = HitTestNode(e.GetPosition(this));
        // Takes keyboard focus so Enter and Space in OnKeyDown act on what was just clicked.
        Focus();
        if (ShowScanNavigationNotice(hitNode))
        {
            e.Handled = true;
            return;
        }
        if (IsViewportAnimationActive())
        {
            e.Handled = true;
            return;
        }

        SelectNode(hitNode);

        // Cleanup mode: a single click opens an overflow rectangle and toggles any other node. The
        // event is handled even when the toggle command refuses the path.
        if (CustomCleanupSelectedPaths is not null && hitNode is not null)
        {
            if (DisplayNodeMetadata.IsOverflow(hitNode))
            {
                if (e.ClickCount == 1) EnterDirectory(hitNode);
            }
            else if (e.ClickCount == 1)
            {
                ToggleCustomCleanupNode(hitNode);
            }
            e.Handled = true;
            return;
        }

        // Reanalysis mode toggles on the first click only, so the second click of a double-click
        // does not undo it.
        if (IsReanalysisSelectionMode)
        {
            if (e.ClickCount == 1) ToggleReanalysisNode(hitNode);
            e.Handled = hitNode is not null;
            return;
        }

        // Normal mode: overflow rectangles open on a single click, real directories on a
        // double-click (ClickCount 2). A double-click on a file selects it and nothing more,
        // because EnterDirectory ignores files.
        if (hitNode is not null &&
            (DisplayNodeMetadata.IsOverflow(hitNode) ? e.ClickCount == 1 : e.ClickCount == 2))
            EnterDirectory(hitNode);
        e.Handled = hitNode is not null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only fresh presses of Enter or Space; auto-repeat would toggle selections on and off
        // rapidly.
        if ((e.Key != Key.Enter && e.Key != Key.Space) || e.IsRepeat) return;
        // Falls back from the selection to the hovered node and then to the first rectangle, which
        // is the first one in drawing order.
        var node = SelectedNode ?? _hoveredNode ?? _rectangles.FirstOrDefault()?.Node;
        if (ShowScanNavigationNotice(node))
        {
            e.Handled = true;
            return;
        }
        if (node is null || IsViewportAnimationActive()) return;
        SelectNode(node);
        if (CustomCleanupSelectedPaths is not null)
        {
            // Enter on a directory zooms in. Space, or Enter on a file, toggles cleanup selection.
            if (e.Key == Key.Enter && node.IsDirectory) EnterDirectory(node);
            else ToggleCustomCleanupNode(node);
            e.Handled = true;
            return;
        }
        if (IsReanalysisSelectionMode)
        {
            ToggleReanalysisNode(node);
            e.Handled = true;
            return;
        }
        // In normal mode Space only selects; Enter zooms through EnterDirectory, which ignores
        // files.
        if (e.Key == Key.Enter) EnterDirectory(node);
        e.Handled = true;
    }

    private void SelectNode(FileSystemNode? hitNode)
    {
        // Compared by reference, so re-clicking the same object skips the property write; the
        // flash below still replays.
        if (!ReferenceEquals(SelectedNode, hitNode))
        {
            SetCurrentValue(SelectedNodeProperty, hitNode);
            InvalidateVisual();
        }

        if (hitNode is not null)
            StartClickFeedback(hitNode);
    }

    private void ToggleReanalysisNode(FileSystemNode? node)
    {
        // Overflow rectangles stand for grouped children, so they can never be toggled for
        // reanalysis.
        if (node is null || DisplayNodeMetadata.IsOverflow(node)) return;
        if (ToggleReanalysisSelectionCommand?.CanExecute(node.Path) == true)
            ToggleReanalysisSelectionCommand.Execute(node.Path);
    }
    private void ToggleCustomCleanupNode(FileSystemNode node)
    {
        if (ToggleCustomCleanupSelectionCommand?.CanExecute(node.Path) == true)
            ToggleCustomCleanupSelectionCommand.Execute(node.Path);
    }

    /// <summary>
    /// Right-click only selects, probably so a context menu opened by the host acts on the clicked
    /// node. It never zooms or toggles.
    /// </summary>
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        CloseHoveredToolTip();
        _hoveredNode = null;
        var hitNode = HitTestNode(e.GetPosition(this));
        if (ShowScanNavigationNotice(hitNode))
        {
            e.Handled = true;
            return;
        }
        if (!IsViewportAnimationActive())
        {
            SelectNode(hitNode);
        }
    }

    /// <summary>
    /// Returns true for every interaction while scanning, even with no node under the pointer.
    /// Callers treat the input as consumed whether or not the command accepted it.
    /// </summary>
    private bool ShowScanNavigationNotice(FileSystemNode? node)
    {
        if (!IsScanning) return false;
        if (ScanNavigationBlockedCommand?.CanExecute(node) == true)
            ScanNavigationBlockedCommand.Execute(node);
        return true;
    }

    /// <summary>
    /// Files are ignored; only directories, including overflow rectangles flagged as directories,
    /// reach ZoomIntoCommand.
    /// </summary>
    private void EnterDirectory(FileSystemNode node)
    {
        if (!node.IsDirectory) return;
        if (ZoomIntoCommand?.CanExecute(node) == true)
            ZoomIntoCommand.Execute(node);
    }

    private void EnsureLayout()
    {
        var request = CreateLayoutRequest();
        // Nothing is queued when the size is zero or when the applied layout already matches. That
        // makes repeated renders cheap.
        if (request is null || MatchesLayoutRequest(_appliedLayoutRequest, request))
        {
            return;
        }

        QueueLayoutRequest(request);
    }

    private TreemapLayoutRequest? CreateLayoutRequest()
    {
        // Dependency properties are read here on the UI thread; the background task only sees this
        // snapshot.
        if (RootNode is null || ActualWidth <= 0 || ActualHeight <= 0)
            return null;

        return new TreemapLayoutRequest(
            RootNode,
            ActualWidth,
            ActualHeight,
            Math.Clamp(MaxDepth, 1, 12),
            Math.Max(8, MaxVisibleChildrenPerRegion),
            Math.Clamp(CompactionLevel, 0, 100),
            UseOverviewChrome,
            IsScanning,
            EnableViewportTransitions,
            ShowSharedExperienceAnalysis);
    }

    /// <summary>
    /// A request equal to the one already running is dropped, so many renders during a resize do
    /// not start duplicate tasks.
    /// </summary>
    private void QueueLayoutRequest(TreemapLayoutRequest request)
    {
        if (MatchesLayoutRequest(_queuedLayoutRequest, request))
        {
            return;
        }

        _queuedLayoutRequest = request;
        var requestVersion = Interlocked.Increment(ref _layoutRequestVersion);
        // Hover is cleared because the rectangles it refers to are about to be replaced.
        _hoveredNode = null;
        RefreshHoveredToolTip();

        // Planning runs on the thread pool. The continuation also runs there and posts the result
        // to the dispatcher at Background priority, so input and rendering take precedence.
        _ = Task.Run(() => BuildPreparedLayout(request))
            .ContinueWith(task =>
            {
                // On failure the queued request is cleared, but only if no newer request exists.
                // The repaint then calls EnsureLayout again, which retries with fresh values.
                if (task.IsFaulted || task.IsCanceled)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (requestVersion == _layoutRequestVersion)
                        {
                            _queuedLayoutRequest = null;
                            InvalidateVisual();
                        }
                    }, DispatcherPriority.Background);
                    return;
                }

                Dispatcher.InvokeAsync(() => ApplyPreparedLayout(requestVersion, task.Result), DispatcherPriority.Background);
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on a worker thread and reads only the request, never dependency properties. It plans
    /// the rectangles, then derives the container paths and the risk counts from the plan's display
    /// root.
    /// </summary>
    private PreparedLayout BuildPreparedLayout(TreemapLayoutRequest request)
    {
        var plan = _displayPlanner.Plan(request.RootNode, new TreemapDisplayPlannerOptions(
            request.ViewportWidth,
            request.ViewportHeight,
            request.MaxDepth,
            request.MaxVisibleChildrenPerRegion,
            request.CompactionLevel,
            request.IsScanning,
            request.UseOverviewChrome));

        return new PreparedLayout(
            request,
            plan.Rectangles,
            BuildVisibleContainerPaths(plan.Rectangles),
            BuildRiskSummaries(plan.DisplayRoot, request.ShowSharedExperienceAnalysis));
    }

    private void ApplyPreparedLayout(int requestVersion, PreparedLayout preparedLayout)
    {
        // A result is dropped if a newer request was queued since, or if the queued request was
        // cleared after a failure.
        if (requestVersion != _layoutRequestVersion || !MatchesLayoutRequest(_queuedLayoutRequest, preparedLayout.Request))
        {
            return;
        }

        // If a zoom is still running, the new animation starts from the current interpolated
        // positions rather than the old end state, so there is no visible jump.
        var fromRectangles = _isAnimating && _isViewportTransition
            ? GetRenderRectangles()
            : _rectangles;
        // Animates only when the root node itself changed (a zoom in or out) and both layouts have
        // rectangles. Resizes and option changes snap straight to the new layout.
        var shouldAnimateViewportTransition = EnableViewportTransitions
            && preparedLayout.Request.EnableViewportTransitions
            && fromRectangles.Count > 0
            && preparedLayout.Rectangles.Count > 0
            && !ReferenceEquals(_appliedLayoutRequest?.RootNode, preparedLayout.Request.RootNode);

        if (shouldAnimateViewportTransition)
        {
            // A scan-time update uses the short duration and is not a viewport transition, so
            // hover and clicks keep working during it.
            StartAnimation(
                fromRectangles,
                preparedLayout.Rectangles,
                preparedLayout.Request.IsScanning ? ScanAnimationDurationMilliseconds : ZoomAnimationDurationMilliseconds,
                !preparedLayout.Request.IsScanning);
        }
        else
        {
            StopAnimation();
        }

        _rectangles = preparedLayout.Rectangles;
        _visibleContainerPaths = preparedLayout.VisibleContainerPaths;
        _riskSummaries = preparedLayout.RiskSummaries;
        _appliedLayoutRequest = preparedLayout.Request;
        _queuedLayoutRequest = null;
        InvalidateVisual();
    }

    private static bool MatchesLayoutRequest(TreemapLayoutRequest? left, TreemapLayoutRequest? right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        // The root is compared by reference, so a rebuilt tree with equal paths still counts as a
        // new root. Sizes within 0.1 are treated as equal, which absorbs sub-pixel layout jitter.
        return ReferenceEquals(left.RootNode, right.RootNode)
            && Math.Abs(left.ViewportWidth - right.ViewportWidth) < 0.1d
            && Math.Abs(left.ViewportHeight - right.ViewportHeight) < 0.1d
            && left.MaxDepth == right.MaxDepth
            && left.MaxVisibleChildrenPerRegion == right.MaxVisibleChildrenPerRegion
            && left.CompactionLevel == right.CompactionLevel
            && left.UseOverviewChrome == right.UseOverviewChrome
            && left.EnableViewportTransitions == right.EnableViewportTransitions
            && left.ShowSharedExperienceAnalysis == right.ShowSharedExperienceAnalysis
            && left.IsScanning == right.IsScanning;
    }

    private IReadOnlyList<TreemapRectangle> GetRenderRectangles()
    {
        // Without an animation, the applied list is returned as is and no allocation happens.
        if (!_isAnimating || _rectangles.Count == 0)
        {
            return _rectangles;
        }

        var progress = GetAnimationProgress();
        // Ends the animation as a side effect once it has run its course, even if the frame
        // callback has not done so yet.
        if (progress >= 1d)
        {
            StopAnimation();
            return _rectangles;
        }

        var interpolatedRectangles = new TreemapRectangle[_rectangles.Count];
        for (var index = 0; index < _rectangles.Count; index++)
        {
            var endRectangle = _rectangles[index];
            // A rectangle with no source is drawn at its final place; GetRectangleOpacity fades it
            // in instead.
            if (!_animationFromRectangles.TryGetValue(endRectangle.Node.Path, out var fromRectangle))
            {
                interpolatedRectangles[index] = endRectangle;
                continue;
            }

            interpolatedRectangles[index] = InterpolateRectangle(fromRectangle, endRectangle, progress);
        }

        return interpolatedRectangles;
    }

    private void StartAnimation(
        IReadOnlyList<TreemapRectangle> fromRectangles,
        IReadOnlyList<TreemapRectangle> toRectangles,
        double durationMilliseconds,
        bool isViewportTransition)
    {
        // The source map comes from TreemapAnimationSourceResolver, so a new rectangle may start
        // from a matched old one. Exiting rectangles are those whose exact path is absent from the
        // new layout.
        _animationFromRectangles = TreemapAnimationSourceResolver.ResolveSourceRectangleMap(fromRectangles, toRectangles);
        var toPaths = toRectangles.Select(rectangle => rectangle.Node.Path).ToHashSet(StringComparer.Ordinal);
        _exitingRectangles = fromRectangles.Where(rectangle => !toPaths.Contains(rectangle.Node.Path)).ToArray();
        _animationStartedAtMilliseconds = _animationStopwatch.ElapsedMilliseconds;
        _animationDurationMilliseconds = durationMilliseconds;
        _isViewportTransition = isViewportTransition;

        // Restarting while already animating only resets the start time and the targets; the frame
        // subscription is already in place.
        if (_isAnimating)
        {
            return;
        }

        _isAnimating = true;
        EnsureRenderingSubscription();
    }

    /// <summary>
    /// Clearing the viewport flag re-enables hover and clicks immediately; the frame subscription
    /// is dropped if nothing else still needs it.
    /// </summary>
    private void StopAnimation()
    {
        _isAnimating = false;
        _exitingRectangles = [];
        _isViewportTransition = false;
        StopRenderingSubscriptionIfIdle();
    }

    /// <summary>
    /// Runs once per frame while subscribed. It ends finished effects, advances the reveals,
    /// detaches itself when idle, and then repaints.
    /// </summary>
    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        if (_isAnimating && GetAnimationProgress() >= 1d)
        {
            StopAnimation();
        }

        // The flash ends after 320 ms on the shared clock, which makes the subscription eligible
        // to stop.
        if (_clickFeedbackNode is not null && _animationStopwatch.ElapsedMilliseconds - _clickFeedbackStartedAtMilliseconds >= ClickFeedbackDurationMilliseconds)
        {
            _clickFeedbackNode = null;
            _clickFeedbackStartedAtMilliseconds = -1L;
        }

        if (_isPurposeRevealRendering)
        {
            if (CanAnimatePurposeReveals())
            {
                PurposeReveals!.AdvanceTo(_animationStopwatch.Elapsed.TotalMilliseconds);
                // Reveal rendering keeps running only while the batch still reports unfinished
                // reveals.
                _isPurposeRevealRendering = PurposeReveals.HasRunningReveals;
            }
            else
            {
                PausePurposeReveals();
            }
        }
        StopRenderingSubscriptionIfIdle();
        InvalidateVisual();
    }

    private void EnsureRenderingSubscription()
    {
        if (_isRenderingSubscribed)
            return;

        CompositionTarget.Rendering += OnCompositionTargetRendering;
        _isRenderingSubscribed = true;
    }

    private void StopRenderingSubscriptionIfIdle()
    {
        // Detaches only when no zoom, reveal or click flash still needs per-frame repaints.
        if (_isAnimating || _isPurposeRevealRendering || _clickFeedbackNode is not null || !_isRenderingSubscribed)
            return;

        CompositionTarget.Rendering -= OnCompositionTargetRendering;
        _isRenderingSubscribed = false;
    }

    /// <summary>
    /// Reveals advance only when visible, not scanning, transitions are enabled, no zoom is
    /// running, and the applied layout belongs to the current root. Otherwise they would animate
    /// over rectangles that are about to change.
    /// </summary>
    private bool CanAnimatePurposeReveals()
        => PurposeReveals is not null && IsVisible && EnableViewportTransitions
            && !IsScanning && !IsViewportAnimationActive()
            && ReferenceEquals(_appliedLayoutRequest?.RootNode, RootNode);

    private void SynchronizePurposeReveals(IReadOnlyList<TreemapRectangle> rectangles)
    {
        if (PurposeReveals is null)
            return;
        // With transitions off, every reveal jumps to its final state, so purpose bands appear
        // immediately.
        if (!EnableViewportTransitions)
        {
            PurposeReveals.CompleteAll();
            _isPurposeRevealRendering = false;
            return;
        }
        if (!CanAnimatePurposeReveals())
        {
            PausePurposeReveals();
            return;
        }

        PurposeReveals.AdvanceTo(_animationStopwatch.Elapsed.TotalMilliseconds);
        // Visible purposes are reported top to bottom and then left to right, which lets the batch
        // stagger reveals in reading order.
        PurposeReveals.RevealVisible(rectangles
            .OrderBy(rectangle => rectangle.Y)
            .ThenBy(rectangle => rectangle.X)
            .Select(rectangle => new KeyValuePair<string, string>(
                rectangle.Node.Path, GetVisibleNodePurpose(rectangle.Node))));
        _isPurposeRevealRendering = PurposeReveals.HasRunningReveals;
        if (_isPurposeRevealRendering)
            EnsureRenderingSubscription();
        else
            StopRenderingSubscriptionIfIdle();
    }

    private void PausePurposeReveals()
    {
        PurposeReveals?.Pause();
        _isPurposeRevealRendering = false;
        StopRenderingSubscriptionIfIdle();
    }

    /// <summary>
    /// Called when hidden or unloaded. It drops hover and its tooltip, pauses reveals, cancels the
    /// click flash and ends any zoom animation.
    /// </summary>
    private void PauseHiddenViewAnimations()
    {
        _hoveredNode = null;
        RefreshHoveredToolTip();
        PausePurposeReveals();
        _clickFeedbackNode = null;
        _clickFeedbackStartedAtMilliseconds = -1L;
        StopAnimation();
    }

    private static void OnEnableViewportTransitionsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        // Acts only when the property turns false. Turning it on needs no cleanup.
        if (dependencyObject is not TreemapControl control || e.NewValue is not false)
            return;
        control._clickFeedbackNode = null;
        control._clickFeedbackStartedAtMilliseconds = -1L;
        control.PurposeReveals?.CompleteAll();
        control._isPurposeRevealRendering = false;
        control.StopAnimation();
        control.InvalidateVisual();
    }

    private static void OnPurposeRevealsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as TreemapPurposeRevealBatch)?.Pause();
        var control = (TreemapControl)sender;
        control.PausePurposeReveals();
        // With transitions off, the new batch is completed at once, matching
        // SynchronizePurposeReveals.
        if (!control.EnableViewportTransitions)
            control.PurposeReveals?.CompleteAll();
    }

    private static void OnSharedAnalysisVisibilityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (TreemapControl)sender;
        var tooltip = control.ToolTip as ToolTip;
        // Purpose text in the tooltip depends on this flag, so the tooltip is rebuilt, and
        // reopened at once if it was showing.
        control.RefreshHoveredToolTip(showImmediately: tooltip?.IsOpen == true);
    }

    /// <summary>
    /// Cubic ease-out of elapsed time over the duration. Example: 110 ms into a 220 ms zoom gives
    /// raw 0.5, then 1 - 0.5^3 = 0.875, so motion is fast at first and slows at the end.
    /// </summary>
    private double GetAnimationProgress()
    {
        if (_animationStartedAtMilliseconds < 0)
        {
            return 1d;
        }

        var rawProgress = Math.Clamp((_animationStopwatch.ElapsedMilliseconds - _animationStartedAtMilliseconds) / _animationDurationMilliseconds, 0d, 1d);
        return 1d - Math.Pow(1d - rawProgress, 3d);
    }

    /// <summary>
    /// Only position and size are interpolated; every other property comes from the target
    /// rectangle.
    /// </summary>
    private static TreemapRectangle InterpolateRectangle(TreemapRectangle from, TreemapRectangle to, double progress) =>
        to with
        {
            X = Lerp(from.X, to.X, progress),
            Y = Lerp(from.Y, to.Y, progress),
            Width = Lerp(from.Width, to.Width, progress),
            Height = Lerp(from.Height, to.Height, progress)
        };

    /// <summary>
    /// Everything for one rectangle is drawn under one opacity push: fill and border, click flash,
    /// directory chrome, risk ring, label, and (except for exiting rectangles) the check box.
    /// </summary>
    private void DrawRectangle(
        DrawingContext drawingContext,
        TreemapRectangle rectangle,
        bool isSelected,
        double opacity = 1d,
        double transitionProgress = 1d,
        bool isExiting = false)
    {
        if (opacity <= 0d)
        {
            return;
        }

        var bounds = new Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        var cornerRadius = GetCornerRadius(rectangle, isSelected);
        var brush = CreateBrush(rectangle);
        var pen = CreatePen(rectangle, isSelected);
        // Opacity is pushed only when it is visibly below 1, which avoids an opacity layer for
        // every fully opaque rectangle.
        var usesOpacity = opacity < 0.999d;
        if (usesOpacity) { drawingContext.PushOpacity(opacity); }

        if (cornerRadius <= 0.01d)
        {
            drawingContext.DrawRectangle(brush, pen, bounds);
        }
        else
        {
            drawingContext.DrawRoundedRectangle(brush, pen, bounds, cornerRadius, cornerRadius);
        }

        DrawClickFeedback(drawingContext, rectangle, bounds, cornerRadius, opacity);
        DrawDirectoryChrome(drawingContext, rectangle, bounds, cornerRadius, isSelected, transitionProgress);
        DrawDirectoryRiskIndicator(drawingContext, rectangle, bounds);
        DrawLabel(drawingContext, rectangle, bounds, cornerRadius, isSelected, transitionProgress, isExiting);
        if (!isExiting) DrawReanalysisCheck(drawingContext, rectangle, bounds);
        if (usesOpacity) { drawingContext.Pop(); }
    }

    /// <summary>
    /// Draws an 18x18 box 25 units from the right edge and 7 from the top, with a two-stroke tick
    /// when selected. The cleanup set takes priority over the reanalysis set.
    /// </summary>
    private void DrawReanalysisCheck(DrawingContext context, TreemapRectangle rectangle, Rect bounds)
    {
        if (!CanRenderReanalysisCheck(rectangle.Node, bounds)) return;
        var selected = (CustomCleanupSelectedPaths ?? ReanalysisSelectedPaths)?.Contains(rectangle.Node.Path) == true;
        var checkBounds = new Rect(bounds.Right - 25, bounds.Y + 7, 18, 18);
        var stroke = ThemeLabelBrush ?? Brushes.WhiteSmoke;
        var fill = selected ? stroke : (ThemeCanvasBrush ?? CanvasBrush);
        context.DrawRoundedRectangle(fill, new Pen(stroke, 1.4), checkBounds, 4, 4);
        if (!selected) return;
        var check = new StreamGeometry();
        using (var geometry = check.Open())
        {
            geometry.BeginFigure(new Point(checkBounds.X + 4, checkBounds.Y + 9), false, false);
            geometry.LineTo(new Point(checkBounds.X + 7.5, checkBounds.Y + 12.5), true, false);
            geometry.LineTo(new Point(checkBounds.X + 14, checkBounds.Y + 5), true, false);
        }
        check.Freeze();
        context.DrawGeometry(null, new Pen(ThemeDirectoryBrush ?? LowRiskFillBrush, 2), check);
    }

    /// <summary>
    /// Needs at least 38x42 units and no drawn children. Without a cleanup set it requires
    /// reanalysis mode and a non-overflow node. With one it requires a non-aggregate node whose
    /// path the toggle command accepts.
    /// </summary>
    private bool CanRenderReanalysisCheck(FileSystemNode node, Rect bounds) =>
        bounds.Width >= 38 && bounds.Height >= 42 && !HasVisibleChildren(node.Path)
        && (CustomCleanupSelectedPaths is null
            ? IsReanalysisSelectionMode && !DisplayNodeMetadata.IsOverflow(node)
            : !node.RiskTags.Contains("aggregate")
                && ToggleCustomCleanupSelectionCommand?.CanExecute(node.Path) == true);

    private void DrawLabel(
        DrawingContext drawingContext,
        TreemapRectangle rectangle,
        Rect bounds,
        double radius,
        bool isSelected,
        double transitionProgress,
        bool isExiting)
    {
        // Exiting rectangles always count as having an exact source, so their label fade is left
        // to the rectangle's own opacity.
        var hasExactSource = isExiting || TreemapTransitionPresentation.HasExactSourceRectangle(rectangle.Node, _animationFromRectangles);
        var labelOpacity = IsViewportAnimationActive() && !isExiting
            ? TreemapTransitionPresentation.GetOpacity(transitionProgress, LabelFadeStartProgress, hasExactSource)
            : 1d;
        var isOverflow = DisplayNodeMetadata.IsOverflow(rectangle.Node);
        // Overflow rectangles get their marker even when the label planner rejects the size, as
        // long as they are at least 20x20.
        if (!ShouldRenderLabel(bounds, labelOpacity) && !(isOverflow && labelOpacity > 0 && bounds.Width >= 20 && bounds.Height >= 20)) return;
        drawingContext.PushOpacity(labelOpacity);
        // Clips to the rounded rectangle so text never spills over neighbours; the finally block
        // pops this clip and the opacity.
        drawingContext.PushClip(new RectangleGeometry(bounds, radius, radius));
        try
        {
            if (isOverflow)
            {
                DrawOverflowLabel(drawingContext, rectangle.Node, bounds);
                return;
            }

            // When a check box is drawn, the label area starts 25 units lower so the text does not
            // run under the box.
            var contentBounds = CanRenderReanalysisCheck(rectangle.Node, bounds) ? new Rect(bounds.X, bounds.Y + 25, bounds.Width, bounds.Height - 25) : bounds;
            // Directories with drawn children put their label only in the bottom header band, and
            // skip it entirely below the chrome size limits.
            if (rectangle.Node.IsDirectory && HasVisibleChildren(rectangle.Node.Path))
            {
                if (bounds.Width < DirectoryChromeMinimumWidth || bounds.Height < DirectoryChromeMinimumHeight) return;
                contentBounds = new Rect(bounds.X, bounds.Bottom - DirectoryHeaderBandHeight, bounds.Width, DirectoryHeaderBandHeight);
            }

            var layout = TreemapLabelPlanner.Plan(contentBounds.Width, contentBounds.Height);
            if (layout is null) return;
            var padding = layout.Padding;
            var width = Math.Max(0, contentBounds.Width - (padding * 2));
            var height = Math.Max(0, contentBounds.Height - (padding * 2));
            var labelBounds = new Rect(contentBounds.X + padding, contentBounds.Y + padding, width, height);
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var brush = GetVisibleAnalysis(rectangle.Node) is not null
                ? ThemeMutedLabelBrush ?? CreateLabelBrush(isSelected, strong: true)
                : ThemeLabelBrush ?? CreateLabelBrush(isSelected, strong: true);
            // The extra clip is 1.5 units wider than the label rectangle, so glyph overhang stays
            // visible but cannot reach the border.
            var contentClip = labelBounds;
            contentClip.Inflate(1.5, 1.5);
            drawingContext.PushClip(new RectangleGeometry(contentClip));
            try
            {
                var insetLabelBounds = labelBounds;
                insetLabelBounds.Inflate(-1, 0);
                DrawNodeLabelWithPurpose(drawingContext, rectangle.Node, insetLabelBounds, layout, brush, pixelsPerDip);
            }
            finally
            {
                drawingContext.Pop();
            }
        }
        finally
        {
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Tries to stack the name and size line above a purpose band. When there is no purpose, or
    /// PlanPurposeBand finds no room, it falls back to the plain label.
    /// </summary>
    private void DrawNodeLabelWithPurpose(
        DrawingContext context,
        FileSystemNode node,
        Rect bounds,
        TreemapLabelLayout layout,
        Brush brush,
        double pixelsPerDip)
    {
        var purpose = GetVisibleNodePurpose(node);
        if (purpose.Length > 0)
        {
            // The purpose font size is held at 12..13 whatever the label size is.
            var purposeFontSize = Math.Clamp(layout.FontSize, 12d, 13d);
            var purposeFontWeight = FontWeights.Medium;
            var purposeBrush = TryFindResource("AccentTextBrush") as Brush ?? Brushes.DarkSlateGray;
            var purposeFormatted = CreateFormattedText(
                purpose,
                purposeFontSize,
                purposeFontWeight,
                purposeBrush,
                Math.Max(1d, bounds.Width - 12d),
                pixelsPerDip);
            var nameFormatted = CreateFormattedText(
                node.Name,
                layout.FontSize,
                FontWeights.SemiBold,
                brush,
                Math.Max(1d, bounds.Width),
                pixelsPerDip);
            var metricsFormatted = CreateFormattedText(
                FormatBytes(node.SizeBytes),
                layout.FontSize,
                FontWeights.SemiBold,
                brush,
                0,
                pixelsPerDip);
            // The same side-by-side test as in DrawNodeLabel: the width must fit the size text
            // plus 6 plus two font sizes. Example at font 12 with a 50-wide size text: 50 + 6 + 24
            // = 80, so bounds 80 or wider use one line.
            var nameMetricsHeight = bounds.Width >= metricsFormatted.WidthIncludingTrailingWhitespace + 6d + layout.FontSize * 2d
                ? Math.Max(nameFormatted.Height, metricsFormatted.Height)
                : nameFormatted.Height + 2d + metricsFormatted.Height;
            var bandLayout = TreemapLabelPlanner.PlanPurposeBand(
                bounds.Width, bounds.Height, nameMetricsHeight, purposeFormatted.Height);

            if (bandLayout is not null)
            {
                var labelRect = new Rect(bounds.X, bounds.Y, bounds.Width, bandLayout.LabelHeight);
                DrawNodeLabel(context, node, labelRect, layout, brush, pixelsPerDip);

                var bandRect = new Rect(bounds.X, bounds.Y + bandLayout.BandTop, bounds.Width, bandLayout.BandHeight);
                // Progress 0..1 drives both fade and slide. At 0.4 the band is 40% opaque and sits
                // 3 units below its final place. Without a batch it shows fully at once.
                var revealProgress = PurposeReveals?.GetProgress(node.Path, purpose) ?? 1d;
                context.PushClip(new RectangleGeometry(bandRect));
                context.PushOpacity(revealProgress);
                context.PushTransform(new TranslateTransform(0, (1d - revealProgress) * 5d));
                context.DrawRoundedRectangle(
                    GetPurposeBandBrush(),
                    null,
                    bandRect,
                    3d,
                    3d);

                context.DrawText(purposeFormatted, new Point(bandRect.Left + bandLayout.TextInset,
                    bandRect.Top + (bandRect.Height - purposeFormatted.Height) / 2d));
                // Pops the transform, opacity and clip pushed above, in reverse order.
                context.Pop();
                context.Pop();
                context.Pop();
            }
            else
            {
                DrawNodeLabel(context, node, bounds, layout, brush, pixelsPerDip);
            }
        }
        else
        {
            DrawNodeLabel(context, node, bounds, layout, brush, pixelsPerDip);
        }
    }

    /// <summary>
    /// Moves a channel 65% of the way to 255. Example: 0 becomes round(165.75) = 166, and 200
    /// becomes round(235.75) = 236.
    /// </summary>
    private static byte LightenBandChannel(byte channel) => (byte)Math.Round(channel + (255 - channel) * 0.65);

    private Brush GetPurposeBandBrush()
    {
        // The lightened brush is rebuilt only when the AccentBrush resource resolves to a
        // different instance. Otherwise the cached frozen brush is reused on every label.
        if (TryFindResource("AccentBrush") is SolidColorBrush accent
            && !ReferenceEquals(accent, _purposeAccentSource))
        {
            _purposeAccentSource = accent;
            _purposeBandBrush = Freeze(new SolidColorBrush(Color.FromRgb(
                LightenBandChannel(accent.Color.R),
                LightenBandChannel(accent.Color.G),
                LightenBandChannel(accent.Color.B))));
        }
        return _purposeBandBrush;
    }

    private static string GetNodePurpose(FileSystemNode node)
    {
        var analysis = node.Analysis;
        // Analyses for which LooksLikeFallback returns true, and overflow nodes, get no purpose
        // text; the empty string means "no purpose" to every caller.
        if (analysis is not null && !analysis.LooksLikeFallback() && !DisplayNodeMetadata.IsOverflow(node))
            return L.Purpose(analysis).Trim();
        return string.Empty;
    }

    private AiAnalysisResult? GetVisibleAnalysis(FileSystemNode node)
        => IsAnalysisVisible(node.Analysis, ShowSharedExperienceAnalysis) ? node.Analysis : null;

    private string GetVisibleNodePurpose(FileSystemNode node) => IsAnalysisVisible(node.Analysis, ShowSharedExperienceAnalysis)
        ? GetNodePurpose(node)
        : string.Empty;

    /// <summary>
    /// Null analyses are never visible. Shared-experience analyses are visible only when the flag
    /// is on.
    /// </summary>
    private static bool IsAnalysisVisible(AiAnalysisResult? analysis, bool showSharedExperience)
        => analysis is not null
           && (showSharedExperience || analysis.Origin != AiAnalysisResultOrigin.SharedExperience);

    /// <summary>
    /// Size text first: the full form, then the compact form if too wide. If that still does not
    /// fit, the font is scaled down. Example: font 12, compact width 40 in bounds 30 wide gives 12
    /// x min(30/40, h-ratio) = 9 when the height fits.
    /// </summary>
    private static void DrawNodeLabel(
        DrawingContext context,
        FileSystemNode node,
        Rect bounds,
        TreemapLabelLayout layout,
        Brush brush,
        double pixelsPerDip)
    {
        var metrics = CreateFormattedText(
            FormatBytes(node.SizeBytes),
            layout.FontSize,
            FontWeights.SemiBold,
            brush,
            0,
            pixelsPerDip);

        if (metrics.WidthIncludingTrailingWhitespace > bounds.Width)
        {
            metrics = CreateFormattedText(FormatCompactBytes(node.SizeBytes), layout.FontSize, FontWeights.SemiBold, brush, 0, pixelsPerDip);
        }
        if (metrics.WidthIncludingTrailingWhitespace > bounds.Width || metrics.Height > bounds.Height)
        {
            var scale = layout.FontSize * Math.Min(bounds.Width / metrics.WidthIncludingTrailingWhitespace, bounds.Height / metrics.Height);
            metrics = CreateFormattedText(FormatCompactBytes(node.SizeBytes), scale, FontWeights.SemiBold, brush, 0, pixelsPerDip);
        }

        var nameText = CreateFormattedText(node.Name, layout.FontSize, FontWeights.SemiBold, brush, bounds.Width, pixelsPerDip);
        // Prefers name above size when the planner allows two lines and both fit with a 2-unit
        // gap.
        if (layout.MaxLineCount >= 2 && nameText.Height + 2 + metrics.Height <= bounds.Height)
        {
            var stackedHeight = nameText.Height + 2 + metrics.Height;
            // Directories align text to the bottom, inside their header band; files align to the
            // top.
            var stackedY = node.IsDirectory ? bounds.Bottom - stackedHeight : bounds.Top;
            context.DrawText(nameText, new Point(bounds.Left, stackedY));
            context.DrawText(metrics, new Point(bounds.Left, stackedY + nameText.Height + 2));
            return;
        }

        // Single line: the name is ellipsized to what remains after the size text and a 6-unit
        // gap, and is used only if that leaves at least two font sizes of width.
        var singleLineNameWidth = bounds.Width - metrics.WidthIncludingTrailingWhitespace - 6;
        if (singleLineNameWidth >= layout.FontSize * 2 && nameText.Height <= bounds.Height)
        {
            nameText = CreateFormattedText(node.Name, layout.FontSize, FontWeights.SemiBold, brush, singleLineNameWidth, pixelsPerDip);
            var singleLineHeight = Math.Max(nameText.Height, metrics.Height);
            var singleLineY = node.IsDirectory ? bounds.Bottom - singleLineHeight : bounds.Top;
            context.DrawText(nameText, new Point(bounds.Left, singleLineY));
            context.DrawText(
                metrics,
                new Point(bounds.Right - metrics.WidthIncludingTrailingWhitespace, singleLineY));
            return;
        }

        // Last resort: only the size is drawn.
        var metricsOnlyY = node.IsDirectory ? bounds.Bottom - metrics.Height : bounds.Top;
        context.DrawText(metrics, new Point(bounds.Left, metricsOnlyY));
    }

    private void DrawOverflowLabel(DrawingContext context, FileSystemNode node, Rect bounds)
    {
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var brush = ThemeLabelBrush ?? CreateLabelBrush(false, strong: true);
        // The ellipsis marker scales with the rectangle (45% of its height, at most 32), and the
        // count line appears only from 90x76 up, with the marker moved 9 units higher to make
        // room.
        var marker = CreateFormattedText("…", Math.Min(32d, bounds.Height * 0.45), FontWeights.SemiBold,
            brush, Math.Max(1, bounds.Width - 8), pixelsPerDip);
        var showsCount = bounds.Width >= 90 && bounds.Height >= 76;
        var markerY = bounds.Y + (bounds.Height - marker.Height) / 2 - (showsCount ? 9 : 0);
        context.DrawText(marker, new Point(bounds.X + (bounds.Width - marker.Width) / 2, markerY));
        if (!showsCount) return;
        var text = CreateFormattedText(L.F($"其余 {node.Children.Count:N0} 项"), 10, FontWeights.Normal,
            brush, bounds.Width - 12, pixelsPerDip);
        context.DrawText(text, new Point(bounds.X + (bounds.Width - text.Width) / 2, markerY + marker.Height + 2));
    }

    private FileSystemNode? HitTestNode(Point point)
    {
        // During a zoom the moving positions are tested, so what is under the pointer matches what
        // is drawn.
        var renderRectangles = IsViewportAnimationActive() ? GetRenderRectangles() : _rectangles;
        // Walks backwards so nested rectangles drawn later win over their parents. Edges are
        // inclusive, so a shared border goes to the later rectangle.
        for (var index = renderRectangles.Count - 1; index >= 0; index--)
        {
            var rectangle = renderRectangles[index];
            if (point.X >= rectangle.X && point.X <= rectangle.X + rectangle.Width &&
                point.Y >= rectangle.Y && point.Y <= rectangle.Y + rectangle.Height)
            {
                return rectangle.Node;
            }
        }

        return null;
    }

    private void StartClickFeedback(FileSystemNode node)
    {
        // The flash is part of viewport effects and is skipped entirely when transitions are off.
        if (!EnableViewportTransitions)
            return;

        _clickFeedbackNode = node;
        _clickFeedbackStartedAtMilliseconds = _animationStopwatch.ElapsedMilliseconds;
        EnsureRenderingSubscription();
    }

    /// <summary>
    /// The flash rises linearly to its peak at 26% of the 320 ms, then falls linearly to zero.
    /// Example: at 160 ms, progress 0.5 gives 0.2 x (1 - 0.24/0.74), about 0.135.
    /// </summary>
    private void DrawClickFeedback(DrawingContext drawingContext, TreemapRectangle rectangle, Rect bounds, double radius, double itemOpacity)
    {
        // Matched by path, so the flash follows the node into a rebuilt layout.
        if (itemOpacity <= 0 || _clickFeedbackNode is null || !string.Equals(_clickFeedbackNode.Path, rectangle.Node.Path, StringComparison.Ordinal))
        {
            return;
        }

        var elapsedMilliseconds = _animationStopwatch.ElapsedMilliseconds - _clickFeedbackStartedAtMilliseconds;
        if (elapsedMilliseconds < 0 || elapsedMilliseconds >= ClickFeedbackDurationMilliseconds)
        {
            return;
        }

        var progress = elapsedMilliseconds / ClickFeedbackDurationMilliseconds;
        var peakProgress = 0.26d;
        var feedbackOpacity = progress < peakProgress
            ? ClickFeedbackPeakOpacity * (progress / peakProgress)
            : ClickFeedbackPeakOpacity * (1d - ((progress - peakProgress) / (1d - peakProgress)));
        if (feedbackOpacity <= 0)
        {
            return;
        }

        drawingContext.PushOpacity(feedbackOpacity);
        drawingContext.DrawRoundedRectangle(ClickFeedbackBrush, null, bounds, radius, radius);
        drawingContext.Pop();
    }

    private static Brush CreateCanvasBrush() =>
        Freeze(new LinearGradientBrush(
            Color.FromArgb(255, CanvasColor.R, CanvasColor.G, CanvasColor.B),
            Color.FromRgb(238, 243, 248),
            new Point(0, 0),
            new Point(1, 1)));

    /// <summary>
    /// Aggregate rectangles use the directory palette entry; files and directories use separate
    /// entries. A theme brush replaces the palette whether or not a scan is running.
    /// </summary>
    private Brush CreateBrush(TreemapRectangle rectangle)
    {
        if (rectangle.Node.RiskTags.Contains("aggregate"))
            return ThemeAggregateBrush ?? IdlePaletteBrushes[0];
        if (!rectangle.Node.IsDirectory)
        {
            return ThemeFileBrush ?? (IsScanning
                ? ScanningPaletteBrushes[1]
                : IdlePaletteBrushes[1]);
        }

        return ThemeDirectoryBrush ?? (IsScanning
            ? ScanningPaletteBrushes[0]
            : IdlePaletteBrushes[0]);
    }

    /// <summary>
    /// A white header band along the bottom plus an inset outline marking the content area. Only
    /// unscanned directories with drawn children at chrome size get this.
    /// </summary>
    private void DrawDirectoryChrome(
        DrawingContext drawingContext,
        TreemapRectangle rectangle,
        Rect bounds,
        double radius,
        bool isSelected,
        double transitionProgress)
    {
        if (!ShouldRenderDirectoryChrome(rectangle, bounds))
        {
            return;
        }

        var hasExactSource = TreemapTransitionPresentation.HasExactSourceRectangle(rectangle.Node, _animationFromRectangles);
        var chromeOpacity = IsViewportAnimationActive()
            ? TreemapTransitionPresentation.GetOpacity(transitionProgress, DirectoryChromeFadeStartProgress, hasExactSource)
            : 1d;
        if (chromeOpacity <= 0)
        {
            return;
        }

        drawingContext.PushOpacity(chromeOpacity);
        drawingContext.PushClip(new RectangleGeometry(bounds, radius, radius));

        try
        {
            // Limited to the height minus 2, so a short directory's band never covers its top
            // border.
            var headerHeight = Math.Min(
                Math.Max(0, bounds.Height - 2),
                DirectoryHeaderBandHeight);
            var headerBounds = new Rect(
                bounds.X + 1,
                bounds.Bottom - headerHeight,
                Math.Max(0, bounds.Width - 2),
                Math.Min(Math.Max(0, bounds.Height - 2), DirectoryHeaderBandHeight));
            drawingContext.DrawRectangle(CreateDirectoryHeaderBrush(rectangle), null, headerBounds);

            var headerDividerY = bounds.Bottom - DirectoryHeaderBandHeight;
            drawingContext.DrawLine(
                CreateDirectoryHeaderPen(rectangle, isSelected),
                new Point(bounds.X + 2, headerDividerY),
                new Point(bounds.Right - 2, headerDividerY));

            // The outline sits 4 units inside the bounds; it is skipped when the inset leaves no
            // area.
            var contentRect = CreateDirectoryContentRect(bounds);
            if (contentRect.Width <= 0 || contentRect.Height <= 0)
            {
                return;
            }

            var contentRadius = Math.Max(0, radius - 1.4d);
            var contentPen = CreateDirectoryContentPen(rectangle, isSelected);
            if (contentRadius <= 0.01d)
            {
                drawingContext.DrawRectangle(null, contentPen, contentRect);
            }
            else
            {
                drawingContext.DrawRoundedRectangle(null, contentPen, contentRect, contentRadius, contentRadius);
            }
        }
        finally
        {
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Precedence: selected, then depth 0-1 directories in overview mode, then hover, then
    /// scanning, then the depth-based defaults. So hover never shows on top-level directories while
    /// the overview chrome is on.
    /// </summary>
    private Pen CreatePen(TreemapRectangle rectangle, bool isSelected)
    {
        if (isSelected)
        {
            // The selection pen is built fresh each time, 0.45 thicker than the shared selected
            // pen, so a theme border brush can replace its colour.
            return new Pen(ThemeBorderBrush ?? SelectedPen.Brush, SelectedPen.Thickness + 0.45d);
        }

        if (UseOverviewChrome && rectangle.Node.IsDirectory && rectangle.Depth <= 1)
        {
            return OverviewDirectoryPen;
        }

        if (ReferenceEquals(rectangle.Node, _hoveredNode) && !IsViewportAnimationActive())
        {
            return rectangle.Node.IsDirectory ? HoverDirectoryPen : HoverFilePen;
        }

        if (IsScanning)
        {
            return ScanningPen;
        }

        if (rectangle.Node.IsDirectory)
        {
            return rectangle.Depth > 1 ? NestedDirectoryPen : PrimaryDirectoryPen;
        }

        return FilePen;
    }

    private Brush CreateDirectoryHeaderBrush(TreemapRectangle rectangle)
    {
        // Alpha 94 when idle and 68 while scanning, plus 10 at depth 0-1, capped at 140.
        var baseAlpha = IsScanning ? 68 : 94;
        if (rectangle.Depth <= 1)
        {
            baseAlpha += 10;
        }
        return new SolidColorBrush(Color.FromArgb((byte)Math.Min(140, baseAlpha), 255, 255, 255));
    }

    private Pen CreateDirectoryHeaderPen(TreemapRectangle rectangle, bool isSelected) =>
        new(
            new SolidColorBrush(isSelected
                ? Color.FromRgb(188, 198, 208)
                : rectangle.Depth <= 1
                    ? Color.FromRgb(205, 214, 222)
                    : Color.FromRgb(215, 223, 230)),
            rectangle.Depth <= 1 ? 1d : 0.85d);

    private Pen CreateDirectoryContentPen(TreemapRectangle rectangle, bool isSelected)
    {
        var contentColor = isSelected
            ? Color.FromRgb(192, 202, 212)
            : rectangle.Depth <= 1
                ? Color.FromRgb(208, 216, 224)
                : Color.FromRgb(220, 226, 232);
        var thickness = rectangle.Depth <= 1 ? 0.95d : 0.75d;
        return new Pen(new SolidColorBrush(contentColor), thickness);
    }

    /// <summary>
    /// Draws a donut whose segments are proportional to the risk counts in the subtree. It is shown
    /// only on directories of at least 120x84 whose summaries were built with the current
    /// shared-analysis setting.
    /// </summary>
    private void DrawDirectoryRiskIndicator(DrawingContext drawingContext, TreemapRectangle rectangle, Rect bounds)
    {
        if (!rectangle.Node.IsDirectory
            || bounds.Width < 120
            || bounds.Height < 84
            || _appliedLayoutRequest?.ShowSharedExperienceAnalysis != ShowSharedExperienceAnalysis
            || !_riskSummaries.TryGetValue(rectangle.Node.Path, out var summary)
            || summary.Total == 0)
            return;

        var center = new Point(bounds.Right - 18, bounds.Y + 18);
        // Starts at the top of the ring (-90 degrees) and goes clockwise.
        var startAngleDegrees = -90d;
        foreach (var (riskCount, brush) in summary.GetSegments())
        {
            // Each segment's sweep is its share of 360. Example: High 1 and Low 3 give 90 and 270
            // degrees.
            var sweepDegrees = 360d * ((double)riskCount / summary.Total);
            if (sweepDegrees <= 0.01d) continue;
            var geometry = CreateRingSegmentGeometry(center, 5.4d, 9d, startAngleDegrees, sweepDegrees);
            drawingContext.DrawGeometry(brush, null, geometry);
            startAngleDegrees += sweepDegrees;
        }
    }

    private Brush? CreateRiskFillBrush(FileSystemNode node)
    {
        var analysis = GetVisibleAnalysis(node);
        if (node.IsDirectory || analysis is null) return null;
        return analysis.RiskLevel switch
        {
            RiskLevel.Low => LowRiskFillBrush,
            RiskLevel.Review => ReviewRiskFillBrush,
            RiskLevel.High => HighRiskFillBrush,
            RiskLevel.Protected => ProtectedRiskFillBrush,
            _ => null
        };
    }

    private static Brush CreateLabelBrush(bool isSelected, bool strong) => new SolidColorBrush(
        strong
            ? isSelected
                ? Color.FromRgb(57, 73, 89)
                : Color.FromRgb(88, 105, 123)
            : isSelected
                ? Color.FromRgb(89, 102, 116)
                : Color.FromRgb(120, 135, 151));

    /// <summary>
    /// Only zoom transitions block input and fade labels; scan-time animations do neither.
    /// </summary>
    private bool IsViewportAnimationActive() => _isAnimating && _isViewportTransition;

    private static bool ShouldRenderLabel(Rect bounds, double labelOpacity) =>
        labelOpacity > 0 && TreemapLabelPlanner.Plan(bounds.Width, bounds.Height) is not null;

    /// <summary>
    /// Scanning suppresses chrome, so rectangles stay flat while the tree is still changing.
    /// </summary>
    private bool ShouldRenderDirectoryChrome(TreemapRectangle rectangle, Rect bounds)
    {
        if (IsScanning || !rectangle.Node.IsDirectory || bounds.Width < DirectoryChromeMinimumWidth || bounds.Height < DirectoryChromeMinimumHeight)
        {
            return false;
        }

        return HasVisibleChildren(rectangle.Node.Path);
    }

    private bool RenderExitingRectangles(double transitionProgress) =>
        TreemapTransitionPresentation.ShouldRenderExitingRectangles(IsViewportAnimationActive(), transitionProgress);

    private bool HasVisibleChildren(string path) => _visibleContainerPaths.Contains(path);

    /// <summary>
    /// Rectangles with a source position are fully opaque. New ones fade in with the eased
    /// progress, e.g. 0.875 halfway through a zoom.
    /// </summary>
    private double GetRectangleOpacity(TreemapRectangle rectangle, double transitionProgress)
    {
        if (!_isAnimating || !_isViewportTransition || _animationFromRectangles.ContainsKey(rectangle.Node.Path))
        {
            return 1d;
        }

        return transitionProgress;
    }

    /// <summary>
    /// Divides by 1024 up to the exabyte unit and drops the decimal from 100 up. Example: 1536
    /// gives "1.5K" and 153600 gives "150K". Negative sizes show as 0B. The decimal separator
    /// follows CurrentUICulture.
    /// </summary>
    private static string FormatCompactBytes(long bytes)
    {
        string[] units = ["B", "K", "M", "G", "T", "P", "E"];
        var value = Math.Max(0d, bytes);
        var unitIndex = 0;
        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        var format = value >= 100d ? "0" : "0.#";
        return value.ToString(format, CultureInfo.CurrentUICulture) + units[unitIndex];
    }

    /// <summary>
    /// Builds a fresh themed tooltip on each hover. It shows the title, the size, the purpose when
    /// visible, and the full path in a scroller capped at 156 units. Overflow rectangles show their
    /// parent's path instead of their own.
    /// </summary>
    private object? CreateNodeToolTip(FileSystemNode? node)
    {
        if (node is null) return null;
        var border = new Border
        {
            MaxWidth = 480, Padding = new Thickness(14, 12, 14, 12),
            BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(12)
        };
        // Resource references rather than lookups, so the tooltip follows theme changes while it
        // is open.
        border.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var panel = new StackPanel();
        var title = DisplayNodeMetadata.IsOverflow(node) ? L.F($"其余 {node.Children.Count:N0} 项  点击继续查看") : node.Name;
        panel.Children.Add(CreateToolTipTextBlock(title,
            fontSize: 14, fontWeight: FontWeights.SemiBold, foregroundResource: "PrimaryTextBrush"));
        panel.Children.Add(CreateToolTipTextBlock(FormatBytes(node.SizeBytes),
            new Thickness(0, 4, 0, 9), 12, FontWeights.SemiBold, "SecondaryTextBrush"));
        var purpose = GetVisibleNodePurpose(node);
        if (purpose.Length > 0)
            panel.Children.Add(CreateToolTipTextBlock(purpose,
                new Thickness(0, 0, 0, 12), 13, FontWeights.Medium, "PrimaryTextBrush"));
        var pathLabel = CreateToolTipTextBlock(L.T("完整路径"),
            fontSize: 12, fontWeight: FontWeights.SemiBold, foregroundResource: "MutedTextBrush");
        panel.Children.Add(pathLabel);
        var pathText = CreateToolTipTextBlock(
            DisplayNodeMetadata.GetOverflowParentPath(node) ?? node.Path, new Thickness(0, 3, 0, 0),
            12, FontWeights.Normal, "SecondaryTextBrush");
        var pathScroller = new ScrollViewer
        {
            MaxHeight = 156, Margin = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = pathText
        };
        panel.Children.Add(pathScroller);
        border.Child = panel;
        return new ToolTip
        {
            Content = border,
            PlacementTarget = this,
            Placement = PlacementMode.MousePoint,
            VerticalOffset = 18,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HasDropShadow = false,
            MaxWidth = 480
        };
    }

    private static TextBlock CreateToolTipTextBlock(
        string text,
        Thickness margin = default,
        double fontSize = 12,
        FontWeight fontWeight = default,
        string foregroundResource = "SecondaryTextBrush")
    {
        var textBlock = new TextBlock { Text = text, Margin = margin, FontSize = fontSize };
        // A default FontWeight argument means "not given" and becomes Normal.
        textBlock.FontWeight = fontWeight == default ? FontWeights.Normal : fontWeight;
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.TextTrimming = TextTrimming.None;
        textBlock.SetResourceReference(TextBlock.ForegroundProperty, foregroundResource);
        return textBlock;
    }

    /// <summary>
    /// Null default plus AffectsRender: a theme change repaints, and an unset brush means the
    /// built-in fallback is used.
    /// </summary>
    private static DependencyProperty RegisterThemeBrush(string propertyName) => DependencyProperty.Register(
        propertyName,
        typeof(Brush),
        typeof(TreemapControl),
        new FrameworkPropertyMetadata(default(Brush), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Path-based equality. A null right side never matches, so a null SelectedNode selects
    /// nothing.
    /// </summary>
    private static bool IsSameNode(FileSystemNode left, FileSystemNode? right) =>
        right is not null &&
        string.Equals(left.Path, right.Path, StringComparison.Ordinal);

    private static double Lerp(double from, double to, double progress) => from + ((to - from) * progress);

    /// <summary>
    /// Text is single line by default and trimmed with an ellipsis at maxWidth, in Segoe UI at the
    /// given DPI scale.
    /// </summary>
    private static FormattedText CreateFormattedText(
        string text,
        double fontSize,
        FontWeight fontWeight,
        Brush brush,
        double maxWidth,
        double pixelsPerDip,
        int maxLineCount = 1)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(
                new FontFamily("Segoe UI"),
                FontStyles.Normal,
                fontWeight,
                FontStretches.Normal),
            fontSize,
            brush,
            pixelsPerDip)
        {
            MaxLineCount = Math.Max(1, maxLineCount),
            MaxTextWidth = maxWidth,
            Trimming = TextTrimming.CharacterEllipsis
        };
    }

    /// <summary>
    /// No rounding while scanning. Depth 0-1 gets radius 3, or 4 when selected; deeper rectangles
    /// are square unless selected (2).
    /// </summary>
    private double GetCornerRadius(TreemapRectangle rectangle, bool isSelected)
    {
        if (IsScanning) return 0;
        if (rectangle.Depth <= 1) return isSelected ? 4 : 3;
        return isSelected ? 2 : 0;
    }

    private static Rect CreateDirectoryContentRect(Rect bounds) =>
        new(bounds.X + DirectoryContentInset,
            bounds.Y + DirectoryContentInset,
            Math.Max(0, bounds.Width - (DirectoryContentInset * 2)),
            Math.Max(0, bounds.Height - (DirectoryContentInset * 2)));

    /// <summary>
    /// Like FormatCompactBytes but stops at terabytes, shows up to two decimals and a space, e.g.
    /// 1536 gives "1.5 KB"; negative values stay in bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }

    private static int StableHash(string value)
    {
        unchecked
        {
            const int offset = 23;
            var hash = offset;
            foreach (var ch in value)
            {
                hash = (hash * 31) + ch;
            }

            return hash & int.MaxValue;
        }
    }

    /// <summary>
    /// Relies on the rectangles arriving with each parent before its descendants. The stack holds
    /// the current ancestor chain. Example: depths A0, B1, C2, D1 mark A and B as containers, since
    /// D pops C and B and finds A.
    /// </summary>
    private static IReadOnlySet<string> BuildVisibleContainerPaths(IReadOnlyList<TreemapRectangle> rectangles)
    {
        var containerPaths = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<TreemapRectangle>();

        foreach (var rectangle in rectangles)
        {
            while (stack.Count > 0 && stack.Peek().Depth >= rectangle.Depth)
            {
                stack.Pop();
            }

            if (stack.TryPeek(out var parent))
            {
                containerPaths.Add(parent.Node.Path);
            }

            stack.Push(rectangle);
        }

        return containerPaths;
    }

    private static IReadOnlyDictionary<string, RiskSummary> BuildRiskSummaries(FileSystemNode root, bool showSharedExperience)
    {
        var map = new Dictionary<string, RiskSummary>(StringComparer.Ordinal);
        BuildRiskSummaries(root, map, showSharedExperience);
        return map;
    }

    /// <summary>
    /// Post-order sum: each directory's entry counts its own visible analysis plus every
    /// descendant's. Overflow nodes contribute nothing, their children included. Files are summed
    /// into their parents but get no entry of their own.
    /// </summary>
    private static RiskSummary BuildRiskSummaries(FileSystemNode node, IDictionary<string, RiskSummary> map, bool showSharedExperience)
    {
        if (DisplayNodeMetadata.IsOverflow(node))
            return RiskSummary.Empty;
        var own = IsAnalysisVisible(node.Analysis, showSharedExperience)
            ? RiskSummary.From(node.Analysis!.RiskLevel)
            : RiskSummary.Empty;
        foreach (var child in node.Children) own = own.Add(BuildRiskSummaries(child, map, showSharedExperience));
        if (node.IsDirectory) map[node.Path] = own;
        return own;
    }

    private static string? GetDisplayParentPath(string path)
    {
        var aggregateIndex = path.LastIndexOf("::aggregate::", StringComparison.Ordinal);
        if (aggregateIndex >= 0)
        {
            var aggregateParent = NormalizeDisplayPath(path[..aggregateIndex]);
            return !string.IsNullOrWhiteSpace(aggregateParent) && !string.Equals(aggregateParent, path, StringComparison.Ordinal)
                ? aggregateParent
                : null;
        }

        var directory = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            var root = System.IO.Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root)) return null;
            var normalizedRoot = NormalizeDisplayPath(root);
            return string.Equals(normalizedRoot, path, StringComparison.Ordinal) ? null : normalizedRoot;
        }

        var normalizedDirectory = NormalizeDisplayPath(directory);
        return string.Equals(normalizedDirectory, path, StringComparison.Ordinal) ? null : normalizedDirectory;
    }

    private static string NormalizeDisplayPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var trimmed = path.Trim();
        var withoutTrailingSeparators = trimmed.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var root = System.IO.Path.GetPathRoot(trimmed);
        if (string.IsNullOrWhiteSpace(root)) return withoutTrailingSeparators;
        var trimmedRoot = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        return string.Equals(withoutTrailingSeparators, trimmedRoot, StringComparison.OrdinalIgnoreCase)
            ? root
            : withoutTrailingSeparators;
    }

    /// <summary>
    /// Per-level counts of visible analyses; Total is their sum and drives the ring's proportions.
    /// </summary>
    private sealed record RiskSummary(int Low, int Review, int High, int Protected)
    {
        public static RiskSummary Empty { get; } = new(0, 0, 0, 0);
        public int Total => Low + Review + High + Protected;

        /// <summary>
        /// Risk levels outside the four named ones count as Empty.
        /// </summary>
        public static RiskSummary From(RiskLevel riskLevel) => riskLevel switch
        {
            RiskLevel.Low => new(1, 0, 0, 0),
            RiskLevel.High => new(0, 0, 1, 0),
            RiskLevel.Protected => new(0, 0, 0, 1),
            RiskLevel.Review => new(0, 1, 0, 0),
            _ => Empty
        };
        public RiskSummary Add(RiskSummary other) => new(Low + other.Low, Review + other.Review, High + other.High, Protected + other.Protected);
        /// <summary>
        /// Segments come out in a fixed order, High, Protected, Review, Low, with empty levels
        /// skipped, so the ring always starts with the most severe colour at the top.
        /// </summary>
        public IEnumerable<(int Count, Brush Brush)> GetSegments()
        {
            if (High > 0) yield return (High, HighRiskFillBrush);
            if (Protected > 0) yield return (Protected, ProtectedRiskFillBrush);
            if (Review > 0) yield return (Review, ReviewRiskFillBrush);
            if (Low > 0) yield return (Low, LowRiskFillBrush);
        }
    }

    /// <summary>
    /// An immutable snapshot of everything that affects layout, compared field by field in
    /// MatchesLayoutRequest.
    /// </summary>
    private sealed class TreemapLayoutRequest(
        FileSystemNode rootNode,
        double viewportWidth,
        double viewportHeight,
        int maxDepth,
        int maxVisibleChildrenPerRegion,
        int compactionLevel,
        bool useOverviewChrome,
        bool isScanning,
        bool enableViewportTransitions,
        bool showSharedExperienceAnalysis)
    {
        public FileSystemNode RootNode { get; } = rootNode;
        public double ViewportWidth { get; } = viewportWidth;
        public double ViewportHeight { get; } = viewportHeight;
        public int MaxDepth { get; } = maxDepth;
        public int MaxVisibleChildrenPerRegion { get; } = maxVisibleChildrenPerRegion;
        public int CompactionLevel { get; } = compactionLevel;
        public bool UseOverviewChrome { get; } = useOverviewChrome;
        public bool IsScanning { get; } = isScanning;
        public bool EnableViewportTransitions { get; } = enableViewportTransitions;
        public bool ShowSharedExperienceAnalysis { get; } = showSharedExperienceAnalysis;
    }

    /// <summary>
    /// The result of one background layout run, applied together by ApplyPreparedLayout so all
    /// three lookups always describe the same rectangles.
    /// </summary>
    private sealed class PreparedLayout(
        TreemapLayoutRequest request,
        IReadOnlyList<TreemapRectangle> rectangles,
        IReadOnlySet<string> visibleContainerPaths,
        IReadOnlyDictionary<string, RiskSummary> riskSummaries)
    {
        public TreemapLayoutRequest Request { get; } = request;
        public IReadOnlyList<TreemapRectangle> Rectangles { get; } = rectangles;
        public IReadOnlySet<string> VisibleContainerPaths { get; } = visibleContainerPaths;
        public IReadOnlyDictionary<string, RiskSummary> RiskSummaries { get; } = riskSummaries;
    }

    private static Pen CreateFrozenPen(Color color, double thickness) =>
        Freeze(new Pen(Freeze(new SolidColorBrush(color)), thickness));

    /// <summary>
    /// One frozen brush per palette colour, all with the same alpha.
    /// </summary>
    private static Brush[] CreatePaletteBrushes(byte alpha)
    {
        var brushes = new Brush[NeutralPalette.Length];
        for (var index = 0; index < NeutralPalette.Length; index++)
        {
            var color = NeutralPalette[index];
            brushes[index] = Freeze(new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B)));
        }

        return brushes;
    }

    /// <summary>
    /// An annular sector: the outer arc clockwise, a radial line inward, then the inner arc
    /// counterclockwise back, closed. The large-arc flag is set for sweeps beyond 180 degrees.
    /// </summary>
    private static Geometry CreateRingSegmentGeometry(
        Point center,
        double innerRadius,
        double outerRadius,
        double startAngleDegrees,
        double sweepDegrees)
    {
        var startOuter = PointOnCircle(center, outerRadius, startAngleDegrees);
        var endOuter = PointOnCircle(center, outerRadius, startAngleDegrees + sweepDegrees);
        var endInner = PointOnCircle(center, innerRadius, startAngleDegrees + sweepDegrees);
        var startInner = PointOnCircle(center, innerRadius, startAngleDegrees);
        var isLargeArc = sweepDegrees > 180d;

        var figure = new PathFigure
        {
            StartPoint = startOuter,
            IsFilled = true,
            IsClosed = true
        };
        figure.Segments.Add(new ArcSegment(endOuter, new Size(outerRadius, outerRadius), 0d, isLargeArc, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(endInner, true));
        figure.Segments.Add(new ArcSegment(startInner, new Size(innerRadius, innerRadius), 0d, isLargeArc, SweepDirection.Counterclockwise, true));

        return Freeze(new PathGeometry([figure]));
    }

    /// <summary>
    /// Angle 0 points right. Screen y grows downward, so increasing angles turn clockwise and -90
    /// is the top.
    /// </summary>
    private static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180d;
        return new Point(
            center.X + (Math.Cos(radians) * radius),
            center.Y + (Math.Sin(radians) * radius));
    }

    /// <summary>
    /// Freezes in place and returns the same object, so static initializers can build and freeze in
    /// one expression.
    /// </summary>
    private static T Freeze<T>(T freezable)
        where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
