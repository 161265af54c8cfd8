/*
 * Draws and animates a seven-second illustration of two stories. In the top one, a scan finishes
 * and three items appear with their purposes. In the lower one, a contributor's conclusion flies
 * to a cloud archive and then out to three recipients. A single dependency property runs from 0 to
 * 1 under an AnimationClock, and OnRender maps sub-ranges of it through Progress into each asset's
 * opacity and offset. The vector pieces are built once per size, DPI and language as frozen
 * DrawingGroups held in Assets. Each frame positions them through a fixed pool of reused
 * TranslateTransforms. Motion runs only while the element is loaded and visible and client-area
 * animation is enabled; otherwise progress is pinned to 1, so the final frame shows, and a
 * finished run is never replayed by the same instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DiskLens.App.Localization;

namespace DiskLens.App;

/// <summary>
/// Renders entirely in OnRender with no child visuals, so all layout is computed from ActualWidth
/// and ActualHeight on each pass.
/// </summary>
public sealed class SharedKnowledgeBenefitsIllustration : FrameworkElement
{
    /// <summary>
    /// Drawn as the upper heading and also used in the automation name, both passed through L.T.
    /// </summary>
    private const string ScanTitle = "扫描完毕马上了解文件用途";
    /// <summary>
    /// BuildAssets inserts a line break into this text before formatting it, so the string it
    /// localizes differs from the one used in the automation name.
    /// </summary>
    private const string ContributionTitle = "未来的某一天你的AI分析结论也能在像帮助你一样帮助他们";
    /// <summary>
    /// Defaults to 1 so an element that never animates shows the finished picture. AffectsRender
    /// makes every animated tick rerun OnRender.
    /// </summary>
    private static readonly DependencyProperty AnimationProgressProperty = DependencyProperty.Register(
        "AnimationProgress", typeof(double), typeof(SharedKnowledgeBenefitsIllustration), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Built lazily on first render and reset on each load, so theme resources are looked up again
    /// when the element re-enters a tree.
    /// </summary>
    private Palette? _palette;
    /// <summary>
    /// Rebuilt by OnRender whenever it is null or the render size or DPI differs from _assetSize
    /// and _assetDpi.
    /// </summary>
    private Assets? _assets;
    /// <summary>
    /// Tracks the subscription to the static SystemParameters event, which must be removed so the
    /// static event does not keep this element reachable.
    /// </summary>
    private bool _listening;
    /// <summary>
    /// Non-null only while an animation run is active; CompleteMotion clears it.
    /// </summary>
    private AnimationClock? _motionClock;
    /// <summary>
    /// Set by CompleteMotion and never reset, so once a run ends or is skipped, UpdateMotion will
    /// not start another.
    /// </summary>
    private bool _hasCompleted;
    private Size _assetSize;
    private double _assetDpi;
    /// <summary>
    /// Keyed by localized text, size, brush reference, weight flag and wrap width. Cleared on load,
    /// language change and asset rebuild because FormattedText captures pixels-per-dip.
    /// </summary>
    private readonly Dictionary<(string Text, double Size, Brush Ink, bool Strong, double MaxWidth), FormattedText> _textCache = [];
    /// <summary>
    /// One slot per drawn asset: 0 scanner, 1 check badge, 2-4 files, 5-7 purposes, 8 contributor,
    /// 9 source conclusion, 10 cloud, 11 outgoing packet, 12 archive card, 13-15 recipients, 16-18
    /// match packets and 19-21 received purposes.
    /// </summary>
    private readonly TranslateTransform[] _transforms = Enumerable.Range(0, 22).Select(_ => new TranslateTransform()).ToArray();
    /// <summary>
    /// Pulses the check badge: its factor goes 1 to 1.1 and back to 1 as checkPhase runs 0 to 1.
    /// </summary>
    private readonly ScaleTransform _completedScale = new();

    public SharedKnowledgeBenefitsIllustration()
    {
        // PropertyChangedEventManager holds the handler weakly, so the long-lived L.Current does
        // not keep this element alive.
        PropertyChangedEventManager.AddHandler(L.Current, OnLanguageChanged, "Language");
        Focusable = false;
        UpdateAutomationName();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateMotion();
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e) => LanguageThread.Run(Dispatcher, RefreshLanguage);

    /// <summary>
    /// Drops the built drawings and cached text so the next render formats everything in the new
    /// language; the palette is kept because it does not depend on language.
    /// </summary>
    private void RefreshLanguage()
    {
        UpdateAutomationName();
        _assets = null;
        _textCache.Clear();
        InvalidateVisual();
    }

    private void UpdateAutomationName() => AutomationProperties.SetName(this, L.T("文件用途经验共享示意动画。")
        + L.T(ScanTitle) + ". " + L.T(ContributionTitle) + L.T("。动画不表示实际扫描或上传进度。"));

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Clearing all three caches forces palette, drawings and text to be rebuilt against the
        // resources of the tree the element has just joined.
        _palette = null;
        _assets = null;
        _textCache.Clear();
        UpdateMotion();
        InvalidateVisual();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes before StopMotion so no system change can restart motion while the element
        // is detached.
        if (_listening) SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        _listening = false;
        StopMotion();
    }

    private void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name conventionally means every static property changed, so it
        // is treated like a ClientAreaAnimation change.
        if (e.PropertyName is not ("ClientAreaAnimation" or null or "")) return;
        // The static event can be raised off the UI thread, so the update is marshalled through
        // the dispatcher when needed.
        if (Dispatcher.CheckAccess()) UpdateMotion();
        else Dispatcher.BeginInvoke(UpdateMotion);
    }

    /// <summary>
    /// Reconciles subscription and animation with current state. It listens only while loaded and
    /// visible, stops when not, finishes at once when system animation is off, and otherwise starts
    /// a clock only if none is running and none has completed.
    /// </summary>
    private void UpdateMotion()
    {
        var preferred = IsLoaded && IsVisible;
        if (preferred && !_listening)
        {
            SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
            _listening = true;
        }
        else if (!preferred && _listening)
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
            _listening = false;
        }
        if (!preferred) { StopMotion(); return; }
        // With animations disabled, the element jumps to the final frame and marks itself
        // completed, so later enabling animation does not replay it.
        if (!SystemParameters.ClientAreaAnimation) { CompleteMotion(); return; }
        if (_motionClock == null && !_hasCompleted)
        {
            // A single 0-to-1 pass over seven seconds, holding 1 at the end so the last frame
            // stays drawn until CompleteMotion replaces it with a base value.
            var animation = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(7)))
            {
                RepeatBehavior = new RepeatBehavior(1),
                FillBehavior = FillBehavior.HoldEnd
            };
            // Caps the clock at 60 frames per second, since every tick triggers a full OnRender.
            Timeline.SetDesiredFrameRate(animation, 60);
            _motionClock = animation.CreateClock();
            _motionClock.Completed += OnMotionCompleted;
            // The clock now owns the property's effective value, overriding any base value until
            // it is removed.
            ApplyAnimationClock(AnimationProgressProperty, _motionClock);
        }
    }

    private void StopMotion()
    {
        if (_motionClock != null) CompleteMotion();
    }

    private void OnMotionCompleted(object? sender, EventArgs e) => CompleteMotion();

    /// <summary>
    /// The order matters. The clock is detached and its animation removed before SetValue, because
    /// an applied animation's value would otherwise hide the base value of 1. Clearing _motionClock
    /// first makes a re-entrant call find nothing to tear down.
    /// </summary>
    private void CompleteMotion()
    {
        _hasCompleted = true;
        var clock = _motionClock;
        _motionClock = null;
        if (clock != null)
        {
            clock.Completed -= OnMotionCompleted;
            ApplyAnimationClock(AnimationProgressProperty, null);
            // Removing through the controller releases the clock; Controller can be null, hence
            // the conditional access.
            clock.Controller?.Remove();
        }
        SetValue(AnimationProgressProperty, 1d);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        // Nothing is drawn for a zero-sized element, and assets sized to it are not built.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var palette = _palette ??= CreatePalette();
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Asset coordinates and the wrapped title depend on RenderSize, and FormattedText depends
        // on DPI, so either change rebuilds assets and the text cache together.
        if (_assets is null || _assetSize != RenderSize || _assetDpi != dpi)
        {
            _assetSize = RenderSize;
            _assetDpi = dpi;
            _textCache.Clear();
            _assets = BuildAssets(palette);
        }
        var assets = _assets;
        // Every timing below is a window of this 0-to-1 value. At 0.5 of the seven seconds, for
        // example, the archive card is just starting and the recipients have not yet appeared.
        var phase = (double)GetValue(AnimationProgressProperty);

        // The top row sits at a fifth of the height but never lower than 80: a height of 300 gives
        // 60, and 500 gives 80.
        var scanY = Math.Min(80, ActualHeight * 0.2);
        var contributionY = assets.ContributionY;
        var contributorX = ActualWidth * 0.13;
        var cloudX = ActualWidth * 0.43;

        context.DrawDrawing(assets.Titles);

        // 左側版面配置：掃描後檔案與用途。
        DrawAt(context, assets.Scanner, 0, ActualWidth * 0.105, scanY + 4 * (1 - Progress(phase, 0, 0.05)), Progress(phase, 0, 0.05));
        // The badge fades in between 0.03 and 0.09. At phase 0.06 the raw ratio is 0.5, smoothstep
        // keeps it 0.5, and the pulse peaks at scale 1 + 0.1 * sin(0.5π) = 1.1.
        var checkPhase = Progress(phase, 0.03, 0.09);
        _completedScale.ScaleX = _completedScale.ScaleY = 1 + 0.1 * Math.Sin(checkPhase * Math.PI);
        SetTransform(1, ActualWidth * 0.105 + 28, scanY + 15);
        // Pushed as opacity, then translate, then scale, so the badge scales about its own origin
        // before being moved; the three pops unwind them in reverse.
        context.PushOpacity(checkPhase);
        context.PushTransform(_transforms[1]);
        context.PushTransform(_completedScale);
        context.DrawDrawing(assets.Complete);
        context.Pop();
        context.Pop();
        context.Pop();
        // Three columns at 0.34, 0.58 and 0.82 of the width. Each file fades in 0.025 later than
        // the previous one, and each purpose 0.055 later, sliding up 8 pixels as it appears.
        for (var index = 0; index < 3; index++)
        {
            var x = ActualWidth * (0.34 + index * 0.24);
            DrawAt(context, assets.Files[index], 2 + index, x, scanY, Progress(phase, 0.025 + index * 0.025, 0.09 + index * 0.025));
            var opacity = Progress(phase, 0.1 + index * 0.055, 0.19 + index * 0.055);
            DrawAt(context, assets.Purposes[index], 5 + index, x, scanY + 59 + 8 * (1 - opacity), opacity);
        }

        // The contributor and its conclusion fade in between 0.28 and 0.36 while easing 10 pixels
        // right and 5 pixels up into place.
        var contribute = Progress(phase, 0.28, 0.36);
        DrawAt(context, assets.Contributor, 8, contributorX - 10 * (1 - contribute), contributionY, contribute);
        DrawAt(context, assets.SourceConclusion, 9, contributorX, contributionY + 51 + 5 * (1 - contribute), contribute);
        var cloud = Progress(phase, 0.36, 0.44);
        DrawAt(context, assets.Cloud, 10, cloudX, contributionY - 6 * (1 - cloud), cloud);
        // The conclusion packet flies from just below the contributor to the cloud's left edge
        // between phases 0.36 and 0.53.
        DrawPacket(context, assets.Packet, 11, phase, 0.36, 0.53, new Point(contributorX + 8, contributionY + 62), new Point(cloudX - 6, contributionY + 17));
        var archive = Progress(phase, 0.5, 0.58);
        DrawAt(context, assets.Archived, 12, cloudX, contributionY + 9 * (1 - archive), archive);

        // Recipients sit at 0.67, 0.795 and 0.92 of the width, with the middle one 7 pixels higher
        // and the outer two 7 pixels lower.
        for (var index = 0; index < 3; index++)
        {
            var x = ActualWidth * (0.67 + index * 0.125);
            var y = contributionY + (index == 1 ? -7 : 7);
            DrawAt(context, assets.Recipients[index], 13 + index, x, y, Progress(phase, 0.55 + index * 0.035, 0.63 + index * 0.035));
            // Match packets leave the cloud at 0.58, 0.65 and 0.72, each taking 0.16. The last
            // received purpose finishes at 0.93, so the picture is static for the final part of
            // the run.
            DrawPacket(context, assets.MatchPacket, 16 + index, phase, 0.58 + index * 0.07, 0.74 + index * 0.07, new Point(cloudX + 12, contributionY + 21), new Point(x, y + 42));
            var opacity = Progress(phase, 0.72 + index * 0.07, 0.79 + index * 0.07);
            DrawAt(context, assets.ReceivedPurpose, 19 + index, x, y + 47 + 4 * (1 - opacity), opacity);
        }
    }

    /// <summary>
    /// Moves a packet along a quadratic Bézier whose control point is centred between the endpoints
    /// and 30 pixels above the higher one, so it arcs upward.
    /// </summary>
    private void DrawPacket(DrawingContext context, DrawingGroup packet, int transform, double phase, double fromPhase, double toPhase, Point from, Point to)
    {
        // Outside its window the packet is not drawn at all, so it never lingers at either
        // endpoint.
        if (phase < fromPhase || phase > toPhase) return;
        var move = Progress(phase, fromPhase, toPhase);
        var inverse = 1 - move;
        var bend = new Point((from.X + to.X) / 2, Math.Min(from.Y, to.Y) - 30);
        // Standard quadratic form. At move 0.5 the weights are 0.25, 0.5 and 0.25, putting the
        // packet halfway across and 15 pixels above the higher endpoint's height.
        var x = inverse * inverse * from.X + 2 * inverse * move * bend.X + move * move * to.X;
        var y = inverse * inverse * from.Y + 2 * inverse * move * bend.Y + move * move * to.Y;
        // Fades in over the first 0.025 of phase and out over the last 0.025; the two ramps
        // multiply, so both edges fade smoothly.
        var opacity = Progress(phase, fromPhase, fromPhase + 0.025) * (1 - Progress(phase, toPhase - 0.025, toPhase));
        DrawAt(context, packet, transform, x, y, opacity);
    }

    private Assets BuildAssets(Palette palette)
    {
        // The lower heading starts at 48% of the height but no higher than 181: a height of 300
        // gives 181, and 500 gives 240.
        var lowerTitleY = Math.Max(181, ActualHeight * 0.48);
        // Wrapped to the width minus 24 and drawn at x 12, so the centred text has a 12-pixel
        // margin on each side.
        var longTitle = Format(ContributionTitle.Replace("AI分析结论", "AI分析结论\n", StringComparison.Ordinal), palette.Text, 18, true, ActualWidth - 24);
        longTitle.TextAlignment = TextAlignment.Center;
        // The contribution row is placed 42 pixels below the wrapped heading, so its position
        // depends on how many lines the heading takes.
        var contributionY = lowerTitleY + longTitle.Height + 42;
        var titles = Drawing(context =>
        {
            Label(context, ScanTitle, ActualWidth / 2, 2, palette.Text, 18, true);
            context.DrawText(longTitle, new Point(12, lowerTitleY));
        });
        var files = new[] { Drawing(context => DrawFile(context, "Cache", false, palette)), Drawing(context => DrawFile(context, "Logs", false, palette)), Drawing(context => DrawFile(context, "setup.exe", true, palette)) };
        var purposes = new[] { Drawing(context => Purpose(context, L.T("缓存与临时数据"), 150, palette)), Drawing(context => Purpose(context, L.T("运行日志"), 150, palette)), Drawing(context => Purpose(context, L.T("软件安装程序"), 150, palette)) };
        // Recipients are the same figure drawn at 0.76 scale in three shirt colours, while the
        // contributor uses full scale.
        var people = new[] { Drawing(context => PersonComputer(context, palette.Accent, palette, .76)), Drawing(context => PersonComputer(context, palette.PersonTwo, palette, .76)), Drawing(context => PersonComputer(context, palette.PersonThree, palette, .76)) };
        return new Assets(
            titles,
            contributionY,
            Drawing(context => DrawScanner(context, palette)),
            Drawing(context =>
            {
                context.DrawEllipse(palette.SuccessFill, null, default, 15, 15);
                Check(context, -8, -6, palette.Success, 2.2);
            }),
            files,
            purposes,
            Drawing(context => PersonComputer(context, palette.Accent, palette, 1)),
            Drawing(context =>
            {
                context.DrawRoundedRectangle(palette.Card, null, new Rect(-66, -4, 132, 36), 7, 7);
                Check(context, -52, 7, palette.Success, 1.6);
                Text(context, L.T("你的用途结论"), -30, 4, palette.Text, 12, true);
            }),
            Drawing(context => DrawCloud(context, palette)),
            Drawing(context => DrawConclusionPacket(context, palette, false)),
            Drawing(context => DrawConclusionPacket(context, palette, true)),
            Drawing(context =>
            {
                context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-41, -8, 90, 54), 7, 7);
                context.DrawRoundedRectangle(palette.Card, null, new Rect(-49, 0, 90, 54), 7, 7);
                context.DrawRoundedRectangle(palette.Line, null, new Rect(-34, 12, 48, 3), 1, 1);
                context.DrawRoundedRectangle(palette.LineSoft, null, new Rect(-34, 24, 35, 3), 1, 1);
                context.DrawEllipse(palette.SuccessFill, null, new Point(34, 42), 12, 12);
                Check(context, 27, 36, palette.Success, 1.7);
            }),
            people,
            Drawing(context => Purpose(context, L.T("用途已知"), 85, palette)));

    }

    /// <summary>
    /// Freezing lets each recorded drawing be reused on every render without being re-recorded.
    /// </summary>
    private static DrawingGroup Drawing(Action<DrawingContext> draw)
    {
        var group = new DrawingGroup();
        using (var context = group.Open()) draw(context);
        group.Freeze();
        return group;
    }

    /// <summary>
    /// Skipping zero opacity keeps assets outside their window out of the render data entirely.
    /// </summary>
    private void DrawAt(DrawingContext context, DrawingGroup asset, int index, double x, double y, double opacity)
    {
        if (opacity <= 0) return;
        // Because each asset owns its own slot, this updates only that asset's placement for the
        // frame.
        SetTransform(index, x, y);
        context.PushOpacity(opacity);
        context.PushTransform(_transforms[index]);
        context.DrawDrawing(asset);
        context.Pop();
        context.Pop();
    }

    private void SetTransform(int index, double x, double y)
    {
        _transforms[index].X = x;
        _transforms[index].Y = y;
    }

    /// <summary>
    /// Assets are drawn around their own origin, so DrawAt's translation places each asset's
    /// reference point. The back card offset by (4, 6) acts as a shadow.
    /// </summary>
    private void DrawScanner(DrawingContext context, Palette palette)
    {
        context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-43, -29, 86, 62), 9, 9);
        context.DrawRoundedRectangle(palette.Disk, null, new Rect(-47, -35, 86, 62), 9, 9);
        context.DrawEllipse(palette.DiskInner, null, new Point(-12, -4), 22, 22);
        context.DrawEllipse(null, Stroke(palette.Line, 1), new Point(-12, -4), 15, 15);
        context.DrawEllipse(palette.Card, null, new Point(-12, -4), 5, 5);
        context.DrawLine(Stroke(palette.Muted, 3), new Point(20, 15), new Point(-4, -7));
        Label(context, L.T("扫描完毕"), -3, 48, palette.Muted, 12);
    }

    /// <summary>
    /// Executable items get a card with a chevron; every other name gets a folder. A shadow ellipse
    /// sits under each.
    /// </summary>
    private void DrawFile(DrawingContext context, string name, bool executable, Palette palette)
    {
        context.DrawEllipse(palette.Ground, null, new Point(0, 34), 52, 7);
        if (executable)
        {
            context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-29, -35, 58, 64), 6, 6);
            context.DrawRoundedRectangle(palette.Card, null, new Rect(-33, -39, 58, 64), 6, 6);
            context.DrawRoundedRectangle(palette.SuccessFill, null, new Rect(-19, -25, 30, 29), 5, 5);
            context.DrawLine(Stroke(palette.Success, 1.5), new Point(-10, -14), new Point(1, -8));
            context.DrawLine(Stroke(palette.Success, 1.5), new Point(1, -8), new Point(-10, -2));
        }
        else Folder(context, -40, -32, 80, 57, palette);
        Label(context, name, 0, 31, palette.Text, 12);
    }

    /// <summary>
    /// A pill of the given width centred on x 0, with a shadow offset 3 pixels right and 4 down, a
    /// check badge at the left and the text after it.
    /// </summary>
    private void Purpose(DrawingContext context, string purpose, double width, Palette palette)
    {
        context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-width / 2 + 3, 4, width, 31), 7, 7);
        context.DrawRoundedRectangle(palette.Card, null, new Rect(-width / 2, 0, width, 31), 7, 7);
        context.DrawEllipse(palette.SuccessFill, null, new Point(-width / 2 + 16, 15), 8, 8);
        Check(context, -width / 2 + 11, 11, palette.Success, 1.3, .72);
        var text = Format(purpose, palette.Text, 12);
        context.DrawText(text, new Point(-width / 2 + 31, 6));
    }

    private static void PersonComputer(DrawingContext context, Brush shirt, Palette palette, double scale)
    {
        // The scale applies to everything up to the matching Pop, so the figure shrinks around its
        // origin.
        context.PushTransform(new ScaleTransform(scale, scale));
        context.DrawEllipse(palette.Skin, null, new Point(-1, -26), 11, 12);
        context.DrawEllipse(palette.Ink, null, new Point(-1, -33), 12, 6);
        context.DrawRoundedRectangle(shirt, null, new Rect(-22, -12, 44, 31), 15, 15);
        context.DrawRoundedRectangle(palette.Ink, null, new Rect(-31, 3, 62, 37), 5, 5);
        context.DrawRoundedRectangle(palette.Screen, null, new Rect(-26, 7, 52, 26), 2, 2);
        context.DrawRectangle(palette.ScreenLine, null, new Rect(-18, 13, 22, 3));
        context.DrawRectangle(palette.ScreenLine, null, new Rect(-18, 20, 31, 3));
        context.DrawRoundedRectangle(palette.Ink, null, new Rect(-37, 42, 74, 4), 2, 2);
        context.Pop();
    }

    /// <summary>
    /// Four Bézier segments form a closed, filled outline, with a highlight ellipse and a check
    /// badge on top.
    /// </summary>
    private void DrawCloud(DrawingContext context, Palette palette)
    {
        var cloud = new StreamGeometry();
        using (var shape = cloud.Open())
        {
            shape.BeginFigure(new Point(-75, 30), true, true);
            shape.BezierTo(new Point(-99, 28), new Point(-98, -12), new Point(-67, -13), true, false);
            shape.BezierTo(new Point(-68, -42), new Point(-33, -53), new Point(-9, -29), true, false);
            shape.BezierTo(new Point(17, -56), new Point(66, -38), new Point(62, -8), true, false);
            shape.BezierTo(new Point(99, -8), new Point(102, 29), new Point(72, 30), true, false);
        }
        context.DrawGeometry(palette.Cloud, null, cloud);
        context.DrawEllipse(palette.CloudHighlight, null, new Point(-22, -12), 24, 13);
        context.DrawEllipse(palette.SuccessFill, null, new Point(41, 12), 19, 19);
        Check(context, 30, 4, palette.Success, 2.2, 1.2);
        Label(context, L.T("校验归档"), 0, 70, palette.Muted, 12);
    }

    private void DrawConclusionPacket(DrawingContext context, Palette palette, bool match)
    {
        context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-61, -26, 120, 57), 8, 8);
        context.DrawRoundedRectangle(palette.Card, null, new Rect(-67, -32, 120, 57), 8, 8);
        context.DrawRoundedRectangle(palette.SuccessFill, null, new Rect(-52, -18, 18, 18), 4, 4);
        Check(context, -49, -15, palette.Success, 1.4, .82);
        Text(context, match ? L.T("用途结论") : L.T("我的结论"), -26, -21, palette.Text, 12, true);
        Text(context, L.T("缓存与临时数据"), -52, 4, palette.Muted, 12);
    }

    /// <summary>
    /// The tab is 52% of the width, the back panel 72% of the height from 18% down, and the front
    /// panel covers the lower 66%.
    /// </summary>
    private static void Folder(DrawingContext context, double x, double y, double width, double height, Palette palette)
    {
        context.DrawRoundedRectangle(palette.FolderBack, null, new Rect(x, y, width * .52, height * .3), 4, 4);
        context.DrawRoundedRectangle(palette.FolderBack, null, new Rect(x, y + height * .18, width, height * .72), 5, 5);
        context.DrawRoundedRectangle(palette.Folder, null, new Rect(x, y + height * .34, width, height * .66), 5, 5);
    }

    /// <summary>
    /// Draws a two-segment check mark within a 14 by 11 box scaled by scale; the stroke thickness
    /// is not scaled.
    /// </summary>
    private static void Check(DrawingContext context, double x, double y, Brush brush, double thickness, double scale = 1)
    {
        var geometry = new StreamGeometry();
        using (var shape = geometry.Open())
        {
            shape.BeginFigure(new Point(x, y + 6 * scale), false, false);
            shape.LineTo(new Point(x + 5 * scale, y + 11 * scale), true, false);
            shape.LineTo(new Point(x + 14 * scale, y), true, false);
        }
        context.DrawGeometry(null, Stroke(brush, thickness), geometry);
    }

    private static Pen Stroke(Brush brush, double thickness) => new(brush, thickness)
    {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round,
        LineJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Centres the text horizontally on x; y is the top of the text.
    /// </summary>
    private void Label(DrawingContext context, string text, double x, double y, Brush ink, double size, bool strong = false)
    {
        var formatted = Format(text, ink, size, strong);
        context.DrawText(formatted, new Point(x - formatted.Width / 2, y));
    }

    private void Text(DrawingContext context, string text, double x, double y, Brush ink, double size, bool strong = false)
        => context.DrawText(Format(text, ink, size, strong), new Point(x, y));

    /// <summary>
    /// Returns cached text when the localized string, size, brush, weight and wrap width all match.
    /// The wrap width is also appended to the key text.
    /// </summary>
    private FormattedText Format(string text, Brush ink, double size, bool strong = false, double? maxWidth = null)
    {
        text = L.T(text);
        var key = (text + maxWidth?.ToString(CultureInfo.InvariantCulture), size, ink, strong, maxWidth ?? 0);
        if (_textCache.TryGetValue(key, out var cached)) return cached;
        // Strong text uses the DialogStrongWeight resource when one is found, and otherwise falls
        // back to normal weight.
        var weight = strong && TryFindResource("DialogStrongWeight") is FontWeight strongWeight
            ? strongWeight
            : FontWeights.Normal;

        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, weight, FontStretches.Normal), size, ink,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // A wrap width is applied only when it is positive; without one the text stays on one line
        // per break.
        if (maxWidth is > 0) formatted.MaxTextWidth = maxWidth.Value;
        _textCache[key] = formatted;
        return formatted;
    }

    /// <summary>
    /// Maps value inside [from, to] to 0 to 1, clamps outside the window, and applies smoothstep. A
    /// quarter of the way through gives 0.25² × 2.5 = 0.15625, and halfway gives 0.5.
    /// </summary>
    private static double Progress(double value, double from, double to)
    {
        var clamped = Math.Clamp((value - from) / (to - from), 0, 1);
        return clamped * clamped * (3 - 2 * clamped);
    }

    private static SolidColorBrush Brush(string color)
    {
        // The parsed brush is frozen so it can be shared by frozen drawings.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    private Palette CreatePalette()
    {
        // The theme counts as dark when the surface brush is solid with a red channel below 80. A
        // missing or non-solid brush selects the light colours.
        var dark = TryFindResource("MainSurfaceBrush") is SolidColorBrush surface && surface.Color.R < 80;
        return new(
            TryFindResource("PrimaryTextBrush") as Brush ?? Brush("#24362B"),
            TryFindResource("SecondaryTextBrush") as Brush ?? Brush("#566259"),
            Brush(dark ? "#9ACBAD" : "#50795F"),
            Brush(dark ? "#202620" : "#E5ECE5"),
            Brush(dark ? "#303B33" : "#FFFFFF"),
            Brush(dark ? "#232B24" : "#DEE6DC"),
            Brush(dark ? "#34453A" : "#F1F5EF"),
            Brush(dark ? "#607C68" : "#B3C6B4"),
            Brush(dark ? "#8BA691" : "#51735A"),
            Brush(dark ? "#556A59" : "#C9D8C9"),
            Brush(dark ? "#284832" : "#DDEFE0"),
            Brush(dark ? "#AFE0B8" : "#356548"),
            Brush(dark ? "#B79C7A" : "#DBC39D"),
            Brush(dark ? "#86A88D" : "#668B70"),
            Brush(dark ? "#789987" : "#85A98B"),
            Brush(dark ? "#1A2520" : "#43564A"),
            Brush(dark ? "#90B5A0" : "#DDEADE"),
            Brush(dark ? "#66866E" : "#9EBAA2"),
            Brush(dark ? "#9E8253" : "#B99961"),
            Brush(dark ? "#D3B06E" : "#F2D8A0"),
            Brush(dark ? "#344B3D" : "#DEEBDF"),
            Brush(dark ? "#4B6853" : "#EEF5EB"));
    }

    /// <summary>
    /// Fields are positional, so their order must match the argument order in CreatePalette.
    /// </summary>
    private sealed record Palette(Brush Text, Brush Muted, Brush Accent, Brush Ground, Brush Card, Brush CardBack,
        Brush Disk, Brush DiskInner, Brush Line, Brush LineSoft, Brush SuccessFill, Brush Success, Brush Skin,
        Brush PersonTwo, Brush PersonThree, Brush Ink, Brush Screen, Brush ScreenLine, Brush FolderBack, Brush Folder,
        Brush Cloud, Brush CloudHighlight);

    /// <summary>
    /// ContributionY travels with the drawings because it comes from the wrapped heading height
    /// measured in BuildAssets.
    /// </summary>
    private sealed record Assets(DrawingGroup Titles, double ContributionY, DrawingGroup Scanner, DrawingGroup Complete, DrawingGroup[] Files, DrawingGroup[] Purposes,
        DrawingGroup Contributor, DrawingGroup SourceConclusion, DrawingGroup Cloud, DrawingGroup Packet, DrawingGroup MatchPacket,
        DrawingGroup Archived, DrawingGroup[] Recipients, DrawingGroup ReceivedPurpose);
}
