/*
 * Keeps each window's language in step with L.Current. The first Attach or Register creates a
 * Subscription, which sets the window's XmlLanguage and weakly listens for Language changes. On a
 * change it works on the window's dispatcher: it resets the language, walks the logical and visual
 * trees forcing text bindings to re-read, then runs the registered callbacks. The
 * ConditionalWeakTable does not keep windows alive, and Closed drops the handler and the
 * callbacks.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using LogicalTreeHelper = System.Windows.LogicalTreeHelper;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DiskLens.App.Localization;

/// <summary>
/// 窗口重新初始化所有已绑定文本，并执行补充刷新，不依赖 WPF 目标更新标志。
/// </summary>
public static class WindowLanguage
{
    private sealed class Subscription
    {
        private readonly Window _window;
        private bool _closed;
        public List<Action> Callbacks { get; } = [];

        public Subscription(Window window)
        {
            _window = window;
            window.Language = XmlLanguage.GetLanguage(L.IsEnglish ? "en-US" : "zh-CN");
            PropertyChangedEventManager.AddHandler(L.Current, Changed, nameof(L.Current.Language));
            window.Closed += (_, _) => { _closed = true; Callbacks.Clear(); PropertyChangedEventManager.RemoveHandler(L.Current, Changed, nameof(L.Current.Language)); };
        }

        private void Changed(object? sender, PropertyChangedEventArgs args)
        {
            // The flag is checked again inside the queued action, because the window can close
            // between queueing and running.
            if (_closed) return;
            LanguageThread.Run(_window.Dispatcher, () =>
            {
                if (_closed) return;
                _window.Language = XmlLanguage.GetLanguage(L.IsEnglish ? "en-US" : "zh-CN");
                Refresh(_window, []);
                // Iterating a snapshot keeps enumeration intact if a callback registers another
                // one or closes the window, which clears the list.
                foreach (var callback in Callbacks.ToArray()) callback();
            });
        }

        private static void Refresh(DependencyObject obj, HashSet<DependencyObject> visited)
        {
            // The visited set stops nodes that are reachable through both the logical and visual
            // trees from being refreshed twice.
            if (!visited.Add(obj)) return;
            void RefreshBinding(DependencyProperty property)
            {
                // Both kinds of expression are tried; a property holds at most one of them, so the
                // other lookup returns null.
                BindingOperations.GetMultiBindingExpression(obj, property)?.UpdateTarget();
                BindingOperations.GetBindingExpression(obj, property)?.UpdateTarget();
            }

            if (obj is TextBlock) RefreshBinding(TextBlock.TextProperty);
            if (obj is Run) RefreshBinding(Run.TextProperty);
            if (obj is ContentControl) RefreshBinding(ContentControl.ContentProperty);
            if (obj is HeaderedContentControl) RefreshBinding(HeaderedContentControl.HeaderProperty);
            if (obj is Window) RefreshBinding(Window.TitleProperty);
            if (obj is FrameworkElement) RefreshBinding(FrameworkElement.ToolTipProperty);

            if (obj is FrameworkElement element)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>()) Refresh(child, visited);
                element.InvalidateVisual();
            }
            // Visual children are walked as well, which reaches template-generated parts that are
            // absent from the logical tree.
            if (obj is Visual or Visual3D)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) Refresh(VisualTreeHelper.GetChild(obj, i), visited);
        }
    }

    private static readonly ConditionalWeakTable<Window, Subscription> Subscriptions = new();

    /// <summary>
    /// GetValue creates a subscription only once per window; later calls reuse it.
    /// </summary>
    public static void Attach(Window window) => Subscriptions.GetValue(window, w => new Subscription(w));

    public static void Register(Window window, Action refresh) =>
        Subscriptions.GetValue(window, static w => new Subscription(w)).Callbacks.Add(refresh);
}
