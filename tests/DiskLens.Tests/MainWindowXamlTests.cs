/*
 * Checks the App's XAML against its compiled types without starting WPF. MainWindow.xaml is parsed
 * as XML, and Walk follows the element tree carrying the type each binding resolves against,
 * switching to an ItemsSource's element type inside item templates. Resolve looks up dotted paths
 * by reflection. Handler names are compared with method names read from the App assembly's
 * metadata, since the window type itself cannot be loaded. Other tests check that the reanalysis
 * command has a button visible outside its selection mode, and that each theme dictionary defines
 * the brushes the controls look up.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DiskLens.Tests;

/// <summary>
/// A binding path that names no member, or a two-way binding to a read-only one, compiles and
/// fails only at run time. These tests read the XAML and check it against the App's own types.
/// </summary>
public class MainWindowXamlTests
{
    /// <summary>
    /// The XAML language namespace, needed to read the x:Key attribute.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Walks up from the test output folder until src/DiskLens.App/relativePath exists, so the
    /// tests read the source tree, and throws if no ancestor has it.
    /// </summary>
    private static string AppSource(string relativePath)
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "src", "DiskLens.App", relativePath);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new FileNotFoundException(relativePath);
    }

    /// <summary>
    /// Loads by assembly-qualified name and throws instead of returning null if the type or the
    /// DiskLens.App assembly cannot be found.
    /// </summary>
    private static Type AppType(string name) => Type.GetType($"{name}, DiskLens.App", throwOnError: true)!;

    [Fact]
    public void EveryBindingPathAndHandlerNamesAnExistingMember()
    {
        var viewModel = AppType("DiskLens.App.ViewModels.MainWindowViewModel");
        var document = XDocument.Load(AppSource("MainWindow.xaml"));
        var missing = new List<string>();
        // The view model is both the root context and the target of Window-ancestor bindings.
        Walk(document.Root!, viewModel, viewModel, missing);

        // MainWindow derives from a WPF type that cannot load here, so its methods are read from
        // the assembly's metadata.
        var windowMethods = ReadMethodNames(viewModel.Assembly.Location, "DiskLens.App", "MainWindow");
        foreach (var attribute in document.Descendants().Attributes())
        {
            // An attribute counts as a handler if it is the Handler attribute of an EventSetter,
            // or if its name ends like an event, such as SelectionChanged or PreviewMouseWheel.
            var isHandler = attribute.Parent!.Name.LocalName == "EventSetter"
                ? attribute.Name.LocalName == "Handler"
                : Regex.IsMatch(attribute.Name.LocalName, "(Click|Loaded|Changed|Down|Up|Wheel|Navigate|Requested)$");
            // Values starting with { are markup extensions, not method names.
            if (isHandler && !attribute.Value.StartsWith('{') && !windowMethods.Contains(attribute.Value))
            {
                missing.Add($"handler {attribute.Value}");
            }
        }

        Assert.Empty(missing);
    }

    /// <summary>
    /// The reanalysis command enters its tick mode on the first press, so one of its buttons must
    /// show while that mode is off.
    /// </summary>
    [Fact]
    public void ReanalysisHasAButtonOutsideItsSelectionMode()
    {
        // Selects every element bound to the reanalysis command, whatever its element type.
        var buttons = XDocument.Load(AppSource("MainWindow.xaml")).Descendants()
            .Where(element => (string?)element.Attribute("Command") == "{Binding ReanalyzeWithoutMemoryCommand}");

        // Passes if at least one such element has a Visibility that does not mention
        // IsReanalysisSelectionMode, with the same true of all its ancestors.
        Assert.Contains(buttons, button => !button.AncestorsAndSelf().Any(element =>
            ((string?)element.Attribute("Visibility"))?.Contains("IsReanalysisSelectionMode") == true));
    }

    [Fact]
    public void EveryThemeDefinesTheKeysTheControlsLookUp()
    {
        string[] keys =
        [
            "PrimaryTextBrush", "SecondaryTextBrush", "MutedTextBrush", "AccentBrush", "AccentTextBrush",
            "SelectionBorderBrush", "CardBackgroundBrush", "CardSubtleBackgroundBrush", "BorderBrush",
            "DividerBrush", "MainSurfaceBrush", "PrimaryButtonBrush", "PrimaryButtonTextBrush",
            "TileUserMossBrush", "WarningTextBrush"
        ];
        // Only these three theme files are checked.
        foreach (var id in new[] { "01", "02", "03" })
        {
            // Maps each top-level element's x:Key to its element name; keyless elements map to the
            // empty string, and ToDictionary throws on a repeated key, keyless entries included.
            var entries = XDocument.Load(AppSource($"Resources/Themes/Theme{id}.xaml")).Root!.Elements()
                .ToDictionary(element => (string?)element.Attribute(X + "Key") ?? "", element => element.Name.LocalName);
            Assert.All(keys, key => Assert.True(entries.ContainsKey(key), $"Theme{id} lacks {key}"));
            // The home page and treemap cast these two to SolidColorBrush.
            Assert.Equal("SolidColorBrush", entries["AccentBrush"]);
            Assert.Equal("SolidColorBrush", entries["SelectionBorderBrush"]);
        }
    }

    /// <summary>
    /// Bindings resolve against the view model; inside an item template they resolve against the
    /// element type of the nearest ItemsSource, or are skipped when that type is unknown.
    /// </summary>
    private static void Walk(XElement element, Type viewModel, Type? context, List<string> missing)
    {
        // Null unless the element's ItemsSource is a binding whose element type is known.
        Type? itemType = null;
        foreach (var attribute in element.Attributes())
        {
            // Group 1 is the first argument, up to a comma or closing brace, and group 2 is the
            // rest; for {Binding Items, Mode=OneWay} they are Items and ", Mode=OneWay".
            var binding = Regex.Match(attribute.Value, @"^\{(?:Binding|l:Bind)(?:\s+([^},]*))?(.*)\}$");
            if (!binding.Success)
            {
                continue;
            }

            var path = binding.Groups[1].Value.Trim();
            // Path= is stripped. Any other first argument containing = is a named setting such as
            // ElementName=, which leaves no checkable path, so the binding is skipped.
            if (path.StartsWith("Path=", StringComparison.Ordinal))
            {
                path = path[5..];
            }
            else if (path.Contains('='))
            {
                path = "";
            }

            var source = context;
            // A RelativeSource binding to the Window reaches the view model through DataContext,
            // so that prefix is dropped and the rest is resolved on the view model.
            if (binding.Groups[2].Value.Contains("AncestorType=Window", StringComparison.Ordinal) &&
                path.StartsWith("DataContext.", StringComparison.Ordinal))
            {
                source = viewModel;
                path = path["DataContext.".Length..];
            }

            // Skipped when the item type is unknown or there is no path, as in a bare {Binding}.
            if (source is null || path.Length == 0)
            {
                continue;
            }

            // The target, for example TextBox.Text, is the key looked up in TwoWayByDefault.
            var target = $"{element.Name.LocalName}.{attribute.Name.LocalName}";
            // Resolve returns the last property of the path, so the read-only check applies to the
            // final segment.
            var resolved = Resolve(source, path);
            if (resolved is null)
            {
                missing.Add($"{target}: {path} on {source.Name}");
            }
            else if (TwoWayByDefault.Contains(target) &&
                     !binding.Groups[2].Value.Contains("Mode=OneWay", StringComparison.Ordinal) &&
                     resolved.SetMethod is not { IsPublic: true })
            {
                // WPF throws when a two-way binding meets a property without a public setter.
                missing.Add($"{target}: {path} is read-only");
            }
            else if (attribute.Name.LocalName == "ItemsSource")
            {
                // Kept for this element's item template; null when the collection type yields no
                // element type, which makes the template's bindings get skipped.
                itemType = ElementType(resolved.PropertyType);
            }
        }

        foreach (var child in element.Elements())
        {
            // Only a property element ending in .ItemTemplate switches context; every other child
            // keeps the parent's context.
            var isItemTemplate = child.Name.LocalName.EndsWith(".ItemTemplate", StringComparison.Ordinal);
            Walk(child, viewModel, isItemTemplate ? itemType : context, missing);
        }
    }

    /// <summary>
    /// Target properties that bind two-way unless the binding says Mode=OneWay; for these, a
    /// property without a public setter is reported.
    /// </summary>
    private static readonly HashSet<string> TwoWayByDefault =
    [
        "TextBox.Text", "CheckBox.IsChecked", "RadioButton.IsChecked", "ComboBox.SelectedItem",
        "ComboBox.SelectedValue", "ListBox.SelectedItem", "TreemapControl.SelectedNode", "ProgressBar.Value", "Run.Text"
    ];

    private static PropertyInfo? Resolve(Type type, string path)
    {
        PropertyInfo? property = null;
        // Each segment is looked up on the type of the previous property, by exact case-sensitive
        // name among public instance and static properties; the first missing segment gives null.
        foreach (var segment in path.Split('.'))
        {
            var owner = property is null ? type : property.PropertyType;
            property = owner.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(candidate => candidate.Name == segment);
            if (property is null)
            {
                return null;
            }
        }
        return property;
    }

    /// <summary>
    /// An array gives its element type. Otherwise the type itself, or any IEnumerable&lt;T&gt; it
    /// implements, gives T, so ObservableCollection&lt;Item&gt; gives Item. A collection with only
    /// the non-generic interface gives null.
    /// </summary>
    private static Type? ElementType(Type collection) =>
        collection.IsArray
            ? collection.GetElementType()
            : new[] { collection }.Concat(collection.GetInterfaces())
                .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                ?.GetGenericArguments()[0];

    /// <summary>
    /// Reads the type definitions straight from the assembly file without loading any type, and
    /// returns the names of every method of the matching type, private ones included, compared
    /// ordinally.
    /// </summary>
    private static HashSet<string> ReadMethodNames(string assemblyPath, string typeNamespace, string typeName)
    {
        using var stream = File.OpenRead(assemblyPath);
        using var reader = new PEReader(stream);
        var metadata = reader.GetMetadataReader();
        return metadata.TypeDefinitions
            .Select(metadata.GetTypeDefinition)
            .Where(type => metadata.GetString(type.Name) == typeName && metadata.GetString(type.Namespace) == typeNamespace)
            .SelectMany(type => type.GetMethods())
            .Select(handle => metadata.GetString(metadata.GetMethodDefinition(handle).Name))
            .ToHashSet(StringComparer.Ordinal);
    }
}
