/*
 * A theme-styled dialog that turns off shared knowledge for the current user by running the
 * runtime's disable call off the UI thread. The click handler keeps the current status as an
 * untranslated localization key, so the language callback can re-translate the status and button
 * labels. _busy blocks both re-entry and closing while the call runs, and _disabledLocally records
 * whether it succeeded.
 */
using System.ComponentModel;
using System.Windows;
using DiskLens.App.Localization;
using DiskLens.App.Services.SharedKnowledge;

namespace DiskLens.App;

public partial class SharedKnowledgeDisableWindow : Window
{
    private readonly SharedKnowledgeRuntime _runtime;
    /// <summary>
    /// While true, Closing is cancelled and a second click returns at once.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Holds the key rather than the translated text so L.T can be re-run on a language change; it
    /// stays null until the first click.
    /// </summary>
    private string? _statusKey;
    private bool _disabledLocally;

    public SharedKnowledgeDisableWindow(SharedKnowledgeRuntime runtime, string themeId)
    {
        _runtime = runtime;
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/DiskLens.App;component/" + Models.ThemeCatalog.GetDictionaryPath(themeId))
        });
        InitializeComponent();
        WindowLanguage.Attach(this);
        WindowLanguage.Register(this, () => OnLanguageChanged(this, new PropertyChangedEventArgs("Language")));
        // The width is capped at the work-area width minus 24, but never below 320; for example, a
        // 1920 work area gives 1896.
        MaxWidth = Math.Max(320, SystemParameters.WorkArea.Width - 24);
        Closing += (_, e) => e.Cancel = _busy;
        Closed += (_, _) => _closed = true;
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_statusKey != null)
        {
            StatusText.Text = L.T(_statusKey);
        }

        if (_disabledLocally)
        {
            KeepEnabledButton.Content = L.T("知道了");
        }

        // Mirrors the labels Disable_OnClick last set; before any click, the buttons keep their
        // XAML content.
        if (_busy)
        {
            DisableSharingButton.Content = L.T("正在关闭…");
        }
        else if (_statusKey != null && !_disabledLocally)
        {
            DisableSharingButton.Content = L.T("重试关闭");
        }
    }

    private void KeepEnabled_OnClick(object sender, RoutedEventArgs e) => Close();

    private async void Disable_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        DisableSharingButton.Content = L.T("正在关闭…");
        _statusKey = "正在停用 HTTP 和 MCP 共享通道…";
        StatusText.Text = L.T(_statusKey);
        // The await resumes on the UI thread, so the controls below can be updated directly.
        var disabled = await Task.Run(_runtime.DisableForCurrentUserNow);
        _busy = false;
        _disabledLocally = disabled;
        _statusKey = disabled
            ? "共享已在本机关闭；网络恢复或系统更新后会重新检查。"
            : "本机共享设置已关闭，但这次没有把运行中的服务完全停下来。请重新打开 DiskLens 再试一次。";
        StatusText.Text = L.T(_statusKey);
        KeepEnabledButton.Content = disabled ? L.T("知道了") : L.T("暂时不管");
        DisableSharingButton.Content = L.T(disabled ? "已关闭共享" : "重试关闭");
        // Only success disables the button; a failure leaves retry available.
        DisableSharingButton.IsEnabled = !disabled;
    }
}
