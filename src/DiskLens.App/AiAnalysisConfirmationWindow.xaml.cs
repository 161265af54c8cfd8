/*
 * A modal dialog previews the items about to be sent for AI analysis. It shows summary counts, a
 * cost note and a confirm button whose text depends on whether any item needs the model and
 * whether a provider is configured. The constructor merges the theme, binds the window to itself,
 * caps its size and fills the list. ApplyFilter rebuilds the visible rows whenever the search, the
 * type filter or the language changes, without touching Preview.Items. Confirm closes the dialog
 * with a true result.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DiskLens.App.Models;
using DiskLens.Core.Models;
using DiskLens.App.Localization;

namespace DiskLens.App;

public partial class AiAnalysisConfirmationWindow : Window
{
    public AiAnalysisSubmissionPreview Preview { get; }
    public string SummaryText => L.F($"候选共 {Preview.TotalCandidateCount} 项 · 需要 AI {Preview.Items.Count} 项 · 本地历史 {Preview.LocalCacheCount} 项 · 云端经验 {Preview.SharedExperienceCount} 项 · 读取不完整 {Preview.UnreadableCount} 项");
    /// <summary>
    /// Three cases: no item needs the model, a provider is configured (so a budget and cost warning
    /// applies), or none is configured (so the user is told to configure before submitting).
    /// </summary>
    public string BudgetNote => Preview.Items.Count == 0
        ? L.T("本次没有需要调用模型的项目。")
        : Preview.ProviderConfigured
            ? L.T("实际提交受 Token 预算限制；API 调用可能产生费用。")
            : L.T("尚未配置 AI 服务。以上项目仍需分析，点击配置后再提交；本次尚未调用模型。");
    /// <summary>
    /// Follows the same three cases as BudgetNote, so the button label always matches the note
    /// shown above it.
    /// </summary>
    public string ConfirmButtonText => Preview.Items.Count == 0
        ? L.T("完成")
        : Preview.ProviderConfigured
            ? L.T("确认并开始")
            : L.T("配置 AI 服务");

    public AiAnalysisConfirmationWindow(AiAnalysisSubmissionPreview preview, string themeId)
    {
        Preview = preview;
        // Merged before InitializeComponent so the theme resources the XAML refers to can be
        // resolved while the markup loads.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/DiskLens.App;component/{ThemeCatalog.GetDictionaryPath(themeId)}") });
        InitializeComponent();
        WindowLanguage.Attach(this);
        WindowLanguage.Register(this, () => OnLanguageChanged(this, new PropertyChangedEventArgs("Language")));
        DataContext = this;
        // Work area minus a 32-pixel margin, with a floor of 480 by 460; a 400-pixel-high work
        // area still gives MaxHeight 480.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 32);
        MaxWidth = Math.Max(460, SystemParameters.WorkArea.Width - 32);
        // Owner size is read once the window has loaded; Math.Min only ever tightens the work-area
        // cap.
        Loaded += (_, _) =>
        {
            if (Owner is not null)
            {
                MaxHeight = Math.Min(MaxHeight, Math.Max(480, Owner.ActualHeight - 32));
                MaxWidth = Math.Min(MaxWidth, Math.Max(460, Owner.ActualWidth - 32));
            }
        };
        ApplyFilter();
    }

    private void OnLanguageChanged(object sender, PropertyChangedEventArgs e)
    {
        ApplyFilter();
    }
    private void Filter_OnChanged(object sender, RoutedEventArgs e)
    {
        // Filter events can fire while InitializeComponent is still creating controls, when
        // SearchBox or TypeFilter may not exist yet.
        if (IsInitialized)
        {
            ApplyFilter();
        }
    }

    private void ApplyFilter()
    {
        var search = SearchBox.Text.Trim();
        // TypeFilter index 1 keeps directories, 2 keeps files and any other index keeps all. The
        // search matches path or name, ignoring case, and a blank search keeps every item.
        var rows = Preview.Items
            .Where(item => TypeFilter.SelectedIndex switch
            {
                1 => item.IsDirectory,
                2 => !item.IsDirectory,
                _ => true
            })
            .Where(item => search.Length == 0
                           || item.Path.Contains(search, StringComparison.OrdinalIgnoreCase)
                           || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(item => new SubmissionRow(item.Path, item.Name, FormatSize(item.SizeBytes)))
            .ToArray();
        CandidateList.ItemsSource = rows;
        FilterCountText.Text = L.F($"显示 {rows.Length} / {Preview.Items.Count} 项 · 搜索与筛选仅用于查看，不改变提交范围");
        EmptyMessage.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 1,610,612,736 bytes gives "1.5 GB" and 1,048,576 gives "1 MB". There is no KB step, so
    /// 500,000 shows as "500,000 B".
    /// </summary>
    private static string FormatSize(long bytes) => bytes >= 1024L * 1024 * 1024
        ? $"{bytes / 1024d / 1024 / 1024:0.##} GB"
        : bytes >= 1024 * 1024 ? $"{bytes / 1024d / 1024:0.##} MB" : $"{bytes:N0} B";

    private sealed record SubmissionRow(string Path, string Name, string SizeText);

    private void Confirm_OnClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog and hands true back to the
        // caller.
        DialogResult = true;
    }
}
