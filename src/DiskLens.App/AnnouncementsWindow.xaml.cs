/*
 * A window lists announcements held by an AnnouncementStore, shows the selected one in the current
 * language and marks it read. RefreshAsync initializes the store and renders its contents, then
 * refreshes and records one of three status messages depending on the result. The store's Changed
 * event triggers a re-render on the UI thread. Closing the window sets _closed, unsubscribes and
 * cancels _lifetime. Each async path checks _closed after awaiting, and only the cancellation
 * caused by closing is silenced.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DiskLens.App.Localization;
using DiskLens.App.Services;
using DiskLens.App.Models;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App;

public partial class AnnouncementsWindow : Window
{
    private readonly AnnouncementStore _store;
    /// <summary>
    /// Its token goes to every store call, so pending loads and read-marks are cancelled when the
    /// window closes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _closed;
    private bool _busy;
    /// <summary>
    /// Set while Render replaces ItemsSource and the selection, so the selection handler ignores
    /// those programmatic changes.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Holds the source text rather than the shown text, so every Render, including the one
    /// registered for language changes, rebuilds the status.
    /// </summary>
    private string _statusKey = "正在加载公告…";
    internal AnnouncementsWindow(AnnouncementStore store, string themeId)
    {
        _store = store;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/DiskLens.App;component/{ThemeCatalog.GetDictionaryPath(themeId)}") });
        InitializeComponent();
        WindowLanguage.Attach(this);
        WindowLanguage.Register(this, Render);
        MaxWidth = Math.Max(650, SystemParameters.WorkArea.Width - 24);
        MaxHeight = Math.Max(420, SystemParameters.WorkArea.Height - 24);
        _store.Changed += Store_OnChanged;
        // Unsubscribing stops the long-lived store from calling into a closed window.
        Closed += (_, _) => { _closed = true; _store.Changed -= Store_OnChanged; _lifetime.Cancel(); };
    }
    private async void Window_OnLoaded(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void Refresh_OnClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // Blocks a second refresh from Loaded or a click while one is still running.
        if (_busy || _closed) return;
        _busy = true; _statusKey = "正在加载公告…"; RefreshAnnouncementsButton.IsEnabled = false; Render();
        // Any exception other than cancellation of _lifetime propagates to the async void
        // handlers. The finally re-enables the button only if the window is still open.
        try
        {
            await _store.InitializeAsync(_lifetime.Token);
            if (_closed) return;
            // Shows what the store holds after initialization before the slower refresh finishes.
            Render();
            var result = await _store.RefreshAsync(_lifetime.Token);
            if (_closed) return;
            // Success, failure with older content still available, or failure with nothing to
            // show.
            _statusKey = result.Succeeded ? "公告已更新。" : result.HasCachedContent ? "暂时无法更新公告，当前显示上次保存的内容。请稍后刷新。" : "暂时无法加载公告，请检查网络后点击刷新。";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        finally { _busy = false; if (!_closed) { RefreshAnnouncementsButton.IsEnabled = true; Render(); } }
    }

    private void Store_OnChanged(object? sender, EventArgs e)
    {
        if (_closed) return;
        // Changed may arrive off the UI thread; the queued render checks _closed again because the
        // window can close before it runs.
        if (Dispatcher.CheckAccess()) Render();
        else _ = Dispatcher.InvokeAsync(() => { if (!_closed) Render(); });
    }

    private void Render()
    {
        if (_closed) return;
        // Rows are new record instances on each render, so the selection is restored by Id. It
        // falls back to the first row, or to none when the feed is empty.
        var selectedId = (AnnouncementList.SelectedItem as AnnouncementRow)?.Item.Id;
        _rendering = true;
        try
        {
            StatusText.Text = L.T(_statusKey);
            var rows = _store.Feed.Items.Select(item => new AnnouncementRow(item)).ToArray();
            AnnouncementList.ItemsSource = rows;
            AnnouncementList.SelectedItem = rows.FirstOrDefault(row => row.Item.Id == selectedId) ?? rows.FirstOrDefault();
            RenderSelected();
        }
        finally { _rendering = false; }
        // Fired without awaiting, after _rendering is cleared, so Render stays synchronous and the
        // row it selects is marked read.
        if (AnnouncementList.SelectedItem is AnnouncementRow selected) _ = MarkReadAsync(selected.Item);
    }

    private async void AnnouncementList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_rendering || _closed) return;
        RenderSelected();
        if (AnnouncementList.SelectedItem is AnnouncementRow selected)
        {
            await MarkReadAsync(selected.Item);
        }
    }

    private void RenderSelected()
    {
        var row = AnnouncementList.SelectedItem as AnnouncementRow;
        EmptyText.Visibility = row is null ? Visibility.Visible : Visibility.Collapsed;
        AnnouncementTitle.Text = row?.Title ?? "";
        AnnouncementDate.Text = row?.Date ?? "";
        // The English body is used only in English mode when BodyEn is not blank; otherwise BodyZh
        // is used, the same rule Title follows.
        AnnouncementBody.Text = row is null ? "" : L.IsEnglish && !string.IsNullOrWhiteSpace(row.Item.BodyEn) ? row.Item.BodyEn : row.Item.BodyZh;
    }

    private async Task MarkReadAsync(SharedAnnouncement item)
    {
        try { await _store.MarkReadAsync(item, _lifetime.Token); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    private sealed record AnnouncementRow(SharedAnnouncement Item)
    {
        public string Title => L.IsEnglish && !string.IsNullOrWhiteSpace(Item.TitleEn) ? Item.TitleEn : Item.TitleZh;
        /// <summary>
        /// PublishedAt is converted to local time before formatting.
        /// </summary>
        public string Date => L.F($"发布于 {Item.PublishedAt.ToLocalTime():yyyy-MM-dd HH:mm}");
    }
}
