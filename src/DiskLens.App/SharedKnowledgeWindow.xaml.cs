using System.IO;
using System.Windows;
using DiskLens.App.Localization;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.Networking;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App;

/// <summary>
/// Asks for consent to share: the agreement, whether past analyses may be shared, and folders to
/// keep out, with a preview of what would be shared. Enabling registers this installation when
/// needed, records consent with the service, saves it locally and optionally imports history.
/// </summary>
public partial class SharedKnowledgeWindow : Window
{
    private readonly SharedKnowledgeRuntime _runtime;
    private readonly Func<IReadOnlyList<string>, Task<IReadOnlyList<string>>>? _preview;
    private readonly Func<Task<SharedContributionReceipt>>? _importHistory;
    private readonly bool _fromRecommendation;
    private string? _statusKey;
    private int? _previewCount;
    private bool _busy;

    public SharedKnowledgeWindow(
        SharedKnowledgeRuntime runtime,
        string themeId,
        Func<IReadOnlyList<string>, Task<IReadOnlyList<string>>>? preview,
        Func<Task<SharedContributionReceipt>>? importHistory,
        bool fromRecommendation)
    {
        _runtime = runtime;
        _preview = preview;
        _importHistory = importHistory;
        _fromRecommendation = fromRecommendation;
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/DiskLens.App;component/" + Models.ThemeCatalog.GetDictionaryPath(themeId))
        });
        InitializeComponent();
        WindowLanguage.Attach(this);
        WindowLanguage.Register(this, Render);
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 24);
        PreviewButton.IsEnabled = preview is not null;
        ShareHistoryCheckBox.IsEnabled = importHistory is not null;
        Closing += (_, e) => e.Cancel = _busy;
        // Earlier exclusions are shown again, since enabling saves what the box holds.
        Loaded += async (_, _) => ExclusionsBox.Text = string.Join(Environment.NewLine, (await runtime.Settings.LoadAsync()).ExcludedPaths ?? []);
        Render();
    }

    private void Render()
    {
        Title = L.T("文件用途经验共享");
        HeadlineText.Text = L.T(_fromRecommendation ? "推荐开启文件用途经验共享" : "文件用途经验共享");
        IntroText.Text = L.T("开启后，扫描到的文件夹会先在云端经验库中匹配用途；您自己的 AI 分析结论会以匿名指纹上传，帮助其他用户。");
        AgreementText.Text = L.T("上传内容只有匿名的路径类别、用途和处理建议，不含文件名、用户名或文件内容。您可以随时关闭共享。");
        AgreeCheckBox.Content = L.T("我已阅读并同意共享协议");
        ShareHistoryCheckBox.Content = L.T("同时共享本机已有的分析记录");
        ExclusionsLabel.Text = L.T("不共享的文件夹（每行一个完整路径）：");
        PreviewButton.Content = L.T("预览共享范围");
        PreviewSummary.Text = _previewCount is { } count ? L.F($"将共享 {count} 个项目。") : string.Empty;
        CancelButton.Content = L.T(_fromRecommendation ? "以后再说" : "取消");
        EnableButton.Content = L.T(_busy ? "正在开启…" : "开启共享");
        StatusText.Text = _statusKey is null ? string.Empty : L.T(_statusKey);
    }

    private IReadOnlyList<string> Exclusions() => ExclusionsBox.Text
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private void Agree_OnChanged(object sender, RoutedEventArgs e) => EnableButton.IsEnabled = !_busy && AgreeCheckBox.IsChecked == true;

    private void Cancel_OnClick(object sender, RoutedEventArgs e) => Close();

    private async void Preview_OnClick(object sender, RoutedEventArgs e)
    {
        if (_preview is null || _busy) return;
        var exclusions = Exclusions();
        if (exclusions.Any(path => !Path.IsPathFullyQualified(path)))
        {
            SetStatus("不共享的文件夹必须是完整路径。");
            return;
        }
        PreviewButton.IsEnabled = false;
        try
        {
            var paths = await _preview(exclusions);
            _previewCount = paths.Count;
            PreviewList.ItemsSource = paths;
            PreviewList.Visibility = paths.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SetStatus(null);
        }
        catch (Exception)
        {
            SetStatus("暂时无法预览共享范围，请稍后重试。");
        }
        finally { PreviewButton.IsEnabled = true; }
    }

    private async void Enable_OnClick(object sender, RoutedEventArgs e)
    {
        if (_busy || AgreeCheckBox.IsChecked != true) return;
        var exclusions = Exclusions();
        if (exclusions.Count > 500 || exclusions.Any(path => !Path.IsPathFullyQualified(path)))
        {
            SetStatus("不共享的文件夹必须是完整路径，最多 500 个。");
            return;
        }
        if (NetworkFailureClassifier.IsNetworkUnavailable(_runtime.Endpoint.AbsoluteUri, _runtime.NetworkAvailability))
        {
            SetStatus("未联网，请联网后重试");
            return;
        }
        var shareHistory = ShareHistoryCheckBox.IsChecked == true && _importHistory is not null;
        _busy = true;
        EnableButton.IsEnabled = false;
        SetStatus("正在登记并保存共享设置…");
        var enabled = false;
        try
        {
            await EnableAsync(shareHistory, exclusions);
            enabled = true;
            SetStatus(null);
            if (shareHistory)
            {
                SetStatus("正在共享已有的分析记录…");
                var receipt = await _importHistory!();
                SetStatus(receipt.NetworkUnavailable ? "共享已开启；未联网，已有记录会在联网后上传。" : null);
            }
        }
        catch (SharedExperienceException exception) when (exception.Code == SharedErrorCode.NewContributorsPaused)
        {
            SetStatus("公共合作登记已在服务器端暂停；您的本机设置未被修改。");
        }
        catch (Exception exception) when (NetworkFailureClassifier.IsOffline(exception, _runtime.NetworkAvailability))
        {
            SetStatus("未联网，请联网后重试");
        }
        catch (Exception)
        {
            SetStatus(enabled ? "共享已开启，但已有记录暂时未能共享，请稍后重试。" : "暂时无法开启共享，请稍后重试。");
        }
        finally
        {
            _busy = false;
            EnableButton.IsEnabled = !enabled && AgreeCheckBox.IsChecked == true;
            Render();
        }
        if (!enabled || !IsLoaded) return;
        // A problem with the history import is shown before the window closes.
        if (_statusKey is { } problem)
            LocalizedMessageBox.Show(this, problem, "文件用途经验共享", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    private async Task EnableAsync(bool shareHistory, IReadOnlyList<string> exclusions)
    {
        var preferences = await _runtime.Settings.LoadAsync();
        var client = _runtime.Client;
        var installation = preferences.Installation ?? await client.RegisterAsync();
        SharedConsentState current;
        try
        {
            current = await client.GetConsentAsync(installation);
        }
        catch (SharedExperienceException exception) when (exception.Code == SharedErrorCode.InstallationInvalid)
        {
            // The service no longer knows this installation, so a new one replaces it.
            installation = await client.RegisterAsync();
            current = await client.GetConsentAsync(installation);
        }
        var consent = await client.UpdateConsentAsync(installation, new SharedConsentUpdate(
            current.Epoch, true, SharedConsentSnapshot.CurrentAgreementVersion, shareHistory, current.PolicyRevision));
        await _runtime.Settings.SaveAsync(preferences with
        {
            Enabled = consent.Enabled,
            AgreementVersion = SharedConsentSnapshot.CurrentAgreementVersion,
            ShareHistory = consent.ShareHistory,
            EnabledAt = DateTimeOffset.UtcNow,
            Epoch = consent.Epoch,
            PolicyRevision = consent.PolicyRevision ?? string.Empty,
            ExcludedPaths = exclusions.ToArray(),
            Installation = installation with { Epoch = consent.Epoch }
        });
    }

    private void SetStatus(string? key)
    {
        _statusKey = key;
        Render();
    }
}
