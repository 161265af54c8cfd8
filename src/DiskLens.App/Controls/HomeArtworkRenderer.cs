/*
 * Turns an SVG document string into a WPF visual tree inside a uniformly stretched Viewbox.
 * Convert first rebuilds lookup tables of gradients, clip geometries and blur radii keyed by
 * element id. It then has AddChildren walk the element tree recursively, and url(#id) references
 * are resolved against those tables. Because the tables are filled before any visual is built, a
 * definition may appear after the element that uses it. Elements with a class attribute are also
 * collected in Groups, which every call clears and refills.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace DiskLens.App.Controls;

internal sealed class HomeArtworkRenderer
{
    /// <summary>
    /// Keys are bare ids, without the surrounding url(# and ), so lookups must strip that wrapper
    /// first.
    /// </summary>
    private readonly Dictionary<string, Brush> _brushes = [];
    private readonly Dictionary<string, Geometry> _clips = [];
    private readonly Dictionary<string, double> _blurs = [];
    /// <summary>
    /// Maps each class name to its visuals in document order, for callers to reach after Convert
    /// returns.
    /// </summary>
    public Dictionary<string, List<FrameworkElement>> Groups { get; } = [];

    public Viewbox Convert(string svg)
    {
        _brushes.Clear(); _clips.Clear(); _blurs.Clear(); Groups.Clear();
        var document = XElement.Parse(svg);
        var ns = document.Name.Namespace;
        foreach (var element in document.Descendants(ns + "linearGradient"))
        {
            // The brush keeps WPF's default relative mapping, so coordinates are fractions of the
            // shape's bounds. A missing x2 defaults to 1, giving a left-to-right gradient like
            // SVG's default.
            var brush = new LinearGradientBrush { StartPoint = new(NumberAttribute(element, "x1"), NumberAttribute(element, "y1")), EndPoint = new(NumberAttribute(element, "x2", 1), NumberAttribute(element, "y2")) };
            // stop-opacity replaces the color's own alpha, and the byte cast truncates: 0.5 gives
            // 127. A stop with no stop-color is black.
            foreach (var stop in element.Elements(ns + "stop")) { var color = ParseColor(AttributeValue(stop, "stop-color") ?? "#000000"); color.A = (byte)(255 * NumberAttribute(stop, "stop-opacity", 1)); brush.GradientStops.Add(new(color, NumberAttribute(stop, "offset"))); }
            _brushes[AttributeValue(element, "id")!] = brush;
        }
        foreach (var item in document.Descendants(ns + "clipPath"))
        {
            // Only the first child of a clipPath is read. A circle becomes an ellipse with equal
            // radii, and any other element is read as a rectangle.
            var child = item.Elements().First();
            _clips[AttributeValue(item, "id")!] = child.Name.LocalName == "circle" ? new EllipseGeometry(new(NumberAttribute(child, "cx"), NumberAttribute(child, "cy")), NumberAttribute(child, "r"), NumberAttribute(child, "r")) : new RectangleGeometry(new(NumberAttribute(child, "x"), NumberAttribute(child, "y"), NumberAttribute(child, "width"), NumberAttribute(child, "height")));
        }
        // stdDeviation is doubled into a BlurEffect radius, so 4 becomes 8.
        foreach (var filter in document.Descendants(ns + "filter")) _blurs[AttributeValue(filter, "id")!] = NumberAttribute(filter.Element(ns + "feGaussianBlur")!, "stdDeviation") * 2;
        // Only the width and height of the viewBox size the canvas; min-x and min-y are read but
        // unused.
        var view = (AttributeValue(document, "viewBox") ?? "0 0 640 550").Split(' ').Select(value => Number(value)).ToArray();
        var canvas = new Canvas { Width = view[2], Height = view[3] };
        AddChildren(document, canvas);
        return new Viewbox { Child = canvas, Stretch = Stretch.Uniform, IsHitTestVisible = false };
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same in every locale. Missing or unparsable text
    /// yields the fallback.
    /// </summary>
    private static double Number(string? value, double fallback = 0) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : fallback;
    private static double NumberAttribute(XElement element, string name, double fallback = 0) => Number(AttributeValue(element, name), fallback);
    private static string? AttributeValue(XElement element, string name) => (string?)element.Attribute(name);
    private static Color ParseColor(string text) => (Color)ColorConverter.ConvertFromString(text)!;
    /// <summary>
    /// "none" yields null, meaning no paint. "url(#g1)" is sliced to "g1" and looked up. A null
    /// value falls back to defaultColor, which is black.
    /// </summary>
    private Brush? Brush(string? value, string? defaultColor = "#000000") => value == "none" ? null : value?.StartsWith("url(#", StringComparison.Ordinal) == true ? _brushes[value[5..^1]] : new SolidColorBrush(ParseColor(value ?? defaultColor!));

    private void AddChildren(XElement parent, Canvas canvas)
    {
        foreach (var element in parent.Elements())
        {
            FrameworkElement? visual = null;
            switch (element.Name.LocalName)
            {
                // A group becomes a nested Canvas, so its children are laid out in the group's own
                // coordinates.
                case "g": var group = new Canvas(); AddChildren(element, group); visual = group; break;
                case "path": visual = new System.Windows.Shapes.Path { Data = Geometry.Parse(AttributeValue(element, "d")) }; break;
                case "polygon":
                    // Numbers are split on whitespace or commas and then paired: "0,0 10,5" gives
                    // (0,0) and (10,5).
                    var points = Regex.Split(AttributeValue(element, "points")!.Trim(), @"[\s,]+").Select(value => Number(value)).ToArray();
                    var polygon = new Polygon();
                    for (var i = 0; i < points.Length; i += 2) polygon.Points.Add(new(points[i], points[i + 1]));
                    visual = polygon;
                    break;
                case "rect": visual = new Rectangle { Width = NumberAttribute(element, "width"), Height = NumberAttribute(element, "height"), RadiusX = NumberAttribute(element, "rx"), RadiusY = NumberAttribute(element, "rx") }; Canvas.SetLeft(visual, NumberAttribute(element, "x")); Canvas.SetTop(visual, NumberAttribute(element, "y")); break;
                // A circle has no rx or ry, so r supplies both. The canvas offset is the bounding
                // box's top-left: cx 50 with r 10 gives left 40.
                case "ellipse": case "circle": var rx = NumberAttribute(element, "rx", NumberAttribute(element, "r")); var ry = NumberAttribute(element, "ry", NumberAttribute(element, "r")); visual = new Ellipse { Width = rx * 2, Height = ry * 2 }; Canvas.SetLeft(visual, NumberAttribute(element, "cx") - rx); Canvas.SetTop(visual, NumberAttribute(element, "cy") - ry); break;
                // SVG places text by its baseline, so the top is raised by 1.05 times the font
                // size: size 20 at y 100 gives top 79.
                case "text": var text = new TextBlock { Text = element.Value, FontSize = NumberAttribute(element, "font-size", 12), FontFamily = new FontFamily(AttributeValue(element, "font-family") ?? "Segoe UI"), Foreground = Brush(AttributeValue(element, "fill"))! }; visual = text; Canvas.SetLeft(text, NumberAttribute(element, "x")); Canvas.SetTop(text, NumberAttribute(element, "y") - text.FontSize * 1.05); break;
            }
            if (visual is null) continue;
            if (visual is Shape shape)
            {
                // The brush is cloned so that setting fill-opacity never alters the gradient
                // shared through _brushes.
                shape.Fill = Brush(AttributeValue(element, "fill"))?.Clone(); if (shape.Fill is not null) shape.Fill.Opacity = NumberAttribute(element, "fill-opacity", 1);
                // Unlike fill, a missing stroke means no stroke.
                shape.Stroke = Brush(AttributeValue(element, "stroke") ?? "none")?.Clone(); if (shape.Stroke is not null) shape.Stroke.Opacity = NumberAttribute(element, "stroke-opacity", 1);
                shape.StrokeThickness = NumberAttribute(element, "stroke-width", 1);
                if (AttributeValue(element, "stroke-linecap") == "round") shape.StrokeStartLineCap = shape.StrokeEndLineCap = PenLineCap.Round;
                if (AttributeValue(element, "stroke-linejoin") == "round") shape.StrokeLineJoin = PenLineJoin.Round;
            }
            visual.Opacity = NumberAttribute(element, "opacity", 1);
            var clip = AttributeValue(element, "clip-path");
            if (clip is not null) visual.Clip = _clips[clip[5..^1]];
            var filter = AttributeValue(element, "filter");
            if (filter is not null) visual.Effect = new BlurEffect { Radius = _blurs[filter[5..^1]] };
            var transform = new TransformGroup();
            // Paths, polygons and groups never get Canvas.Left or Canvas.Top, which read as NaN
            // and are treated as 0.
            var x = Canvas.GetLeft(visual); var y = Canvas.GetTop(visual);
            if (double.IsNaN(x)) x = 0; if (double.IsNaN(y)) y = 0;
            // A clip lies in the element's local space, so rects and ellipses, which are placed by
            // offset, need the clip moved back by that offset. Cloning keeps the shared geometry
            // in _clips unchanged.
            if (visual.Clip is not null) { var localClip = visual.Clip.Clone(); localClip.Transform = new TranslateTransform(-x, -y); visual.Clip = localClip; }
            // SVG transforms act in parent space, but RenderTransform acts in local space. Placing
            // them between +x,y and -x,y makes a rect at x 10 rotate about the parent origin, as
            // in SVG.
            transform.Children.Add(new TranslateTransform(x, y));
            var svgTransform = AttributeValue(element, "transform");
            // TransformGroup applies its children first to last, while SVG applies the rightmost
            // transform first, hence Reverse.
            if (svgTransform is not null)
                foreach (var item in Regex.Matches(svgTransform, @"(rotate|translate|scale|matrix)\(([^)]+)\)").Reverse())
                {
                    var values = Regex.Split(item.Groups[2].Value.Trim(), @"[\s,]+").Select(value => Number(value)).ToArray();
                    // rotate takes an optional center, scale with one value is uniform, and matrix
                    // needs all six values.
                    transform.Children.Add(item.Groups[1].Value switch
                    {
                        "rotate" => new RotateTransform(values[0], values.Length > 1 ? values[1] : 0, values.Length > 2 ? values[2] : 0),
                        "translate" => new TranslateTransform(values[0], values.Length > 1 ? values[1] : 0),
                        "scale" => new ScaleTransform(values[0], values.Length > 1 ? values[1] : values[0]),
                        _ => (Transform)new MatrixTransform(values[0], values[1], values[2], values[3], values[4], values[5])
                    });
                }
            transform.Children.Add(new TranslateTransform(-x, -y)); visual.RenderTransform = transform;
            var classes = AttributeValue(element, "class");
            // Class names are split on single spaces, and a visual in several classes joins each
            // list. "sweep" members start fully transparent, overriding the opacity set above.
            if (classes is not null) foreach (var name in classes.Split(' ')) { if (!Groups.TryGetValue(name, out var values)) Groups[name] = values = []; values.Add(visual); if (name == "sweep") visual.Opacity = 0; }
            canvas.Children.Add(visual);
        }
    }
}
