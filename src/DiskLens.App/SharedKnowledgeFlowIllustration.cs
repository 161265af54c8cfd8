/*
 * Draws a one-shot, six-second animated illustration in which a private SceneProgress value rises
 * from 0 to 1 and OnRender places each scene element by that value. The pieces are built once as
 * frozen drawings, mostly around their own origin, and each frame moves them with reusable
 * transforms and smooth opacity windows. UpdateMotion starts the clock only while the element is
 * loaded and visible and animations are enabled in system settings. CompleteMotion ends any run
 * and leaves the scene on its final frame. Assets and cached text are rebuilt when the width or
 * DPI changes or a Language change arrives. The palette is rebuilt on each load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DiskLens.App.Localization;

namespace DiskLens.App
{
    public sealed class SharedKnowledgeFlowIllustration : FrameworkElement
    {
        /// <summary>
        /// Private and animated only from inside this class. The default of 1 means that with no
        /// clock attached, the scene shows its final frame. AffectsRender makes every animated
        /// value trigger OnRender.
        /// </summary>
        private static readonly DependencyProperty SceneProgressProperty = DependencyProperty.Register(
            "SceneProgress",
            typeof(double),
            typeof(SharedKnowledgeFlowIllustration),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Created lazily in OnRender and dropped on each load, so theme resources are looked up
        /// again.
        /// </summary>
        private Palette _palette;
        /// <summary>
        /// Null forces OnRender to rebuild every drawing on the next frame.
        /// </summary>
        private Assets _assets;
        /// <summary>
        /// FormattedText bakes in PixelsPerDip, so this cache is cleared whenever the assets are
        /// rebuilt.
        /// </summary>
        private readonly Dictionary<(string Text, double Size, Brush Brush, bool Strong), FormattedText> _textCache = new();
        /// <summary>
        /// Non-null only while an animation is running and attached to SceneProgress.
        /// </summary>
        private AnimationClock _motionClock;
        /// <summary>
        /// Set by CompleteMotion and never cleared here, so the animation plays at most once per
        /// instance; later loads show the final frame.
        /// </summary>
        private bool _hasCompleted;
        /// <summary>
        /// Tracks the subscription to the static SystemParameters event, which would otherwise keep
        /// this element reachable after it leaves the tree.
        /// </summary>
        private bool _listening;
        /// <summary>
        /// The width and DPI scale the current assets were built for; OnRender compares them each
        /// frame.
        /// </summary>
        private double _assetWidth;
        private double _assetDpi;

        /// <summary>
        /// These transforms are mutated and pushed every frame instead of being allocated.
        /// _packetTransform serves both packets, whose windows (.20–.45 and .59–.84) never overlap.
        /// </summary>
        private readonly TranslateTransform _leftTransform = new();
        private readonly TranslateTransform _cloudTransform = new();
        private readonly TranslateTransform _archiveTransform = new();
        private readonly TranslateTransform _rightTransform = new();
        private readonly TranslateTransform _sourceCardTransform = new();
        private readonly TranslateTransform _destinationCardTransform = new();
        private readonly TranslateTransform _packetTransform = new();
        private readonly ScaleTransform _checkTransform = new();
        private readonly TranslateTransform _checkPosition = new();

        public SharedKnowledgeFlowIllustration()
        {
            // A weak-event subscription filtered to the "Language" property, so L.Current does not
            // keep this control alive.
            PropertyChangedEventManager.AddHandler(L.Current, OnLanguageChanged, "Language");
            Focusable = false;
            UpdateAutomationName();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Showing or hiding the element starts or stops the motion and the system-settings
            // subscription.
            IsVisibleChanged += (_, _) => UpdateMotion();
        }

        private void UpdateAutomationName()
        {
            // Gives assistive technology a text account of the whole scene, since the drawing
            // itself has no readable content.
            AutomationProperties.SetName(this, L.T("文件用途经验共享示意动画：他人的 AI 先分析文件夹用途；去除私人路径后的匿名信息与结论卡汇入云端；校验和匹配后，另一人的文件夹旁显示用途说明。文件夹本体不上传。未来合格的 AI 结论继续帮助他人。"));
        }

        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
        {
            LanguageThread.Run(Dispatcher, RefreshLanguage);
        }
        /// <summary>
        /// Keeps the palette but drops the drawings and the cached text, so the next frame redraws
        /// every label with the current strings.
        /// </summary>
        private void RefreshLanguage()
        {
            UpdateAutomationName();
            _assets = null;
            _textCache.Clear();
            InvalidateVisual();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reloading may place the element under different resources, so both the palette and
            // the assets are rebuilt from scratch.
            _palette = null;
            _assets = null;
            _textCache.Clear();
            UpdateMotion();
            InvalidateVisual();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes only if UpdateMotion subscribed, which keeps _listening and the real
            // subscription in step.
            if (_listening)
            {
                SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
            }

            _listening = false;
            // If a clock is running, unloading snaps the scene to its final frame; because
            // _hasCompleted becomes true, it will not replay.
            StopMotion();
        }

        private void OnSystemParameterChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all static properties may have changed, so that
            // case is handled too.
            if (e.PropertyName is "ClientAreaAnimation" or null or "")
            {
                // StaticPropertyChanged may arrive off the UI thread, and UpdateMotion touches
                // dependency properties, so it runs through the Dispatcher.
                if (Dispatcher.CheckAccess())
                {
                    UpdateMotion();
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(UpdateMotion));
                }
            }
        }

        private void UpdateMotion()
        {
            // Subscription and animation are both tied to being loaded and visible at the same
            // moment.
            bool shouldListen = IsLoaded && IsVisible;
            if (shouldListen && !_listening)
            {
                SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
                _listening = true;
            }
            else if (!shouldListen && _listening)
            {
                SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
                _listening = false;
            }

            if (!shouldListen)
            {
                StopMotion();
                return;
            }

            // When system animations are off, the scene jumps straight to its end. That also sets
            // _hasCompleted, so turning animations back on later does not replay it.
            if (!SystemParameters.ClientAreaAnimation)
            {
                CompleteMotion();
                return;
            }

            // Prevents a second clock while one runs, and any replay after completion.
            if (_motionClock is not null || _hasCompleted)
            {
                return;
            }

            // Plays once and holds the value 1. For example, 3 seconds in, SceneProgress is 0.5.
            DoubleAnimation animation = new(0, 1, new Duration(TimeSpan.FromSeconds(6))) { RepeatBehavior = new RepeatBehavior(1), FillBehavior = FillBehavior.HoldEnd };
            // Caps redraws at 60 per second, since each value change forces a full OnRender.
            Timeline.SetDesiredFrameRate(animation, 60);
            _motionClock = animation.CreateClock();
            _motionClock.Completed += OnMotionCompleted;
            // Binds the clock to SceneProgress; each tick then triggers OnRender through
            // AffectsRender.
            ApplyAnimationClock(SceneProgressProperty, _motionClock);
        }

        private void StopMotion()
        {
            if (_motionClock is not null)
            {
                CompleteMotion();
            }
        }
        private void OnMotionCompleted(object sender, EventArgs e)
        {
            CompleteMotion();
        }

        /// <summary>
        /// Detaches Completed before removing the clock, so removal cannot call this method again.
        /// It then writes 1 as a local value, so the final frame stays once the animation layer is
        /// gone.
        /// </summary>
        private void CompleteMotion()
        {
            _hasCompleted = true;
            AnimationClock clock = _motionClock;
            _motionClock = null;
            if (clock is not null)
            {
                clock.Completed -= OnMotionCompleted;
                ApplyAnimationClock(SceneProgressProperty, null);
                // Controller is null-checked because a clock may not expose one.
                clock.Controller?.Remove();
            }

            SetValue(SceneProgressProperty, 1d);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            // With no area there is nothing to draw, and building assets at zero width would bake
            // in useless positions.
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            Palette palette = _palette ??= CreatePalette();
            var dpi = VisualTreeHelper.GetDpi(this);
            // Label and loop positions are baked from ActualWidth, and text from PixelsPerDip, so
            // a width change above .1 DIP or any DPI change rebuilds everything. Height does not
            // matter because the y coordinates are fixed.
            if (_assets is null || Math.Abs(_assetWidth - ActualWidth) > .1 || _assetDpi != dpi.PixelsPerDip)
            {
                _assetWidth = ActualWidth;
                _assetDpi = dpi.PixelsPerDip;
                _textCache.Clear();
                _assets = BuildAssets(palette);
            }

            Assets assets = _assets;
            double progress = (double)GetValue(SceneProgressProperty);
            // The three columns must match those in BuildAssets. With a width of 800 they fall at
            // 128, 400 and 672.
            double sourceX = ActualWidth * .16;
            double centerX = ActualWidth * .50;
            double destinationX = ActualWidth * .84;

            // Headings are drawn at full opacity from the first frame.
            context.DrawDrawing(assets.Labels);

            // Fades in over the first 9% while rising 16 px. At progress .045 the eased value is
            // .5, giving y 118 and opacity .5.
            double contributorIn = Range(progress, 0, .09);
            DrawAt(context, assets.Contributor, _leftTransform, sourceX, 110 + 16 * (1 - contributorIn), contributorIn);

            double cloudIn = Range(progress, .24, .36);
            DrawAt(context, assets.Cloud, _cloudTransform, centerX, 110 - 12 * (1 - cloudIn), cloudIn);

            double noteIn = Range(progress, .09, .19);
            // noteFade dims the source card to half opacity from .27–.40, while its content
            // travels, and restores it over .78–.88. Between .40 and .78 the opacity is .5, and
            // after .88 it is 1.
            double noteFade = Range(progress, .27, .40) * (1 - Range(progress, .78, .88));
            DrawAt(context, assets.SourcePurpose, _sourceCardTransform, sourceX, 200 + 9 * (1 - noteIn), noteIn * (1 - .5 * noteFade));

            // The first packet exists only in this window. It fades in over .20–.24, travels over
            // .23–.43 from beside the source card toward the cloud, and fades out over .40–.45.
            if (progress is >= .20 and <= .45)
            {
                double travel = Range(progress, .23, .43);
                Point point = Bezier(new Point(sourceX + 23, 216), new Point(sourceX + 91, 171), new Point(centerX - 104, 89), new Point(centerX - 4, 127), travel);
                double opacity = Range(progress, .20, .24) * (1 - Range(progress, .40, .45));
                DrawAt(context, assets.AnonymousPacket, _packetTransform, point.X, point.Y, opacity);
            }

            double archiveIn = Range(progress, .40, .50);
            DrawAt(context, assets.Archive, _archiveTransform, centerX, 110 + 11 * (1 - archiveIn), archiveIn);
            // The pop is 1 + .13·sin(π·validation), peaking at 1.13 when validation is .5, near
            // progress .505, and returning to 1 at both ends.
            double validation = Range(progress, .47, .54);
            if (validation > 0)
            {
                _checkPosition.X = centerX + 68;
                _checkPosition.Y = 203;
                double pop = 1 + .13 * Math.Sin(validation * Math.PI);
                _checkTransform.ScaleX = _checkTransform.ScaleY = pop;
                // Pushes run opacity, then position, then scale, so the badge, drawn centered on
                // the origin, grows about its own center before being moved. Three pops match the
                // three pushes.
                context.PushOpacity(validation);
                context.PushTransform(_checkPosition);
                context.PushTransform(_checkTransform);
                context.DrawDrawing(assets.Validation);
                context.Pop();
                context.Pop();
                context.Pop();
            }

            double receiverIn = Range(progress, .54, .65);
            // The receiver slides 14 px leftward into place instead of vertically.
            DrawAt(context, assets.Receiver, _rightTransform, destinationX + 14 * (1 - receiverIn), 110, receiverIn);
            if (progress is >= .59 and <= .84)
            {
                double travel = Range(progress, .61, .81);
                Point point = Bezier(new Point(centerX + 24, 147), new Point(centerX + 108, 97), new Point(destinationX - 104, 159), new Point(destinationX - 7, 213), travel);
                double opacity = Range(progress, .59, .64) * (1 - Range(progress, .80, .84));
                DrawAt(context, assets.MatchPacket, _packetTransform, point.X, point.Y, opacity);
            }

            // Shares the .78–.88 window with the source card regaining full opacity, so both cards
            // settle together.
            double destinationIn = Range(progress, .78, .88);
            DrawAt(context, assets.DestinationPurpose, _destinationCardTransform, destinationX, 200 + 8 * (1 - destinationIn), destinationIn);
            // The return loop appears last; at progress 1 every element has full opacity.
            context.PushOpacity(Range(progress, .87, .94));
            context.DrawDrawing(assets.FutureLoop);
            context.Pop();
        }

        /// <summary>
        /// The labels and the loop are drawn at absolute, width-dependent positions. The other
        /// drawings sit around their own origin and are placed by OnRender. The argument order must
        /// follow the positional order of the Assets record.
        /// </summary>
        private Assets BuildAssets(Palette palette)
        {
            double sourceX = ActualWidth * .16;
            double centerX = ActualWidth * .50;
            double destinationX = ActualWidth * .84;

            return new Assets(
                Drawing(context =>
                {
                    // Label centers each string horizontally on x, so the headings line up over
                    // the columns.
                    Label(context, L.T("他人已分析"), sourceX, 18, palette.Text, 18, true);
                    Label(context, L.T("文件用途经验共享"), centerX, 18, palette.Text, 18, true);
                    Label(context, L.T("你直接参考"), destinationX, 18, palette.Text, 18, true);
                    Label(context, L.T("匿名公共路径与结论"), (sourceX + centerX) / 2, 49, palette.Muted, 12, false);
                    Label(context, L.T("匹配后复用"), (centerX + destinationX) / 2, 49, palette.Muted, 12, false);
                }),
                Drawing(context => DrawContributor(context, palette)),
                Drawing(context => DrawCloud(context, palette)),
                Drawing(context => DrawArchive(context, palette)),
                Drawing(context => DrawReceiver(context, palette)),
                Drawing(context => DrawPurpose(context, palette, false)),
                Drawing(context => DrawPurpose(context, palette, true)),
                Drawing(context => DrawPacket(context, palette, false)),
                Drawing(context => DrawPacket(context, palette, true)),
                Drawing(context =>
                {
                    // Centered on the origin so the scale transform in OnRender pops it about its
                    // center.
                    context.DrawEllipse(palette.SuccessFill, null, new Point(0, 0), 18, 18);
                    Check(context, -10, -8, palette.Success, 2.5, 1.4);
                }),
                Drawing(context =>
                {
                    // An open curve dips below the cards from the destination back to the source.
                    // The two lines below form an arrowhead at the source end.
                    StreamGeometry route = new();
                    using (StreamGeometryContext c = route.Open())
                    {
                        c.BeginFigure(new Point(destinationX, 270), false, false);
                        c.BezierTo(new Point(destinationX, 302), new Point(sourceX, 302), new Point(sourceX, 270), true, false);
                    }
                    context.DrawGeometry(null, Stroke(palette.Arc, 1), route);
                    context.DrawLine(Stroke(palette.Arc, 1), new Point(sourceX, 270), new Point(sourceX - 5, 278));
                    context.DrawLine(Stroke(palette.Arc, 1), new Point(sourceX, 270), new Point(sourceX + 5, 278));
                    Label(context, L.T("未来，你的合格 AI 结论也可以继续帮助他人"), ActualWidth / 2, 303, palette.Muted, 12);
                }));
        }

        /// <summary>
        /// Records the drawing, then freezes it so it cannot change afterwards and can be reused
        /// each frame.
        /// </summary>
        private static DrawingGroup Drawing(Action<DrawingContext> draw)
        {
            DrawingGroup drawing = new();
            using (DrawingContext context = drawing.Open())
            {
                draw(context);
            }

            drawing.Freeze();
            return drawing;
        }

        /// <summary>
        /// Skips anything fully transparent, so elements outside their windows cost nothing. Each
        /// push is matched by a pop.
        /// </summary>
        private static void DrawAt(DrawingContext context, DrawingGroup drawing, TranslateTransform transform, double x, double y, double opacity)
        {
            if (opacity <= 0)
            {
                return;
            }
            transform.X = x;
            transform.Y = y;
            context.PushOpacity(opacity);
            context.PushTransform(transform);
            context.DrawDrawing(drawing);
            context.Pop();
            context.Pop();
        }
        /// <summary>
        /// Draws three figures from the smallest and furthest back to the largest, so the front
        /// figure overlaps the others. A shadow ellipse and a folder come last.
        /// </summary>
        private static void DrawContributor(DrawingContext context, Palette palette)
        {
            Workstation(context, 30, -17, .68, palette.Sage, palette);
            Workstation(context, -33, -4, .80, palette.Person, palette);
            Workstation(context, 2, 14, 1, palette.Accent, palette);
            context.DrawEllipse(palette.CardBack, null, new Point(-37, 80), 47, 8);
            Folder(context, -73, 42, 58, 39, palette);
        }

        /// <summary>
        /// Translate is pushed before scale, so points are scaled about the figure's local origin
        /// and then moved to (x, y).
        /// </summary>
        private static void Workstation(DrawingContext context, double x, double y, double scale, Brush clothing, Palette palette)
        {
            context.PushTransform(new TranslateTransform(x, y));
            context.PushTransform(new ScaleTransform(scale, scale));
            context.DrawEllipse(palette.Skin, null, new Point(0, -17), 12, 14);
            StreamGeometry hair = new();
            using (StreamGeometryContext c = hair.Open())
            {
                c.BeginFigure(new Point(-12, -17), true, true);
                c.BezierTo(new Point(-15, -38), new Point(13, -38), new Point(13, -17), true, false);
                c.BezierTo(new Point(5, -20), new Point(0, -26), new Point(-9, -19), true, false);
            }
            context.DrawGeometry(palette.Ink, null, hair);
            context.DrawRoundedRectangle(clothing, null, new Rect(-25, 0, 50, 37), 17, 17);
            context.DrawRoundedRectangle(palette.Ink, null, new Rect(-35, 12, 70, 43), 5, 5);
            context.DrawRoundedRectangle(palette.Screen, null, new Rect(-30, 17, 60, 32), 2, 2);
            context.DrawRectangle(palette.ScreenLine, null, new Rect(-22, 25, 25, 3));
            context.DrawRectangle(palette.ScreenLine, null, new Rect(-22, 33, 40, 3));
            context.DrawRoundedRectangle(palette.Ink, null, new Rect(-41, 54, 82, 5), 2, 2);
            context.Pop();
            context.Pop();
        }

        /// <summary>
        /// The back rectangle is offset by 6 and 5 to act as a shadow. The received variant adds a
        /// check badge at the top-right corner. It is non-static because text goes through the
        /// instance cache.
        /// </summary>
        private void DrawPurpose(DrawingContext context, Palette palette, bool received)
        {
            context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-81, 5, 174, 65), 8, 8);
            context.DrawRoundedRectangle(palette.Card, null, new Rect(-87, 0, 174, 65), 8, 8);
            Folder(context, -71, 11, 26, 21, palette);
            Text(context, "文件夹", -32, 10, palette.Text, 14, true);
            Text(context, L.T("用途：缓存与临时数据"), -71, 39, palette.Muted, 12);
            if (received)
            {
                context.DrawEllipse(palette.SuccessFill, null, new Point(72, 0), 12, 12);
                Check(context, 65, -6, palette.Success, 1.7);
            }
        }

        /// <summary>
        /// One closed figure of four cubic curves, filled without an outline, plus a highlight
        /// ellipse.
        /// </summary>
        private static void DrawCloud(DrawingContext context, Palette palette)
        {
            StreamGeometry cloud = new();
            using (StreamGeometryContext c = cloud.Open())
            {
                c.BeginFigure(new Point(-78, 41), true, true);
                c.BezierTo(new Point(-109, 39), new Point(-108, -3), new Point(-74, -7), true, false);
                c.BezierTo(new Point(-78, -39), new Point(-35, -52), new Point(-9, -29), true, false);
                c.BezierTo(new Point(17, -55), new Point(70, -41), new Point(66, -11), true, false);
                c.BezierTo(new Point(108, -10), new Point(113, 39), new Point(78, 41), true, false);
            }
            context.DrawGeometry(palette.Cloud, null, cloud);
            context.DrawEllipse(palette.CloudHighlight, null, new Point(-26, -13), 25, 14);
        }

        /// <summary>
        /// The card is drawn over an offset back copy, like the purpose cards; the caption is
        /// centered below.
        /// </summary>
        private void DrawArchive(DrawingContext context, Palette palette)
        {
            context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-64, 10, 145, 89), 9, 9);
            context.DrawRoundedRectangle(palette.Card, null, new Rect(-76, 23, 145, 89), 9, 9);
            Text(context, L.T("文件夹用途"), -58, 36, palette.Text, 14, true);
            Text(context, L.T("缓存与临时数据"), -58, 64, palette.Muted, 12);
            context.DrawRoundedRectangle(palette.LineSoft, null, new Rect(-58, 91, 92, 3), 1, 1);
            Label(context, L.T("合格结论归档"), 0, 126, palette.Muted, 12);
        }

        /// <summary>
        /// A rounded body with concentric circles, a closed four-point polygon, and a folder
        /// overlapping its lower-left edge.
        /// </summary>
        private static void DrawReceiver(DrawingContext context, Palette palette)
        {
            context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-68, -17, 145, 97), 12, 12);
            context.DrawRoundedRectangle(palette.Disk, null, new Rect(-77, -26, 145, 97), 12, 12);
            context.DrawEllipse(palette.DiskInner, null, new Point(-17, 19), 34, 34);
            context.DrawEllipse(null, Stroke(palette.LineSoft, 1), new Point(-17, 19), 26, 26);
            context.DrawEllipse(palette.Card, null, new Point(-17, 19), 7, 7);
            StreamGeometry hand = new();
            using (StreamGeometryContext c = hand.Open())
            {
                c.BeginFigure(new Point(39, 47), true, true);
                c.LineTo(new Point(-5, 10), true, false);
                c.LineTo(new Point(3, 6), true, false);
                c.LineTo(new Point(47, 36), true, false);
            }
            context.DrawGeometry(palette.Muted, null, hand);
            context.DrawEllipse(palette.Ink, null, new Point(41, 41), 6, 6);
            context.DrawEllipse(palette.Line, null, new Point(-62, -12), 2, 2);
            context.DrawEllipse(palette.Line, null, new Point(53, -12), 2, 2);
            Folder(context, -76, 42, 58, 39, palette);
        }

        /// <summary>
        /// Both packets share the card and its text line. A match shows a check in the small
        /// square; otherwise the square gets an outlined rectangle with the arc from LockHandle.
        /// </summary>
        private void DrawPacket(DrawingContext context, Palette palette, bool match)
        {
            context.DrawRoundedRectangle(palette.CardBack, null, new Rect(-58, -27, 122, 64), 8, 8);
            context.DrawRoundedRectangle(palette.Card, null, new Rect(-62, -32, 122, 64), 8, 8);
            context.DrawRoundedRectangle(palette.SuccessFill, null, new Rect(-49, -20, 17, 17), 4, 4);
            if (match)
            {
                Check(context, -47, -17, palette.Success, 1.4, .8);
            }
            else
            {
                context.DrawRoundedRectangle(null, Stroke(palette.Success, 1.2), new Rect(-46, -16, 11, 9), 2, 2);
                context.DrawGeometry(null, Stroke(palette.Success, 1.2), LockHandle());
            }
            Text(context, match ? L.T("匹配的用途") : L.T("匿名路径"), -23, -21, palette.Text, 12, true);
            Text(context, L.T("缓存与临时数据"), -49, 5, palette.Muted, 12);
        }

        /// <summary>
        /// An open arc from x −44 to −37, rising above the top edge (y −16) of the small rectangle
        /// in DrawPacket.
        /// </summary>
        private static StreamGeometry LockHandle()
        {
            StreamGeometry handle = new();
            using (StreamGeometryContext c = handle.Open())
            {
                c.BeginFigure(new Point(-44, -16), false, false);
                c.BezierTo(new Point(-44, -23), new Point(-37, -23), new Point(-37, -16), true, false);
            }
            return handle;
        }

        /// <summary>
        /// A tab 52% wide and 33% high, a back panel from 19% down, and a front panel from 35% down
        /// to the bottom. For 58×39 at y 42, the front spans y 55.65 to 81.
        /// </summary>
        private static void Folder(DrawingContext context, double x, double y, double width, double height, Palette palette)
        {
            context.DrawRoundedRectangle(palette.FolderBack, null, new Rect(x, y, width * .52, height * .33), 3, 3);
            context.DrawRoundedRectangle(palette.FolderBack, null, new Rect(x, y + height * .19, width, height * .72), 4, 4);
            context.DrawRoundedRectangle(palette.Folder, null, new Rect(x, y + height * .35, width, height * .65), 4, 4);
        }
        /// <summary>
        /// A two-segment stroke: (x, y+6s) to (x+5s, y+11s) to (x+14s, y). At scale .8 it is 11.2
        /// wide and 8.8 tall.
        /// </summary>
        private static void Check(DrawingContext context, double x, double y, Brush brush, double thickness, double scale = 1)
        {
            StreamGeometry mark = new();
            using (StreamGeometryContext c = mark.Open())
            {
                c.BeginFigure(new Point(x, y + 6 * scale), false, false);
                c.LineTo(new Point(x + 5 * scale, y + 11 * scale), true, false);
                c.LineTo(new Point(x + 14 * scale, y), true, false);
            }
            context.DrawGeometry(null, Stroke(brush, thickness), mark);
        }
        /// <summary>
        /// Round caps and joins keep the short check and arc strokes soft; a new pen is created on
        /// each call.
        /// </summary>
        private static Pen Stroke(Brush brush, double thickness)
            => new(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        /// <summary>
        /// Clamps the fraction of the window, then applies 6t⁵ − 15t⁴ + 10t³, which starts and
        /// stops with no slope. For example, t .5 gives .5 and t .75 gives about .896. Every caller
        /// passes from &lt; to.
        /// </summary>
        private static double Range(double phase, double from, double to)
        {
            double linear = Math.Clamp((phase - from) / (to - from), 0, 1);
            return linear * linear * linear * (linear * (linear * 6 - 15) + 10);
        }

        /// <summary>
        /// The Bernstein form of a cubic Bézier: progress 0 returns from, 1 returns to, and .5
        /// returns (from + 3·controlOne + 3·controlTwo + to) / 8.
        /// </summary>
        private static Point Bezier(Point from, Point controlOne, Point controlTwo, Point to, double progress)
        {
            double inverse = 1 - progress;
            return new Point(
                inverse * inverse * inverse * from.X + 3 * inverse * inverse * progress * controlOne.X + 3 * inverse * progress * progress * controlTwo.X + progress * progress * progress * to.X,
                inverse * inverse * inverse * from.Y + 3 * inverse * inverse * progress * controlOne.Y + 3 * inverse * progress * progress * controlTwo.Y + progress * progress * progress * to.Y);
        }

        /// <summary>
        /// Subtracts half the measured width, so x is the horizontal center and y the top edge.
        /// </summary>
        private void Label(DrawingContext context, string text, double x, double y, Brush brush, double size, bool strong = false)
        {
            FormattedText label = Format(text, brush, size, strong);
            context.DrawText(label, new Point(x - label.Width / 2, y));
        }

        private void Text(DrawingContext context, string text, double x, double y, Brush brush, double size, bool strong = false)
            => context.DrawText(Format(text, brush, size, strong), new Point(x, y));

        /// <summary>
        /// The key uses the text after L.T, and brushes by reference, which match because palette
        /// brushes are shared. Bold text takes its weight from the DialogStrongWeight resource when
        /// found, otherwise Medium.
        /// </summary>
        private FormattedText Format(string text, Brush brush, double size, bool strong)
        {
            text = L.T(text);
            (string Text, double Size, Brush Brush, bool Strong) key = (text, size, brush, strong);
            if (_textCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            FormattedText value = new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, strong ? (TryFindResource("DialogStrongWeight") as FontWeight? ?? FontWeights.Medium) : FontWeights.Normal, FontStretches.Normal), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            _textCache[key] = value;
            return value;
        }

        /// <summary>
        /// The theme counts as dark when the surface brush has a red channel below 80. The text
        /// brushes prefer theme resources, and the rest are light/dark pairs. The argument order
        /// must follow the Palette record.
        /// </summary>
        private Palette CreatePalette()
        {
            bool dark = TryFindResource("MainSurfaceBrush") is SolidColorBrush surface && surface.Color.R < 80;
            return new Palette(
                TryFindResource("PrimaryTextBrush") as Brush ?? Brush("#24362B"),
                TryFindResource("SecondaryTextBrush") as Brush ?? Brush("#566259"),
                Brush(dark ? "#8BC6A6" : "#527A64"), Brush(dark ? "#344B3E" : "#DDEAE0"), Brush(dark ? "#415D4B" : "#ECF3EC"), Brush(dark ? "#2E3430" : "#FFFFFF"), Brush(dark ? "#242925" : "#E6EAE5"), Brush(dark ? "#3D4D40" : "#D9E1D6"), Brush(dark ? "#526654" : "#BBCDBD"), Brush(dark ? "#A8C8B2" : "#2D4A37"), Brush(dark ? "#607666" : "#CBDBCE"), Brush(dark ? "#26392E" : "#D8EBDF"), Brush(dark ? "#9FD0AD" : "#356548"), Brush(dark ? "#A98C67" : "#D7B382"), Brush(dark ? "#557661" : "#9AB79D"), Brush(dark ? "#81977B" : "#B3C6AC"), Brush(dark ? "#18221B" : "#465749"), Brush(dark ? "#91AE96" : "#DDE8DC"), Brush(dark ? "#59735D" : "#86A48D"), Brush(dark ? "#B79660" : "#DFC08A"), Brush(dark ? "#E1BE79" : "#F0D59F"), Brush(dark ? "#687D6D" : "#91A395"));
        }

        /// <summary>
        /// Frozen so one instance can be shared by cached drawings and text; an unparsable string
        /// makes ConvertFromString throw.
        /// </summary>
        private static SolidColorBrush Brush(string color)
        {
            SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Positional fields, filled in this order by BuildAssets.
        /// </summary>
        private sealed record Assets(DrawingGroup Labels, DrawingGroup Contributor, DrawingGroup Cloud, DrawingGroup Archive, DrawingGroup Receiver, DrawingGroup SourcePurpose, DrawingGroup DestinationPurpose, DrawingGroup AnonymousPacket, DrawingGroup MatchPacket, DrawingGroup Validation, DrawingGroup FutureLoop);
        /// <summary>
        /// Positional fields, filled in this order by CreatePalette.
        /// </summary>
        private sealed record Palette(Brush Text, Brush Muted, Brush Accent, Brush Cloud, Brush CloudHighlight, Brush Card, Brush CardBack, Brush Disk, Brush DiskInner, Brush Line, Brush LineSoft, Brush SuccessFill, Brush Success, Brush Skin, Brush Person, Brush Sage, Brush Ink, Brush Screen, Brush ScreenLine, Brush FolderBack, Brush Folder, Brush Arc);
    }
}
