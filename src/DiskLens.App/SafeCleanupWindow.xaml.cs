/*
 * Drives a cleanup dialog that scans the current user's rebuildable files through
 * SafeCleanupService, builds every result row in code, and then acts only on the groups and custom
 * entries ticked in the snapshot on screen. ScanAsync fills _scan and the two check-box maps, and
 * UpdateSelection derives counts, totals and button states from those maps. Clean_OnClick turns
 * the ticks into a CleanupPlan, asks for a mode in Confirm, runs ExecuteAsync with progress and
 * shows the outcome through PresentResult. _activity, _removingCustomItem and _scan act as a gate:
 * a scan, a clean or a list removal starts only when no other is running, and a clean also needs a
 * scan result. Closing the window during a clean becomes a stop request instead.
 */
using System.IO;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SafeCleanup;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WpfMessageBox = System.Windows.MessageBox;

namespace DiskLens.App;

/// <summary>
/// 安全清理窗口：只读检查用户可重建文件，之后只执行用户对已展示快照的明确选择。
/// </summary>
public partial class SafeCleanupWindow : Window
{
    /// <summary>
    /// Performs scanning, executing and the custom-list store for this window; it is shared by the
    /// caller and not created here.
    /// </summary>
    private readonly SafeCleanupService _service;
    private readonly ExplorerFileLocationService _locations = new();
    /// <summary>
    /// Pairs each available group with its check box. Unavailable groups never get an entry, so
    /// this list's count is the number of selectable groups.
    /// </summary>
    private readonly List<(CleanupGroup Group, System.Windows.Controls.CheckBox Selection)> _selections = [];
    /// <summary>
    /// Maps each available custom entry to its check box. Entries with any other status have no box
    /// and cannot be selected.
    /// </summary>
    private readonly Dictionary<CustomCleanupEntry, System.Windows.Controls.CheckBox> _customSelections = [];
    /// <summary>
    /// Non-null while a scan or a clean runs, and it is that operation's token source. Its presence
    /// is the busy check used by every entry point.
    /// </summary>
    private CancellationTokenSource? _activity;
    /// <summary>
    /// Holds the snapshot the rows were built from. It is null while scanning and after a clean
    /// starts, which hides Select All and blocks cleaning until the next scan.
    /// </summary>
    private CleanupScan? _scan;
    /// <summary>
    /// Set only during a clean, so that OnClosing can tell a clean, which must stop first, from a
    /// scan, which may simply be cancelled.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// Once set, async continuations stop touching the UI, because the window is already closing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Suppresses the per-box UpdateSelection calls while Select All changes many boxes at once, so
    /// the summary is computed once afterwards.
    /// </summary>
    private bool _updatingSelections;
    private bool _removingCustomItem;

    /// <summary>
    /// Raised after a clean with the paths the service reports as affected, so the owner can react
    /// to them. It is not raised when that list is empty.
    /// </summary>
    internal event Action<IReadOnlyList<string>>? FilesProcessed;

    internal SafeCleanupWindow(SafeCleanupService service, string theme)
    {
        _service = service;
        // The theme dictionary is merged before InitializeComponent so resources named in the XAML
        // are already present when it loads.
        Resources.MergedDictionaries.Add(new(){Source=new Uri($"pack://application:,,,/DiskLens.App;component/{ThemeCatalog.GetDictionaryPath(theme)}")});
        InitializeComponent();
        WindowLanguage.Attach(this);
        // Keeps the window 20 px inside the work area in each direction, so it fits the screen.
        MaxHeight = SystemParameters.WorkArea.Height - 20;
        MaxWidth = SystemParameters.WorkArea.Width - 20;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) => await ScanAsync();

    private async void Refresh_OnClick(object sender, RoutedEventArgs e) => await ScanAsync();

    /// <summary>
    /// Resets all rows and selection maps before awaiting the service, so nothing from an older
    /// snapshot can stay selectable. Any failure ends as a status message instead of propagating.
    /// </summary>
    private async System.Threading.Tasks.Task ScanAsync()
    {
        // A second scan, or a scan during a clean or a list removal, is ignored rather than
        // queued.
        if (_activity is not null || _removingCustomItem) return;
        // The source is disposed when the method ends, and finally clears _activity first, so
        // nothing cancels a disposed source.
        using var activity = new CancellationTokenSource();
        try
        {
            _activity = activity;
            _scan = null;
            _selections.Clear();
            _customSelections.Clear();
            CustomItems.Items.Clear();
            RecommendedItems.Items.Clear();
            OptionalItems.Items.Clear();
            ReviewItems.Items.Clear();
            CustomHeading.Visibility = RecommendedHeading.Visibility = OptionalHeading.Visibility = ReviewHeading.Visibility = Visibility.Collapsed;
            GroupList.Visibility = Visibility.Visible;
            ResultPanel.Visibility = Visibility.Collapsed;
            ScopeText.Text = L.T("检查当前 Windows 用户的临时文件、应用缓存和下载残留。");
            StatusText.Text = L.T("正在检查可清理文件…");
            UpdateSelection();
            SetBusy(true, indeterminate:true);
            var scan = await _service.ScanAsync(activity.Token);
            // The window may have closed during the await. In that case nothing is shown and the
            // result is dropped.
            if (_closed) return;
            _scan = scan;
            if (scan.Volume is not null) ScopeText.Text = L.F($"当前用户 · {scan.Volume} · 本地检查");

            foreach (var item in scan.CustomItems) CustomItems.Items.Add(CreateCustomRow(item));
            CustomHeading.Visibility = scan.CustomItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Sorts each group into one section: unavailable groups go to review, available
            // recommended groups to the recommended list, and the rest to optional. A heading
            // becomes visible only when its section receives a row.
            foreach (var group in scan.Groups)
            {
                var element = CreateGroup(group);
                if (!group.Available) { ReviewHeading.Visibility = Visibility.Visible; ReviewItems.Items.Add(element); }
                else if (group.Rule.Recommended) { RecommendedHeading.Visibility = Visibility.Visible; RecommendedItems.Items.Add(element); }
                else { OptionalHeading.Visibility = Visibility.Visible; OptionalItems.Items.Add(element); }
            }
            // The recycle bin summary, when present, is listed under review as information only,
            // with no check box.
            if (scan.RecycleBin is { } recycleBin) { ReviewHeading.Visibility = Visibility.Visible; ReviewItems.Items.Add(CreateRecycleBinRow(recycleBin)); }

            // Picks one status in priority order: no supported volume, then skipped locations,
            // then an empty string when anything was found, else a nothing-found message. For
            // example, 3 skipped locations with results still shows the skipped notice.
            StatusText.Text = scan.Volume is null
                ? L.T("此功能当前支持本机 NTFS 磁盘上的标准 Windows 用户目录。")
                : scan.SkippedLocations > 0
                    ? L.F($"已检查。跳过 {scan.SkippedLocations:N0} 个无法安全读取的位置。")
                    : scan.Groups.Count > 0 || scan.CustomItems.Count > 0
                        ? string.Empty
                        : L.T("没有找到符合清理规则的文件。");
            // A failure to read the custom list is appended on its own line, so it never replaces
            // the status chosen above.
            if (scan.CustomListReadFailed)
            {
                var notice = L.T("无法读取我的清理清单。请重新检查。");
                StatusText.Text = string.IsNullOrEmpty(StatusText.Text) ? notice : StatusText.Text + Environment.NewLine + notice;
            }
        }
        catch (OperationCanceledException)
        {
            if (!_closed) StatusText.Text = L.T("已停止检查。");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            if (!_closed) StatusText.Text = L.F($"检查未完成：{ex.Message}");
        }
        finally
        {
            _activity = null;
            // Re-enables the controls and recomputes the selection whether the scan succeeded,
            // failed or was stopped.
            if (!_closed) { SetBusy(false); UpdateSelection(); }
        }
    }

    /// <summary>
    /// Builds one card for a group. Available groups get a check box that starts ticked when the
    /// rule is recommended; unavailable groups get a plain bold title and can only be inspected.
    /// </summary>
    private FrameworkElement CreateGroup(CleanupGroup group)
    {
        UIElement header;
        if (group.Available)
        {
            var check = new CheckBox{Content=Label(L.T(group.Rule.Title), "PrimaryTextBrush"),FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center,IsChecked=group.Rule.Recommended};
            check.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
            check.Checked += (_, _) => UpdateSelection();
            check.Unchecked += (_, _) => UpdateSelection();
            _selections.Add((group, check));
            header = check;
        }
        else
        {
            header = Label(L.T(group.Rule.Title), "PrimaryTextBrush");
            ((TextBlock)header).FontWeight = FontWeights.SemiBold;
        }
        var title = new DockPanel();
        // Available groups show their file count and the selectable bytes. Unavailable ones show
        // only the measured bytes, because they have nothing to select.
        var count = Label(group.Available ? L.F($"{group.Files.Count:N0} 个文件 · {FormatBytes(group.SelectedBytes)}") : FormatBytes(group.MeasuredBytes), "PrimaryTextBrush");
        count.Margin = new Thickness(8, 0, 0, 0);
        count.VerticalAlignment = VerticalAlignment.Center;
        // The count is docked right and added before the header, so the header, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(count, System.Windows.Controls.Dock.Right);
        title.Children.Add(count);
        title.Children.Add(header);
        var panel = new StackPanel();
        panel.Children.Add(title);
        var impact = Label(L.T(group.Rule.Impact), "SecondaryTextBrush");
        // 22 px lines the text below up with the check-box label. Rows without a box are not
        // indented.
        var indent = group.Available ? 22 : 0;
        impact.Margin = new Thickness(indent, 4, 0, 4);
        panel.Children.Add(impact);
        // For an available group, MeasuredBytes is shown as extra space that can only be viewed,
        // in addition to the selectable total.
        if (group.Available && group.MeasuredBytes > 0)
        {
            var review = Label(L.F($"另有 {FormatBytes(group.MeasuredBytes)} 仅供查看"), "SecondaryTextBrush");
            review.Margin = new Thickness(indent, 0, 0, 4);
            panel.Children.Add(review);
        }
        var details = new Expander{Header=L.F($"查看位置（{group.Locations.Count:N0} 处）"),Margin=new Thickness(indent,1,0,0)};
        details.SetResourceReference(Control.ForegroundProperty, "SecondaryTextBrush");
        // The location list is built on first expansion only, and the null check stops it from
        // being rebuilt when the expander is reopened.
        details.Expanded += (_, _) =>
        {
            if (details.Content is not null) return;
            var list = new StackPanel();
            foreach (var location in group.Locations)
            {
                // A location is marked view-only when either its rule or the location itself is
                // flagged as review-only.
                var text = Label(location.Rule.ReviewOnly || location.ReviewOnly ? L.F($"{location.Directory}（仅查看）") : location.Directory, "PrimaryTextBrush");
                text.FontSize = 12;
                text.Margin = new Thickness(4, 8, 0, 0);
                list.Children.Add(text);
                var open = new Button{Content=L.T("打开所在位置"),Style=(Style)FindResource("CleanupButton"),FontSize=12,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(4,3,0,4)};
                open.Click += async (_, _) => await OpenDirectoryAsync(location.Directory);
                list.Children.Add(open);
            }
            if (group.Available)
            {
                var filePaths = new Expander{Header=L.T("查看文件路径"),Margin=new Thickness(4,7,0,3)};
                filePaths.SetResourceReference(Control.ForegroundProperty, "SecondaryTextBrush");
                // The file path list is also built lazily, and its height is capped at 200 px so
                // large groups scroll instead of stretching the card.
                filePaths.Expanded += (_, _) =>
                {
                    if (filePaths.Content is not null) return;
                    var pathList = new ListBox{ItemsSource=group.Files.Select(static file=>file.Path).ToArray(),MaxHeight=200,Margin=new Thickness(0,4,0,2),BorderThickness=new Thickness(0),FontSize=12};
                    pathList.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
                    pathList.SetResourceReference(Control.BackgroundProperty, "CardBackgroundBrush");
                    ScrollViewer.SetHorizontalScrollBarVisibility(pathList, ScrollBarVisibility.Auto);
                    filePaths.Content = pathList;
                };
                list.Children.Add(filePaths);
            }
            details.Content = list;
        };
        panel.Children.Add(details);
        return CreateRow(panel);
    }

    /// <summary>
    /// The recycle bin card only reports item count and size and offers a button to open the bin.
    /// </summary>
    private FrameworkElement CreateRecycleBinRow(CleanupRecycleBinSummary bin)
    {
        var row = new StackPanel();
        var summary = Label(L.F($"回收站 · {bin.Files:N0} 项 · {FormatBytes(bin.Bytes)}"), "PrimaryTextBrush");
        summary.FontWeight = FontWeights.SemiBold;
        row.Children.Add(summary);
        var open = new Button
        {
            Content=L.T("打开回收站"),
            Style=(Style)FindResource("CleanupButton"),
            HorizontalAlignment=System.Windows.HorizontalAlignment.Left,
            Margin=new Thickness(0,8,0,2)
        };
        open.Click += OpenRecycleBin_OnClick;
        row.Children.Add(open);
        return CreateRow(row);
    }

    /// <summary>
    /// Builds a card for one custom list entry. Only an Available entry gets a check box, ticked by
    /// default. Every entry, whatever its status, can be removed from the list.
    /// </summary>
    private FrameworkElement CreateCustomRow(CustomCleanupCheck item)
    {
        UIElement header = Label(Path.GetFileName(item.Path), "PrimaryTextBrush");
        ((TextBlock)header).FontWeight = FontWeights.SemiBold;
        if (item.Status == CustomCleanupStatus.Available)
        {
            var check = new CheckBox{Content=header,IsChecked=true,VerticalAlignment=VerticalAlignment.Center};
            // The visible label shows only the last path segment, so screen readers get the full
            // path as the name.
            AutomationProperties.SetName(check, item.Path);
            check.Checked += (_, _) => UpdateSelection();
            check.Unchecked += (_, _) => UpdateSelection();
            // Dictionary.Add throws if an equal entry is already present, so the entries in one
            // scan must be distinct.
            _customSelections.Add(item.Entry, check);
            header = check;
        }
        var content = new StackPanel();
        // The row border is created first so the remove handler can pass the exact element to take
        // out of CustomItems.
        var element = CreateRow(content);
        var remove = new Button{Content=L.T("移出清单"),Style=(Style)FindResource("CleanupButton"),Margin=new Thickness(8,0,0,0),FontSize=12};
        remove.Click += async (_, _) => await RemoveCustomItemAsync(item.Entry, element);
        var title = new DockPanel();
        DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
        title.Children.Add(remove);
        title.Children.Add(header);
        content.Children.Add(title);
        content.Children.Add(Label(item.Path, "SecondaryTextBrush"));
        // Missing and Changed share the "not found" text. An available item shows its kind and
        // size.
        var status = item.Status switch
        {
            CustomCleanupStatus.Missing or CustomCleanupStatus.Changed => L.T("暂未找到"),
            CustomCleanupStatus.TypeChanged => L.T("文件或文件夹类型已变化"),
            CustomCleanupStatus.Unavailable => L.T("此路径或部分内容暂不可清理"),
            _ => L.F($"{CustomType(item)}（{FormatBytes(item.Bytes)}）")
        };
        content.Children.Add(Label(status, "SecondaryTextBrush"));
        return element;
    }

    /// <summary>
    /// Scans, cleaning and Select All wait while the list file is rewritten. The row goes only
    /// once the entry is no longer stored.
    /// </summary>
    private async System.Threading.Tasks.Task RemoveCustomItemAsync(CustomCleanupEntry entry, FrameworkElement row)
    {
        if (_activity is not null || _removingCustomItem) return;
        // Setting the flag and refreshing disables Select All and Clean until the store has been
        // rewritten.
        _removingCustomItem = true;
        UpdateSelection();
        try
        {
            // The store is awaited before the row is touched. If it throws, the row and its check
            // box stay as they were.
            await _service.CustomList.RemoveAsync(entry);
            if (_closed) return;
            CustomItems.Items.Remove(row);
            _customSelections.Remove(entry);
            if (CustomItems.Items.Count == 0) CustomHeading.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            if (!_closed) StatusText.Text = L.T("无法保存清理清单，请重试。");
        }
        finally
        {
            _removingCustomItem = false;
            if (!_closed) UpdateSelection();
        }
    }

    private static string CustomType(CustomCleanupCheck item) =>
        L.T(item.Entry.IsDirectory ? "文件夹" : "文件");

    /// <summary>
    /// Wraps content in the shared card border, with brushes taken from the theme by resource
    /// reference.
    /// </summary>
    private static FrameworkElement CreateRow(FrameworkElement content)
    {
        var border = new Border{Padding=new Thickness(12,10,12,8),Margin=new Thickness(0,0,0,6),CornerRadius=new CornerRadius(7),BorderThickness=new Thickness(1)};
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        border.SetResourceReference(Border.BackgroundProperty, "CardSubtleBackgroundBrush");
        border.Child = content;
        return border;
    }

    /// <summary>
    /// Returns available groups whose box is ticked; the Available test repeats the rule that only
    /// such groups have boxes.
    /// </summary>
    private CleanupGroup[] SelectedGroups() => _selections.Where(item=>item.Selection.IsChecked == true && item.Group.Available).Select(item=>item.Group).ToArray();
    /// <summary>
    /// Collects ticked custom paths case-insensitively, so two entries that differ only in letter
    /// case count once.
    /// </summary>
    private HashSet<string> SelectedCustomPaths() => _customSelections.Where(item => item.Value.IsChecked == true).Select(item => item.Key.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private void SelectAll_OnClick(object sender, RoutedEventArgs e)
    {
        if (_activity is not null || _removingCustomItem || _scan is null) return;
        // Toggles: if any box is unticked, everything is ticked, otherwise everything is cleared.
        // For example, with 2 of 3 ticked, all 3 become ticked.
        var selectAll = _selections.Any(item => item.Selection.IsChecked != true)
            || _customSelections.Values.Any(check => check.IsChecked != true);
        _updatingSelections = true;
        try
        {
            foreach (var item in _selections) item.Selection.IsChecked = selectAll;
            foreach (var check in _customSelections.Values) check.IsChecked = selectAll;
        }
        finally { _updatingSelections = false; }
        UpdateSelection();
    }

    /// <summary>
    /// Recomputes the Select All state, the Clean button and the summary text from the current
    /// boxes, and is called after every change to them.
    /// </summary>
    private void UpdateSelection()
    {
        if (_updatingSelections) return;
        var groups = SelectedGroups();
        var selectedCustom = SelectedCustomPaths();
        var selectableCount = _selections.Count + _customSelections.Count;
        var selectedCount = groups.Length + selectedCustom.Count;
        var ready = _activity is null && !_removingCustomItem && _scan is not null;
        SelectAllCheckBox.Visibility = _scan is null ? Visibility.Collapsed : Visibility.Visible;
        SelectAllCheckBox.IsEnabled = ready && selectableCount > 0;
        // Three-state result: none ticked gives false, all ticked gives true, anything else gives
        // null, which shows as indeterminate. For example, 2 of 5 gives null.
        SelectAllCheckBox.IsChecked = selectedCount == 0 ? false : selectedCount == selectableCount ? true : null;
        CleanButton.IsEnabled = ready && selectedCount>0;
        if (_scan is not { } scan) { SelectionText.Text=string.Empty; return; }
        // With custom items selected, the summary comes from a CleanupPlan, which counts items
        // rather than files. Otherwise the group totals are summed directly.
        if (selectedCustom.Count > 0)
        {
            var plan = CleanupPlan.Create(scan, groups.Select(group => group.Rule.Category).ToHashSet(), selectedCustom);
            SelectionText.Text = L.F($"已选 {plan.Count:N0} 项，占用 {FormatBytes(plan.Bytes)}");
            return;
        }
        SelectionText.Text=L.F($"已选 {groups.Length} 类 · {groups.Sum(group=>group.Files.Count):N0} 个文件 · {FormatBytes(groups.Sum(group=>group.SelectedBytes))}");
    }

    /// <summary>
    /// Builds the plan from the ticks at the moment of the click, confirms it, then runs it against
    /// the same snapshot, categories and paths.
    /// </summary>
    private async void Clean_OnClick(object sender, RoutedEventArgs e)
    {
        if (_activity is not null || _removingCustomItem || _scan is not { } scan) return;
        var categories = SelectedGroups().Select(group=>group.Rule.Category).ToHashSet();
        var customPaths = SelectedCustomPaths();
        var plan = CleanupPlan.Create(scan, categories, customPaths);
        // An empty plan opens no dialog and does nothing. A cancelled dialog also returns without
        // side effects.
        CleanupMode? mode = plan.Count > 0 ? Confirm(plan) : null;
        if (mode is null) return;
        using var activity=new CancellationTokenSource();
        try
        {
            _activity=activity;
            _executing=true;
            // The snapshot is dropped before executing, so the rows cannot be cleaned twice; a
            // fresh scan is needed afterwards.
            _scan=null;
            UpdateSelection();
            GroupList.Visibility=ResultPanel.Visibility=Visibility.Collapsed;
            SelectionText.Text=string.Empty;
            StatusText.Text=L.T("正在处理选中的文件…");
            OperationProgress.Maximum=plan.Count;
            SetBusy(true);
            // Progress callbacks arrive on the UI thread and can come late. The check drops any
            // report that belongs to a finished or cancelled run.
            var reporter=new Progress<CleanupProgress>(value=>
            {
                if(!ReferenceEquals(_activity,activity)||activity.IsCancellationRequested)return;
                OperationProgress.Value=value.Handled;
                // The wording counts items when custom entries are included and files otherwise,
                // matching the units of the plan.
                StatusText.Text=plan.CustomItems.Count>0?L.F($"已处理 {value.Handled:N0} / {value.Total:N0} 项…"):L.F($"已处理 {value.Handled:N0} / {value.Total:N0} 个文件…");
            });
            var result=await _service.ExecuteAsync(scan,categories,mode.Value,reporter,activity.Token,customPaths);
            PresentResult(result);
            // Listeners are notified only when the service reports affected paths.
            if (result.AffectedPaths.Count > 0) FilesProcessed?.Invoke(result.AffectedPaths);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            StatusText.Text=L.F($"清理未完成：{ex.Message}");
        }
        finally
        {
            // Runs on success and failure alike, so the window always leaves the busy state.
            _executing=false;
            _activity=null;
            SetBusy(false);
            UpdateSelection();
        }
    }

    /// <summary>
    /// Shows a modal dialog listing the plan and returns the chosen mode, or null when the dialog
    /// is dismissed without confirming.
    /// </summary>
    private CleanupMode? Confirm(CleanupPlan plan)
    {
        // The width is capped at the owner's current width, so the dialog is never wider than the
        // window.
        var dialog = new Window{Owner=this,Width=Math.Min(530,ActualWidth),SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,Title=L.T("确认清理选中项"),FontFamily=FontFamily,FontSize=FontSize,MaxHeight=SystemParameters.WorkArea.Height-20};
        // Sharing the window's resources lets the dialog resolve the same theme brushes and button
        // styles.
        dialog.Resources.MergedDictionaries.Add(Resources);
        dialog.SetResourceReference(Control.BackgroundProperty, "CardBackgroundBrush");
        dialog.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        WindowLanguage.Attach(dialog);
        var content=new StackPanel{Margin=new Thickness(20)};
        var title=Label(L.T("确认清理选中项"),"PrimaryTextBrush");
        title.FontSize=20;title.FontWeight=FontWeights.SemiBold;content.Children.Add(title);
        var summary=new StackPanel{Margin=new Thickness(0,10,0,14)};
        foreach(var group in plan.Groups)summary.Children.Add(Label(L.F($"{L.T(group.Rule.Title)} · {group.Files.Count:N0} 个文件 · {FormatBytes(group.SelectedBytes)}"),"PrimaryTextBrush"));
        foreach (var item in plan.CustomItems) summary.Children.Add(Label(L.F($"{item.Path}（{CustomType(item)}，{FormatBytes(item.Bytes)}）"), "PrimaryTextBrush"));
        content.Children.Add(summary);
        RadioButton Option(string name,string description,bool selected)
        {
            var panel=new StackPanel();
            var heading=Label(L.T(name),"PrimaryTextBrush");
            heading.FontWeight=FontWeights.SemiBold;
            panel.Children.Add(heading);
            panel.Children.Add(Label(L.T(description),"SecondaryTextBrush"));
            var option=new RadioButton{Content=panel,IsChecked=selected,GroupName="cleanupMode",Margin=new Thickness(0,0,0,8),VerticalContentAlignment=VerticalAlignment.Center};
            AutomationProperties.SetName(option,L.T(name));
            content.Children.Add(option);
            return option;
        }
        // Moving to the recycle bin is preselected, so confirming without changing anything is
        // recoverable.
        var recycle=Option("移入回收站","可从回收站还原。移入后仍占用本盘空间。",true);
        var permanent=Option("直接清理","永久删除选中的文件并释放空间，无法从回收站还原。",false);
        var note=Label(L.T("正在使用或确认后发生变化的文件将保留。"),"WarningTextBrush");
        note.Margin=new Thickness(0,4,0,12);content.Children.Add(note);
        var buttons=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        // Cancel is both the default and the cancel button, so Enter and Esc each dismiss without
        // cleaning.
        var cancel=new Button{Content=L.T("返回"),Style=(Style)FindResource("CleanupButton"),IsCancel=true,IsDefault=true};
        var confirm=new Button{Content=L.T("确认移入回收站"),Style=(Style)FindResource("CleanupPrimaryButton"),Margin=new Thickness(8,0,0,0)};
        confirm.Click+=(_,_)=>dialog.DialogResult=true;
        // The confirm caption follows the selected mode, so the button always names the action it
        // triggers.
        permanent.Checked+=(_,_)=>confirm.Content=L.T("确认永久删除");
        recycle.Checked+=(_,_)=>confirm.Content=L.T("确认移入回收站");
        buttons.Children.Add(cancel);buttons.Children.Add(confirm);content.Children.Add(buttons);
        dialog.Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        dialog.Loaded+=(_,_)=>cancel.Focus();
        // Anything other than a true result, including closing the dialog, counts as no choice.
        if (dialog.ShowDialog()!=true) return null;
        return permanent.IsChecked == true ? CleanupMode.DeletePermanently : CleanupMode.RecycleBin;
    }

    /// <summary>
    /// Fills the result panel. Wording switches between items and files depending on whether custom
    /// entries were included.
    /// </summary>
    private void PresentResult(CleanupResult result)
    {
        StatusText.Text=result.Stopped?L.T("已停止。未开始的文件已保留。"):L.T("处理完成");
        ProcessedText.Text=result.IncludesCustomItems
            ? result.Mode==CleanupMode.RecycleBin?L.F($"已移入回收站 {result.ProcessedPaths.Count:N0} 项，处理 {FormatBytes(result.ProcessedBytes)}"):L.F($"已永久删除 {result.ProcessedPaths.Count:N0} 项，处理 {FormatBytes(result.ProcessedBytes)}")
            : result.Mode==CleanupMode.RecycleBin?L.F($"已移入回收站 {result.ProcessedPaths.Count:N0} 个文件 · {FormatBytes(result.ProcessedBytes)}"):L.F($"已永久删除 {result.ProcessedPaths.Count:N0} 个文件 · {FormatBytes(result.ProcessedBytes)}");
        // Each volume's change gets a sign: a plus for a gain, a minus for a loss, none for zero.
        // For example, -2048 bytes is shown as a minus sign and "2 KB".
        FreeSpaceText.Text=result.VolumeChanges.Count==0
            ?L.T("暂时无法读取磁盘可用空间变化。")
            :string.Join(Environment.NewLine,result.VolumeChanges.Select(change=>L.F($"{change.Volume} 可用空间变化：{(change.Bytes>0?"+":change.Bytes<0?"−":"")}{FormatBytes(Math.Abs(change.Bytes))}")));
        // In recycle mode a reminder is added that the space is still used.
        if(result.Mode==CleanupMode.RecycleBin)
            FreeSpaceText.Text+=Environment.NewLine+L.T("移入回收站的文件可还原，仍占用本盘空间。");
        SkippedText.Text=result.IncludesCustomItems
            ? L.F($"未完成 {result.Issues.Count:N0} 项，未开始 {result.UnstartedCount:N0} 项")
            : L.F($"跳过 {result.Issues.Count:N0} 个文件 · 未开始 {result.UnstartedCount:N0} 个文件");
        IssueItems.ItemsSource=result.Issues.Select(issue=>issue.Path+Environment.NewLine+IssueText(issue.Reason)).ToArray();
        IssueList.Visibility=result.Issues.Count>0?Visibility.Visible:Visibility.Collapsed;
        // Offers the recycle bin only when something was actually moved there.
        OpenRecycleBinButton.Visibility=result.Mode==CleanupMode.RecycleBin&&result.ProcessedPaths.Count>0?Visibility.Visible:Visibility.Collapsed;
        ResultPanel.Visibility=Visibility.Visible;
    }

    /// <summary>
    /// Maps each outcome to a message. Any outcome not listed falls back to a generic failure text.
    /// </summary>
    private static string IssueText(CleanupOutcome outcome)=>L.T(outcome switch
    {
        CleanupOutcome.Changed=>"文件已变化或路径已不可用",
        CleanupOutcome.InUse=>"文件正在使用",
        CleanupOutcome.Unavailable=>"权限不足或当前方式不可用",
        CleanupOutcome.CannotRecycle=>"回收站不可用或超过限制，文件已保留",
        CleanupOutcome.Cancelled=>"操作已取消",
        _=>"Windows 未能完成文件操作。"
    });

    /// <summary>
    /// Scans use an indeterminate bar because no total is known, while a clean sets Maximum to the
    /// plan count. Every call resets the value to 0.
    /// </summary>
    private void SetBusy(bool busy,bool indeterminate=false)
    {
        RefreshButton.IsEnabled=GroupList.IsEnabled=!busy;
        CleanButton.Visibility=busy?Visibility.Collapsed:Visibility.Visible;
        StopButton.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
        StopButton.IsEnabled=busy;
        OperationProgress.Visibility=busy?Visibility.Visible:Visibility.Collapsed;
        OperationProgress.IsIndeterminate=indeterminate;
        OperationProgress.Value=0;
    }
    private void Stop_OnClick(object sender, RoutedEventArgs e) => RequestStop();
    /// <summary>
    /// Only signals cancellation. The running operation ends and its finally block restores the
    /// controls.
    /// </summary>
    private void RequestStop()
    {
        _activity?.Cancel();
        // Disabled right away so repeated clicks do nothing more.
        StopButton.IsEnabled=false;
        StatusText.Text=L.T("正在停止…");
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Respects a cancel already set by base handlers.
        if(e.Cancel) return;
        // During a clean the close is refused and turned into a stop. The user closes again once
        // the clean has ended.
        if(_executing)
        {
            e.Cancel=true;
            RequestStop();
            return;
        }
        // Marks the window closed before cancelling, so the scan's continuation sees the flag and
        // leaves the UI alone.
        _closed=true;
        _activity?.Cancel();
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
    private void OpenStorage_OnClick(object sender,RoutedEventArgs e)=>OpenShell("ms-settings:storagesense");
    private void OpenRecycleBin_OnClick(object sender, RoutedEventArgs e) => OpenShell("shell:RecycleBinFolder");

    /// <summary>
    /// Opens a location from the current snapshot. Nothing happens without a scanned volume, and
    /// the message appears when no lease is obtained or opening fails.
    /// </summary>
    private async System.Threading.Tasks.Task OpenDirectoryAsync(string path)
    {
        if (_scan?.Volume is not { } volume) return;
        // The location is opened only when TryOpen returns a lease. The lease is held until the
        // open call has finished.
        using var lease=CleanupDirectoryLease.TryOpen(volume,path,out _);
        if(lease is not null)
        try
        {
            await _locations.OpenLocationAsync(path, isDirectory: true);
            return;
        }
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
        StatusText.Text=L.T("无法打开该位置，请重新检查。");
    }
    private void OpenShell(string address)
    {
        // The Process object is disposed at once; the shell handles the address. Start failures
        // become a status message.
        try{using var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address){UseShellExecute=true});}
        catch(Exception ex)when(ex is System.ComponentModel.Win32Exception or InvalidOperationException){StatusText.Text=L.T("无法打开 Windows 对应页面。");}
    }

    /// <summary>
    /// Text wraps, and the foreground is a resource reference, so it follows theme changes.
    /// </summary>
    private static TextBlock Label(string text, string brush="SecondaryTextBrush")
    {
        var label=new TextBlock{Text=text, TextWrapping=TextWrapping.Wrap};
        label.SetResourceReference(Control.ForegroundProperty, brush);
        return label;
    }

    /// <summary>
    /// Uses binary units with up to two decimals. For example, 1536 gives "1.5 KB", 1 &lt;&lt; 30
    /// gives "1 GB", and values below 1024 are shown as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.##} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.##} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0.##} KB",
        _ => $"{bytes:N0} B"
    };
}
