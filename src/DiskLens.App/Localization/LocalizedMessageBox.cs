/*
 * Builds a modal WPF window in place of MessageBox.Show. It passes the caption and message through
 * L.T and labels the buttons in Chinese or English. A button click stores its result in a captured
 * local and closes the dialog. A callback registered with WindowLanguage rewrites the title, text
 * and button labels if the language switches while the dialog is open. The owner's resources are
 * merged in, so theme brushes resolve.
 */
using System.Windows;
using System.Windows.Controls;

namespace DiskLens.App.Localization;

/// <summary>
/// 所有弹窗的标准入口：窗口自身刷新语言键，不依赖父窗口是否存活或是否仍在刷新。
/// </summary>
public static class LocalizedMessageBox
{
    /// <summary>
    /// The owner defaults to the application's main window, which can be null; in that case the
    /// dialog centres on the screen.
    /// </summary>
    public static MessageBoxResult Show(string message, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(Application.Current?.MainWindow, message, caption, buttons, image, defaultResult);

    public static MessageBoxResult Show(Window? owner, string message, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // This is the result when no button is clicked, for example when the title bar close box
        // is used. It is No for YesNo, OK for OK, and Cancel otherwise.
        var result = buttons is MessageBoxButton.YesNo
            ? MessageBoxResult.No
            : buttons is MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        var dialog = new Window
        {
            Title = L.T(caption),
            MinWidth = 400,
            MaxWidth = 620,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontSize = 13
        };
        // Only a visible owner is assigned, because WPF throws when Owner is set to a window that
        // is not shown.
        if (owner is not null && owner.IsVisible) dialog.Owner = owner;
        // The owner's resources are merged even when it is hidden, so the brush keys below resolve
        // against its theme.
        if (owner is not null) dialog.Resources.MergedDictionaries.Add(owner.Resources);
        dialog.SetResourceReference(Control.BackgroundProperty, "CardBackgroundBrush");

        var panel = new StackPanel { Margin = new Thickness(24) };
        var text = new TextBlock
        {
            Text = L.T(message),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 550,
            Margin = new Thickness(0, 0, 0, 24)
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        panel.Children.Add(text);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var labels = new List<(Button Button, string Zh, string En)>();
        // Each button's zh/en pair is kept in labels so the language callback can relabel it
        // later.
        void Button(string zh, string en, MessageBoxResult choice, bool isDefault = false, bool isCancel = false)
        {
            var item = new Button { Content = L.IsEnglish ? en : zh, MinWidth = 86, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
            // Setting DialogResult closes the modal window and makes ShowDialog return.
            item.Click += (_, _) => { result = choice; dialog.DialogResult = true; };
            labels.Add((item, zh, en));
            row.Children.Add(item);
        }
        if (buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel)
        {
            Button("是", "Yes", MessageBoxResult.Yes, defaultResult == MessageBoxResult.Yes);
            // No becomes the default button unless Yes was requested. In YesNo it also answers
            // Escape, which matches the fallback result of No.
            Button("否", "No", MessageBoxResult.No, defaultResult != MessageBoxResult.Yes, buttons == MessageBoxButton.YesNo);
            if (buttons == MessageBoxButton.YesNoCancel) Button("取消", "Cancel", MessageBoxResult.Cancel, isCancel: true);
        }
        else
        {
            // OK is always the default button. In OK-only mode it is also the cancel button, so
            // Escape closes with OK.
            Button("确定", "OK", MessageBoxResult.OK, true, buttons == MessageBoxButton.OK);
            if (buttons == MessageBoxButton.OKCancel) Button("取消", "Cancel", MessageBoxResult.Cancel, isCancel: true);
        }
        panel.Children.Add(row);
        dialog.Content = panel;
        // This is registered before ShowDialog, which blocks until the dialog closes.
        WindowLanguage.Register(dialog, () =>
        {
            dialog.Title = L.T(caption);
            text.Text = L.T(message);
            foreach (var item in labels) item.Button.Content = L.IsEnglish ? item.En : item.Zh;
        });
        dialog.ShowDialog();
        return result;
    }
}
