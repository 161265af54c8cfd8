/*
 * Markup extensions and converters that make XAML text follow the current language. TextExtension
 * binds a fixed key to the indexer of L.Current. BindExtension pairs a data binding with a binding
 * to L.Current.Language inside a MultiBinding, so its converter reruns on every language switch
 * and then translates, formats or names a node. LanguageThread runs callbacks on a given
 * dispatcher, setting the culture first.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DiskLens.App.Localization;

/// <summary>
/// 在调度器线程上套用当前语言的区域设置后执行操作；调度器关闭时静默丢弃。
/// </summary>
internal static class LanguageThread
{
    public static void Run(Dispatcher dispatcher, Action action)
    {
        // If the dispatcher is shutting down or its thread has died, the action is silently
        // dropped.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished || !dispatcher.Thread.IsAlive)
        {
            return;
        }

        // On the owning thread the action runs synchronously. From any other thread it is queued
        // at DataBind priority.
        if (dispatcher.CheckAccess())
        {
            Sync();
        }
        else
        {
            // Shutdown is checked again when the queued item runs, because it may begin after
            // queueing. The catch swallows an InvalidOperationException only during shutdown; any
            // other one propagates.
            try { dispatcher.BeginInvoke((Action)(() => { if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished) Sync(); }), DispatcherPriority.DataBind); }
            catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) { }
        }

        void Sync()
        {
            // Both cultures are set on the dispatcher thread before the action runs. This way
            // culture-dependent formatting inside it matches the language: en-US for English,
            // zh-CN otherwise.
            var culture = CultureInfo.GetCultureInfo(L.IsEnglish ? "en-US" : "zh-CN");
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            action();
        }
    }
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class TextExtension : MarkupExtension
{
    public TextExtension() { }

    public TextExtension(string source) => Source = source;

    [ConstructorArgument("source")]
    public string Source { get; set; } = "";

    /// <summary>
    /// For example, Source="Settings" becomes a one-way Binding with the path "[Settings]" on
    /// L.Current, and its expression is returned for the target.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Source}]")
        {
            Source = L.Current,
            Mode = BindingMode.OneWay
        }.ProvideValue(serviceProvider);
}

public sealed class LocalizedTextConverter : IMultiValueConverter, IValueConverter
{
    public static LocalizedTextConverter Instance { get; } = new();

    /// <summary>
    /// Only the first value is used. UnsetValue becomes "", a string is translated through L.T,
    /// null becomes "", and other values pass through unchanged.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var value = values.Length is 0 ? null : values[0];
        return value == DependencyProperty.UnsetValue ? "" : value is string source ? L.T(source) : value ?? "";
    }

    /// <summary>
    /// Returns DoNothing for each target, so nothing is written back.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string source ? L.T(source) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// <see cref="BindExtension"/> 用于动态文本的本地化绑定。它在源绑定旁追加
/// <see cref="L.Current"/> 的 Language 绑定，语言切换时重新计算显示文本。
/// </summary>
/// <example>
/// Text="{l:Bind Title}"
/// </example>
public sealed class BindExtension : MarkupExtension
{
    [ConstructorArgument("path")]
    public string Path { get; set; }

    public BindExtension() : this("") { }

    public BindExtension(string path) => Path = path;

    public string ElementName { get; set; }
    public object Source { get; set; }
    public string Format { get; set; }
    public bool NodeName { get; set; }
    public RelativeSource RelativeSource { get; set; }
    public object FallbackValue { get; set; }
    public object TargetNullValue { get; set; }

    /// <summary>
    /// Only the optional settings that are non-null are copied, so Binding keeps its own defaults
    /// for the rest.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var binding = new Binding(Path);
        if (ElementName is not null) binding.ElementName = ElementName;
        if (Source is not null) binding.Source = Source;
        if (RelativeSource is not null) binding.RelativeSource = RelativeSource;
        if (FallbackValue is not null) binding.FallbackValue = FallbackValue;
        if (TargetNullValue is not null) binding.TargetNullValue = TargetNullValue;

        // NodeName takes precedence over Format. Without either, plain translation through
        // LocalizedTextConverter is used.
        var multi = new MultiBinding
        {
            Converter = NodeName ? new NodeConverter() : Format is null ? LocalizedTextConverter.Instance : new FormatConverter(Format),
            Mode = BindingMode.OneWay
        };
        multi.Bindings.Add(binding);
        // Every converter ignores this value; it exists only to make the MultiBinding re-evaluate
        // when Language changes.
        multi.Bindings.Add(new Binding(nameof(L.Language)) { Source = L.Current });
        return multi.ProvideValue(serviceProvider);
    }

    private sealed class NodeConverter : IMultiValueConverter
    {
        /// <summary>
        /// A value that is not a FileSystemNode is passed to L.NodeName as null.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => L.NodeName(values[0] as DiskLens.Core.Models.FileSystemNode);
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
    private sealed class FormatConverter(string format) : IMultiValueConverter
    {
        /// <summary>
        /// The format string is translated first and then applied. If L.T returns "{0} items" for
        /// the key, a value of 3 gives "3 items".
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => string.Format(culture, L.T(format), values[0]);
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
