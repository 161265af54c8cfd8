/*
 * Builds a home landing view in code: a headline, a description, three action buttons and an
 * embedded SVG illustration, arranged in one of three variants chosen from the theme id.
 * ApplyTheme and language changes call Build, which throws away and recreates the whole element
 * tree, reassigns the two bound commands to the new buttons and registers the buttons and named
 * artwork groups for motion. Pointer events set targets: button offsets that lean toward a nearby
 * pointer, and an artwork progress taken from the pointer's horizontal position over the
 * illustration. A CompositionTarget.Rendering handler eases current values toward those targets
 * each frame and unsubscribes once everything settles; with reduced motion the values jump to
 * their targets at once. ApplyLayout shrinks fonts, padding and artwork height when the width
 * falls below 1000.
 */
using DiskLens.App.Localization;
using DiskLens.App.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;

namespace DiskLens.App.Controls;

/// <summary>Landing composition with themed SVG artwork and pointer-driven motion.</summary>
public sealed class HomeLandingControl : UserControl
{
    /// <summary>
    /// Command for the primary button. Build assigns the current value to each new button, and
    /// OnCommandsChanged forwards later changes to the button that already exists.
    /// </summary>
    public static readonly DependencyProperty StartScanCommandProperty = DependencyProperty.Register(nameof(StartScanCommand), typeof(ICommand), typeof(HomeLandingControl), new PropertyMetadata(null, OnCommandsChanged));
    /// <summary>
    /// Command for the folder button, kept in sync with the button the same way as
    /// StartScanCommandProperty.
    /// </summary>
    public static readonly DependencyProperty BrowseFolderCommandProperty = DependencyProperty.Register(nameof(BrowseFolderCommand), typeof(ICommand), typeof(HomeLandingControl), new PropertyMetadata(null, OnCommandsChanged));

    /// <summary>
    /// Kept after Build so PrepareArtworkMotion can read the named groups it produced from the SVG.
    /// </summary>
    private HomeArtworkRenderer? _artworkRenderer;
    private Button? _primaryButton;
    private Button? _folderButton;
    private Border? _frame;
    private Viewbox? _artwork;
    private StackPanel? _headline;
    private TextBlock? _description;
    /// <summary>
    /// Variant 1, 2 or 3. It picks the texts, sizes and embedded SVG; Build uses 3 until ApplyTheme
    /// sets another value.
    /// </summary>
    private int _variant = 3;
    /// <summary>
    /// Progress in 0..1 taken from the pointer's X inside the artwork bounds; _artworkProgress
    /// eases toward it each frame.
    /// </summary>
    private double _targetArtworkProgress;
    private double _artworkProgress;
    /// <summary>
    /// Null makes the next rendered frame use a default step of 1/60 s instead of a measured
    /// interval.
    /// </summary>
    private TimeSpan? _lastRenderTime;
    /// <summary>
    /// CompositionTarget.Rendering is static, so this flag keeps the handler from being added twice
    /// and lets StopPointerMotion remove it.
    /// </summary>
    private bool _renderingSubscribed;
    private bool _reduceMotion;

    /// <summary>
    /// Raised by the third button's Click with that click's event args. That button has no command
    /// property.
    /// </summary>
    public event RoutedEventHandler? SafeCleanupRequested;

    public ICommand? StartScanCommand
    {
        get => (ICommand?)GetValue(StartScanCommandProperty);
        set => SetValue(StartScanCommandProperty, value);
    }

    public ICommand? BrowseFolderCommand
    {
        get => (ICommand?)GetValue(BrowseFolderCommandProperty);
        set => SetValue(BrowseFolderCommandProperty, value);
    }

    public int CurrentVariant => _variant;
    public Button? PrimaryButton => _primaryButton;
    public Button? FolderButton => _folderButton;

    /// <summary>
    /// With reduced motion on, one step of 1 s sets every offset and the artwork progress to its
    /// target, and the settled check then removes the frame handler.
    /// </summary>
    public void ApplyMotionPreference(bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        if (reduceMotion) AdvancePointerMotion(1);
    }

    /// <summary>
    /// Part of a named artwork group: the element, the TranslateTransform appended to its transform
    /// group, and the opacity that ApplyArtworkProgress restores or scales.
    /// </summary>
    private sealed record MovingArtworkPart(FrameworkElement Element, TranslateTransform Offset, double BaseOpacity);

    /// <summary>
    /// The cast needs the TranslateTransform that CreateButton sets as RenderTransform; a button
    /// with any other transform throws InvalidCastException here.
    /// </summary>
    private sealed class MovingButton(Button button)
    {
        public Button Button { get; } = button;
        public TranslateTransform Transform { get; } = (TranslateTransform)button.RenderTransform;
        /// <summary>
        /// Offset is the current displacement and Target the one the pointer asks for, both
        /// relative to the button's layout position.
        /// </summary>
        public Vector Offset { get; set; }
        public Vector Target { get; set; }
    }

    /// <summary>
    /// Keyed by SVG group name. PrepareArtworkMotion fills it and Build clears it, so it only ever
    /// holds elements of the current tree.
    /// </summary>
    private readonly Dictionary<string, List<MovingArtworkPart>> _movingArtwork = [];
    private readonly List<MovingButton> _movingButtons = [];

    public HomeLandingControl()
    {
        // The weak event manager listens for the "Language" property only and does not keep this
        // control alive through L.Current.
        PropertyChangedEventManager.AddHandler(L.Current, OnLanguageChanged, "Language");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Segoe UI comes first, and Microsoft YaHei UI supplies glyphs that the first font lacks.
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        // Resizes drive ApplyLayout; mouse movement and leaving drive the pointer motion.
        SizeChanged += OnSizeChanged;
        MouseMove += OnPointerMoved;
        MouseLeave += OnPointerLeftControl;
    }

    /// <summary>
    /// Stops motion first so no frame handler moves the old elements. It then resets both progress
    /// values, maps the normalized id ("01" to 1, "02" to 2, anything else to 3), rebuilds and
    /// poses the artwork at rest.
    /// </summary>
    public void ApplyTheme(string themeId, bool reduceMotion)
    {
        StopPointerMotion();
        _reduceMotion = reduceMotion;
        _targetArtworkProgress = _artworkProgress = 0;
        _variant = ThemeCatalog.Normalize(themeId) switch
        {
            "01" => 1,
            "02" => 2,
            _ => 3
        };
        Build();
        ApplyArtworkProgress(0);
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e) =>
        LanguageThread.Run(Dispatcher, RefreshLanguage);

    private void RefreshLanguage()
    {
        // Skips the rebuild during dispatcher shutdown, off the UI thread, or before theme
        // resources exist, since FindResource in Build throws when a key is missing.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished ||
            !Dispatcher.CheckAccess() || TryFindResource("PrimaryTextBrush") is not Brush)
            return;
        // Rebuilds with the new language and poses the fresh artwork at rest.
        StopPointerMotion();
        Build();
        ApplyArtworkProgress(0);
    }

    private void Build()
    {
        // Both motion lists are cleared first so the old buttons and artwork parts are no longer
        // animated.
        _movingArtwork.Clear();
        _movingButtons.Clear();
        Brush primary = ResourceBrush("PrimaryTextBrush");
        Brush secondary = ResourceBrush("SecondaryTextBrush");
        Brush accent = ResourceBrush("AccentBrush");
        // Variant 03 uses the moss accent for its headline.
        Brush headlineAccent = _variant == 3 ? ResourceBrush("TileUserMossBrush") : accent;
        Brush selection = ResourceBrush("SelectionBorderBrush");

        // ApplyLayout replaces this padding at once for the current size; only the left edge
        // differs by variant.
        _frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(_variant == 3 ? 50 : 62, 30, 40, 30),
            ClipToBounds = true
        };
        // A resource reference follows later changes to the theme brush. The brushes fetched above
        // through FindResource are read only once per Build.
        _frame.SetResourceReference(BackgroundProperty, "MainSurfaceBrush");
        Content = _frame;

        // Row 0 takes the remaining height for the content grid; row 1 is sized to content and
        // used only by variant 3's footer.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _frame.Child = root;

        var grid = new Grid();
        // Text copy in the left 47 parts, artwork in the right 53.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(47, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(53, GridUnitType.Star) });
        root.Children.Add(grid);
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(copy);

        // Only variants 1 and 2 get the short accent rule and small caption above the headline.
        if (_variant != 3)
        {
            var eyebrow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 22) };
            eyebrow.Children.Add(new Rectangle { Width = 24, Height = 1, Fill = accent, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            eyebrow.Children.Add(Text(_variant == 1 ? L.T("看见空间的每一层") : L.T("你的磁盘，有迹可循"), 12, secondary));
            copy.Children.Add(eyebrow);
        }

        // Same sizes as the non-compact branch of ApplyLayout: 76 for variant 3, 68 for variant 1
        // and 62 for variant 2.
        int titleSize = _variant == 3 ? 76 : _variant == 1 ? 68 : 62;
        _headline = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
        string[] lines = _variant switch
        {
            2 => [L.T("让每一份空间，"), L.T("都有迹可循。")],
            3 => [L.T("把磁盘，"), L.T("看个明白。")],
            _ => [L.T("空间去哪了，"), L.T("一眼就知道。")]
        };
        // The first line uses the primary brush and the second the headline accent. Variant 3
        // instead splits its second line into a primary run and an accent run.
        for (int index = 0; index < lines.Length; index++)
        {
            TextBlock line = Text(lines[index], titleSize, index == 0 ? primary : headlineAccent);
            if (_variant == 3 && index == 1)
            {
                // Text is emptied so the two runs become the only content instead of following the
                // plain text.
                line.Text = string.Empty;
                line.Inlines.Add(new Run(L.T("看个")) { Foreground = primary });
                line.Inlines.Add(new Run(L.T("明白。")) { Foreground = headlineAccent });
            }
            // BlockLineHeight makes the line exactly this tall, for example 76 × 1.13 = 85.88 for
            // variant 3 and 62 × 1.25 = 77.5 for variant 2.
            line.LineHeight = titleSize * (_variant == 3 ? 1.13 : 1.25);
            line.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            _headline.Children.Add(line);
        }
        copy.Children.Add(_headline);

        string description = _variant switch
        {
            2 => L.T("扫描看清空间占用，AI 辅助判断用途与风险，\n整理哪些内容，由你决定。"),
            3 => L.T("本地空间地图，一眼找到大占用。\nAI 辅助判断用途与风险，再决定怎样整理。"),
            _ => L.T("把磁盘或文件夹，变成清晰的空间地图。\n再用 AI 辅助判断文件用途与清理风险。")
        };
        // The line height stays at 29 for every size, and MaxWidth 430 forces wrapping beyond the
        // embedded line breaks.
        _description = Text(description, _variant == 1 ? 16 : 15, secondary);
        _description.LineHeight = 29;
        _description.TextWrapping = TextWrapping.Wrap;
        _description.MaxWidth = 430;
        copy.Children.Add(_description);

        var actions = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _primaryButton = CreateButton(_variant switch
        {
            2 => L.T("开始一次扫描"),
            3 => L.T("扫描磁盘"),
            _ => L.T("选择磁盘开始")
        }, true, primary, selection);
        // Only the command value at build time is used here; later changes go through
        // OnCommandsChanged.
        _primaryButton.Command = StartScanCommand;
        _folderButton = CreateButton(L.T("选择文件夹"), false, primary, selection);
        _folderButton.Command = BrowseFolderCommand;
        actions.Children.Add(_primaryButton);
        actions.Children.Add(_folderButton);

        // Third button; its click goes out through SafeCleanupRequested instead of a command.
        var action = CreateButton(L.T("一键安全清理"), false, primary, selection);
        action.Click += (_, args) => SafeCleanupRequested?.Invoke(this, args);
        actions.Children.Add(action);
        // All three buttons, primary first, take part in pointer motion.
        foreach (var button in actions.Children.OfType<Button>())
        {
            _movingButtons.Add(new MovingButton(button));
        }

        if (_variant == 3)
        {
            // Variant 03 places the actions in a footer row below the content grid.
            var footer = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The divider sits in footer row 0 and the centered actions in row 1.
            footer.Children.Add(new Rectangle { Height = 1, Fill = ResourceBrush("DividerBrush"), Margin = new Thickness(0, 0, 0, 25) });
            actions.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(actions, 1);
            footer.Children.Add(actions);
            Grid.SetRow(footer, 1);
            root.Children.Add(footer);
        }
        else
        {
            // The other variants stack the actions under the description in the left column.
            actions.Margin = new Thickness(0, 30, 0, 0);
            copy.Children.Add(actions);
        }

        // The negative margins let the artwork reach 12 px left and 8 px right beyond its column.
        var artworkHost = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-12, 0, -8, 0)
        };
        string artwork = ReadArtwork(_variant);
        // Only variant 2's artwork has its fixed colors swapped for theme colors.
        if (_variant == 2) artwork = RecolorPaperArtwork(artwork);
        _artworkRenderer = new HomeArtworkRenderer();
        _artwork = _artworkRenderer.Convert(artwork);
        // These caps are the same values ApplyLayout uses as its upper bound.
        _artwork.MaxHeight = _variant == 3 ? 430 : 520;
        // Runs after Convert because it reads the groups that the renderer collected during
        // conversion.
        PrepareArtworkMotion();
        artworkHost.Children.Add(_artwork);
        Grid.SetColumn(artworkHost, 1);
        grid.Children.Add(artworkHost);
        // The rebuilt elements take the layout for the current size without waiting for a resize.
        ApplyLayout(new Size(ActualWidth, ActualHeight));
    }

    /// <summary>
    /// Swaps a fixed set of hex color literals, in any letter case, for the theme's accent and
    /// selection colors written as #AARRGGBB. Both brushes must be SolidColorBrush, or the cast in
    /// ColorFromBrush throws.
    /// </summary>
    private string RecolorPaperArtwork(string svg)
    {
        string accent = ColorFromBrush("AccentBrush");
        string selection = ColorFromBrush("SelectionBorderBrush");
        return svg.Replace("#305FDD", accent, StringComparison.OrdinalIgnoreCase)
            .Replace("#416CD2", accent, StringComparison.OrdinalIgnoreCase)
            .Replace("#3260C7", accent, StringComparison.OrdinalIgnoreCase)
            .Replace("#3F6FCE", accent, StringComparison.OrdinalIgnoreCase)
            .Replace("#5F88E4", selection, StringComparison.OrdinalIgnoreCase)
            .Replace("#92B3EE", selection, StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadArtwork(int variant)
    {
        // For example, variant 2 reads "DiskLens.App.Resources.Home.02.svg"; a missing resource
        // throws InvalidOperationException.
        string resource = $"DiskLens.App.Resources.Home.0{variant}.svg";
        using var stream = typeof(HomeLandingControl).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Missing home illustration {resource}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private string ColorFromBrush(string key) => ((SolidColorBrush)ResourceBrush(key)).Color.ToString();

    /// <summary>
    /// FindResource throws when the key cannot be found, which is why RefreshLanguage checks for
    /// one key before rebuilding.
    /// </summary>
    private Brush ResourceBrush(string key) => (Brush)FindResource(key);
    private TextBlock Text(string value, double size, Brush foreground) => new()
    {
        Text = value,
        FontSize = size,
        Foreground = foreground,
        FontFamily = FontFamily,
        FontWeight = FontWeights.Normal
    };

    /// <summary>
    /// Primary buttons get the label and then an arrow; secondary buttons get a folder icon and
    /// then the label. The default template is replaced by a Border around a ContentPresenter, so
    /// hover, press and focus visuals come only from the triggers below.
    /// </summary>
    private Button CreateButton(string label, bool primary, Brush foreground, Brush highlight)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (!primary)
        {
            var folder = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M2 7 L2 4 Q2 2 4 2 L9 2 L11 4 L19 4 Q21 4 21 6 L21 17 Q21 19 19 19 L4 19 Q2 19 2 17 Z"),
                Stroke = foreground,
                StrokeThickness = 1.3,
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 9, 0)
            };
            content.Children.Add(folder);
        }
        content.Children.Add(Text(label, 14, primary ? ResourceBrush("PrimaryButtonTextBrush") : foreground));
        if (primary)
        {
            content.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0 5 H20 M14 0 L20 5 L14 10"),
                Stroke = ResourceBrush("PrimaryButtonTextBrush"),
                StrokeThickness = 1.6,
                Width = 21,
                Height = 12,
                Margin = new Thickness(22, -2, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        // The TranslateTransform is required by MovingButton, which moves the button by writing
        // its X and Y.
        var button = new Button
        {
            Content = content,
            Height = 54,
            MinWidth = primary ? 164 : 0,
            Padding = new Thickness(primary ? 23 : 12, 0, primary ? 23 : 12, 0),
            Margin = new Thickness(primary ? 0 : 12, 0, 0, 0),
            Cursor = Cursors.Hand,
            Foreground = primary ? ResourceBrush("PrimaryButtonTextBrush") : foreground,
            Background = primary ? ResourceBrush("PrimaryButtonBrush") : Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontFamily = FontFamily,
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Focusable = true,
            RenderTransform = new TranslateTransform()
        };
        // The content is a panel, so the label is given to automation clients explicitly.
        AutomationProperties.SetName(button, label);
        var surface = new FrameworkElementFactory(typeof(Border));
        surface.Name = "Surface";
        // Primary buttons in variants 1 and 2 get radius 27, half the height of 54, which makes a
        // pill. Variant 3's primary button uses 8 and secondary buttons use 7.
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(primary && _variant == 3 ? 8 : primary ? 27 : 7));
        // The template bindings let the Background, BorderBrush and BorderThickness set on the
        // button reach the Surface border.
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        surface.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = surface };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover, primary buttons dim to 0.88 while secondary buttons keep full opacity and get
        // a subtle background instead.
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, primary ? 0.88 : 1.0));
        if (!primary)
        {
            hover.Setters.Add(new Setter(Border.BackgroundProperty, ResourceBrush("CardSubtleBackgroundBrush"), "Surface"));
        }
        template.Triggers.Add(hover);
        // Added after the hover trigger, so its 0.78 opacity wins while the button is both hovered
        // and pressed.
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
        template.Triggers.Add(pressed);
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        // Visible keyboard focus ring.
        focused.Setters.Add(new Setter(Border.BorderBrushProperty, highlight, "Surface"));
        focused.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Surface"));
        template.Triggers.Add(focused);
        button.Template = template;
        return button;
    }

    /// <summary>
    /// For each known group name it appends a fresh TranslateTransform to every part's
    /// TransformGroup, giving a part a new empty group when its transform is not one. Groups
    /// missing from the SVG are skipped, and the later lookups then find nothing.
    /// </summary>
    private void PrepareArtworkMotion()
    {
        if (_artworkRenderer is null) return;
        foreach (string name in new[] { "platform", "optic", "paper", "note-card", "cube", "sweep" })
        {
            if (!_artworkRenderer.Groups.TryGetValue(name, out var parts)) continue;
            var moving = new List<MovingArtworkPart>(parts.Count);
            foreach (FrameworkElement part in parts)
            {
                if (part.RenderTransform is not TransformGroup transforms)
                {
                    transforms = new TransformGroup();
                    part.RenderTransform = transforms;
                }
                var offset = new TranslateTransform();
                transforms.Children.Add(offset);
                // Sweep opacity is multiplied by the beam intensity, so its base is 1. Other
                // groups keep the opacity the SVG gave each part.
                double baseOpacity = name == "sweep" ? 1 : part.Opacity;
                moving.Add(new(part, offset, baseOpacity));
            }
            _movingArtwork[name] = moving;
        }
    }

    /// <summary>
    /// Targets change first; then either a reduced-motion jump or frame-by-frame easing moves
    /// toward them.
    /// </summary>
    private void OnPointerMoved(object sender, MouseEventArgs e)
    {
        SetPointerTargets(e.GetPosition(this));
        if (_reduceMotion)
        {
            AdvancePointerMotion(1);
            return;
        }
        SubscribeToRendering();
    }

    /// <summary>
    /// Buttons return to their layout position. The artwork target is left where it is, so the
    /// illustration stays at its last pose.
    /// </summary>
    private void OnPointerLeftControl(object sender, MouseEventArgs e)
    {
        foreach (var movingButton in _movingButtons) movingButton.Target = default;
        if (_reduceMotion) AdvancePointerMotion(1);
        else SubscribeToRendering();
    }

    /// <summary>
    /// The artwork target changes only while the pointer is inside the artwork's bounds. For
    /// example, with bounds from X 600 and 400 wide, a pointer at X 700 gives 0.25.
    /// </summary>
    private void SetPointerTargets(Point pointer)
    {
        foreach (var movingButton in _movingButtons)
            movingButton.Target = ButtonOffsetNearPointer(movingButton.Button, pointer);

        if (_artwork is null || _artwork.ActualWidth <= 0 || _artwork.ActualHeight <= 0) return;
        Rect bounds = _artwork.TransformToAncestor(this).TransformBounds(new Rect(_artwork.RenderSize));
        if (bounds.Contains(pointer) && bounds.Width > 0)
            _targetArtworkProgress = Math.Clamp((pointer.X - bounds.Left) / bounds.Width, 0, 1);
    }

    /// <summary>
    /// Measures from the pointer to the nearest point of the button rectangle, which is zero inside
    /// it, and fades the pull out over 260 px. At 130 px, 1 − 0.5 gives SmoothStep(0.5) = 0.5,
    /// halving the offset. The button leans up to 3.2 px sideways and 2.2 px vertically toward the
    /// pointer, with an extra 3.4 px lift; over the exact center the direction is zero and only the
    /// lift (0, −3.4) remains.
    /// </summary>
    private Vector ButtonOffsetNearPointer(Button button, Point pointer)
    {
        if (button.ActualWidth <= 0 || button.ActualHeight <= 0) return default;
        Rect bounds = button.TransformToAncestor(this).TransformBounds(new Rect(button.RenderSize));
        var nearest = new Point(Math.Clamp(pointer.X, bounds.Left, bounds.Right),
            Math.Clamp(pointer.Y, bounds.Top, bounds.Bottom));
        Vector distance = pointer - nearest;
        double separation = distance.Length;
        double influence = SmoothStep(1 - separation / 260);
        if (influence <= 0) return default;

        var center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        Vector direction = pointer - center;
        if (direction.Length > 0) direction.Normalize();
        return new Vector(direction.X * 3.2 * influence, direction.Y * 2.2 * influence - 3.4 * influence);
    }

    /// <summary>
    /// Clearing the last time makes the first frame after subscribing use the default step instead
    /// of a gap that spans the idle period.
    /// </summary>
    private void SubscribeToRendering()
    {
        if (_renderingSubscribed) return;
        CompositionTarget.Rendering += OnRendering;
        _renderingSubscribed = true;
        _lastRenderTime = null;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Steps below 1/240 s or above 0.05 s are clamped, so a stalled frame moves at most as far
        // as a 50 ms one.
        if (e is not RenderingEventArgs rendering) return;
        // Advance by the actual render interval, clamped to a sane range.
        double delta = _lastRenderTime is { } lastRender
            ? Math.Clamp((rendering.RenderingTime - lastRender).TotalSeconds, 1.0 / 240.0, 0.05)
            : 1.0 / 60.0;
        _lastRenderTime = rendering.RenderingTime;
        AdvancePointerMotion(delta);
    }

    /// <summary>
    /// At 1/60 s the step is 1 − e^−0.4 ≈ 0.33, so each frame closes about a third of the remaining
    /// gap. Reduced motion uses 1 and lands on the target at once.
    /// </summary>
    private void AdvancePointerMotion(double deltaSeconds)
    {
        // Frame-rate independent exponential approach reaches its target with no velocity overshoot.
        double amount = _reduceMotion ? 1 : 1 - Math.Exp(-24 * Math.Clamp(deltaSeconds, 0, 1));
        bool buttonsSettled = true;
        foreach (var movingButton in _movingButtons)
        {
            movingButton.Offset += (movingButton.Target - movingButton.Offset) * amount;
            // Within 0.01 px the offset is set exactly to the target so easing can end.
            if (VectorNear(movingButton.Offset, movingButton.Target)) movingButton.Offset = movingButton.Target;
            else buttonsSettled = false;
            movingButton.Transform.X = movingButton.Offset.X;
            movingButton.Transform.Y = movingButton.Offset.Y;
        }

        _artworkProgress += (_targetArtworkProgress - _artworkProgress) * amount;
        // The frame handler is removed only when every button has settled and the progress is
        // within 0.001 of its target.
        if (buttonsSettled && Math.Abs(_artworkProgress - _targetArtworkProgress) < 0.001)
        {
            _artworkProgress = _targetArtworkProgress;
            StopPointerMotion();
        }
        // Applied on every step, including the one that stops the motion, so the final pose is
        // drawn.
        ApplyArtworkProgress(_artworkProgress);
    }

    private void StopPointerMotion()
    {
        if (_renderingSubscribed)
        {
            CompositionTarget.Rendering -= OnRendering;
            _renderingSubscribed = false;
        }
        _lastRenderTime = null;
    }

    private void ApplyArtworkProgress(double progress)
    {
        // Individual artwork groups move; the asset itself is never scaled.
        progress = Math.Clamp(progress, 0, 1);
        // Arguments are lift in px, per-part start delay, part duration and sideways amplitude,
        // all as fractions of the progress.
        SetStaggeredGroup("cube", progress, 14, 0.055, 0.52, 1);
        SetStaggeredGroup("paper", progress, 18, 0.12, 0.64, 1);
        SetStaggeredGroup("note-card", progress, 13, 0, 0.70, 0);
        SetPulsedGroup("platform", progress, 8, 3);
        SetPulsedGroup("optic", progress, 7, 8);

        // The scan beam sweeps horizontally and fades in and out with the progress.
        if (_movingArtwork.TryGetValue("sweep", out var sweep))
        {
            // Zero at progress 0 and 1 and full at 0.5, so the beam fades in and out as it moves
            // from X −36 to 524.
            double beamIntensity = Math.Pow(Math.Sin(Math.PI * progress), 0.8);
            foreach (var part in sweep)
            {
                part.Offset.X = -36 + progress * 560;
                part.Offset.Y = 0;
                part.Element.Opacity = part.BaseOpacity * beamIntensity;
            }
        }
    }

    /// <summary>
    /// Part i starts its lift i × stagger later and completes it over span. For paper part 1 at
    /// progress 0.44: (0.44 − 0.12) / 0.64 = 0.5, SmoothStep gives 0.5, and Y = −18 × sin(π/2) =
    /// −18. Sideways motion alternates sign by index, and note-card passes 0 for horizontal so it
    /// only lifts.
    /// </summary>
    private void SetStaggeredGroup(string name, double progress, double lift, double stagger, double span, double horizontal)
    {
        if (!_movingArtwork.TryGetValue(name, out var parts)) return;
        for (int index = 0; index < parts.Count; index++)
        {
            MovingArtworkPart part = parts[index];
            double local = SmoothStep((progress - index * stagger) / span);
            part.Offset.X = Math.Sin(2 * Math.PI * progress) * horizontal * (index % 2 == 0 ? 1 : -1);
            part.Offset.Y = -lift * Math.Sin(Math.PI * local);
            part.Element.Opacity = part.BaseOpacity;
        }
    }

    /// <summary>
    /// Every part moves together. The lift peaks at progress 0.5, and the sideways shift is
    /// positive in the first half and negative in the second.
    /// </summary>
    private void SetPulsedGroup(string name, double progress, double lift, double horizontal)
    {
        if (!_movingArtwork.TryGetValue(name, out var parts)) return;
        double lift01 = Math.Sin(Math.PI * progress);
        double side01 = Math.Sin(2 * Math.PI * progress);
        foreach (var part in parts)
        {
            part.Offset.X = side01 * horizontal;
            part.Offset.Y = -lift01 * lift;
            part.Element.Opacity = part.BaseOpacity;
        }
    }

    /// <summary>
    /// 3v² − 2v³ on the clamped input, for example 0.25 gives 0.15625; the slope is zero at both
    /// ends.
    /// </summary>
    private static double SmoothStep(double value)
    {
        double v = Math.Clamp(value, 0, 1);
        return v * v * (3 - 2 * v);
    }

    private static bool VectorNear(Vector left, Vector right) => (left - right).Length < 0.01;

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyLayout(e.NewSize);

    /// <summary>
    /// Below 1000 px width the layout is compact. The artwork height is the variant's cap or the
    /// height minus a reserve, whichever is smaller, but never under 220. For variant 1 at 500 px
    /// this gives min(520, 408) = 408; at 250 px it gives 158, which is raised to 220.
    /// </summary>
    private void ApplyLayout(Size size)
    {
        // Calls before the first Build, or before the control has a size, are ignored.
        if (_frame is null || _headline is null || _description is null || _artwork is null || size.Width <= 0)
            return;
        bool compact = size.Width < 1000;
        _frame.Padding = new Thickness(compact ? 32 : _variant == 3 ? 50 : 62, 26, compact ? 24 : 40, 26);
        foreach (TextBlock line in _headline.Children.OfType<TextBlock>())
        {
            line.FontSize = compact
                ? _variant == 3 ? 54 : 42
                : _variant == 3 ? 76 : _variant == 1 ? 68 : 62;
            line.LineHeight = line.FontSize * (_variant == 3 ? 1.13 : 1.25);
        }
        _description.FontSize = compact ? 14 : _variant == 1 ? 16 : 15;
        _artwork.MaxHeight = Math.Max(220, Math.Min(_variant == 3 ? 430 : 520, size.Height - (_variant == 3 ? 175 : 92)));
    }

    /// <summary>
    /// Before the first Build both buttons are null, so the value is only stored and Build reads it
    /// later.
    /// </summary>
    private static void OnCommandsChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
    {
        if (owner is not HomeLandingControl control) return;
        if (e.Property == StartScanCommandProperty && control._primaryButton is not null)
            control._primaryButton.Command = (ICommand?)e.NewValue;
        if (e.Property == BrowseFolderCommandProperty && control._folderButton is not null)
            control._folderButton.Command = (ICommand?)e.NewValue;
    }
}
