/*
 * Runs a tabbed scan workspace: one permanent home tab plus one tab per requested scan, each tab
 * wrapping its own `MainWindowViewModel`. `StartScanAsync` creates a view model, tab and
 * cancellation source and appends the tab to a FIFO queue. `DrainQueue` then starts scans while
 * fewer than `MaxConcurrentScans` are running, and `RunTabAsync` records the outcome, frees the
 * slot and drains again. One settings snapshot, guarded by a lock, is shared by all tabs; it is
 * pushed to the other tabs on save and written through a one-slot semaphore so writes never
 * overlap. `ScanTaskTabViewModel` re-raises the wrapped view model's property changes as its own
 * display properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;

namespace DiskLens.App.ViewModels;

public sealed record ScanReadIssueRow(string Path, string ReasonText, string DetailText);

/// <summary>
/// `Home` belongs only to the home tab. Scan tabs start `Queued`, move to `Scanning` and end in
/// `Completed`, `Partial`, `Canceled` or `Failed`.
/// </summary>
public enum ScanTaskState
{
    Home,
    Queued,
    Scanning,
    Completed,
    Partial,
    Canceled,
    Failed
}

/// <summary>
/// A chrome-only view of one <see cref="MainWindowViewModel"/>. It deliberately exposes no
/// business state beyond display labels/state: scan truth remains in exactly one MainWindow.
/// </summary>
public sealed class ScanTaskTabViewModel : ObservableObject, IDisposable
{
    private ScanTaskState _state;
    private bool _isSelected;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting `Completion` never runs inline inside
    /// `TrySetResult`, for example in the middle of `RunTabAsync`'s cleanup.
    /// </summary>
    private readonly TaskCompletionSource _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Subscribes to the wrapped view model until `Dispose`. The home tab's completion is set at
    /// once, so awaiting it never blocks.
    /// </summary>
    internal ScanTaskTabViewModel(MainWindowViewModel viewModel, string path, bool isHome)
    {
        ViewModel = viewModel;
        Path = path;
        IsHome = isHome;
        Title = isHome ? "Home" : GetTitle(path);
        _state = isHome ? ScanTaskState.Home : ScanTaskState.Queued;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        if (isHome)
        {
            _completion.TrySetResult();
        }
    }

    public MainWindowViewModel ViewModel { get; }

    public string Title { get; }

    public string Path { get; }

    public string RootLabel => Path;

    public bool IsHome { get; }

    public bool CanClose => !IsHome;

    public Task Completion => _completion.Task;

    public string ToolTipText => IsHome
        ? L.T("回到首页")
        : Path + "\n" + StatusText + "\n" + ViewModel.ScanProgressDescriptionText;

    /// <summary>
    /// Also busy while AI analysis runs, even after the scan itself has finished.
    /// </summary>
    public bool IsBusy => State is ScanTaskState.Queued or ScanTaskState.Scanning
        || ViewModel.IsAnalyzing;

    public double ProgressPercent => ViewModel.ScanProgressPercent;

    public bool IsComplete => State == ScanTaskState.Completed;

    public bool IsIndeterminate => State == ScanTaskState.Scanning
        && ViewModel.IsScanProgressIndeterminate;

    /// <summary>
    /// Determinate scanning and `Completed` fall through to a floored percentage, so 99.7 shows as
    /// "99%" rather than being rounded up to "100%".
    /// </summary>
    public string ProgressText =>
        State switch
        {
            ScanTaskState.Home => string.Empty,
            ScanTaskState.Queued => L.T("排队中"),
            ScanTaskState.Scanning when IsIndeterminate => L.T("扫描中"),
            ScanTaskState.Partial => L.T("部分完成"),
            ScanTaskState.Canceled => L.T("已取消"),
            ScanTaskState.Failed => L.T("失败"),
            _ => $"{Math.Floor(ProgressPercent):0}%"
        };

    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }

    public ScanTaskState State
    {
        get => _state;
        internal set
        {
            if (SetProperty(ref _state, value))
            {
                NotifyStatusChanged();
            }
        }
    }

    /// <summary>
    /// Analysis overrides every state. The default arm covers `Failed`.
    /// </summary>
    public string StatusText => ViewModel.IsAnalyzing ? L.T("AI 分析中") : State switch
    {
        ScanTaskState.Home => L.T("首页"),
        ScanTaskState.Queued => L.T("排队中"),
        ScanTaskState.Scanning => L.T("扫描中"),
        ScanTaskState.Completed => L.T("已完成"),
        ScanTaskState.Partial => L.T("部分扫描"),
        ScanTaskState.Canceled => L.T("已取消"),
        _ => L.T("扫描失败")
    };

    internal void Complete()
    {
        // `TrySetResult` makes repeated completion harmless. Both cancellation of a queued tab and
        // the end of a run call this.
        _completion.TrySetResult();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means all properties changed, so every branch below then
        // fires.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(MainWindowViewModel.IsAnalyzing))
        {
            NotifyStatusChanged();
        }
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName is nameof(MainWindowViewModel.ScanProgressPercent)
                or nameof(MainWindowViewModel.IsScanProgressIndeterminate))
        {
            OnPropertyChanged(nameof(ProgressPercent));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(IsIndeterminate));
        }
        if (string.IsNullOrEmpty(e.PropertyName)
            || e.PropertyName == nameof(MainWindowViewModel.ScanProgressDescriptionText))
        {
            OnPropertyChanged(nameof(ToolTipText));
        }
    }

    private void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ToolTipText));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(IsIndeterminate));
    }

    public void Dispose()
    {
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Trailing separators are trimmed first so "C:\Data\" yields "Data". A root such as "C:\"
    /// trims to "C:", which has no file name, so the trimmed path itself becomes the title.
    /// </summary>
    private static string GetTitle(string path)
    {
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}

public sealed class ScanWorkspaceViewModel : ObservableObject, IDisposable
{
    public const int MaxConcurrentScans = 3;

    private readonly Func<AppSettings, string?, MainWindowViewModel> _viewModelFactory;
    private readonly Func<MainWindowViewModel, string, CancellationToken, Task> _scanOperation;
    private readonly AppSettingsStore _settingsStore;
    private readonly AppSecretStore _secretStore;
    /// <summary>
    /// Serializes settings writes so that store saves never interleave.
    /// </summary>
    private readonly SemaphoreSlim _settingsWriteGate = new(1, 1);
    /// <summary>
    /// Guards `_sharedSettings`, which is replaced as a tuple so readers never see settings and API
    /// key from different updates.
    /// </summary>
    private readonly object _settingsSync = new();
    private readonly LinkedList<ScanTaskTabViewModel> _queuedTabs = new();
    /// <summary>
    /// A scan tab's entry lives from `StartScanAsync` until either its run finishes or it is
    /// cancelled while queued. The home tab never has one, so cancelling it does nothing.
    /// </summary>
    private readonly Dictionary<ScanTaskTabViewModel, CancellationTokenSource> _taskCancellation = [];
    private (AppSettings Settings, string? ApiKey) _sharedSettings;
    private ScanTaskTabViewModel _activeTab;
    private int _activeScanCount;
    /// <summary>
    /// Re-entrancy flag for `DrainQueue`.
    /// </summary>
    private bool _isDrainingQueue;
    private bool _isDisposed;

    public ScanWorkspaceViewModel(
        Func<AppSettings, string?, MainWindowViewModel> viewModelFactory,
        AppSettings settings,
        string? apiKey,
        AppSettingsStore settingsStore,
        AppSecretStore secretStore,
        Func<MainWindowViewModel, string, CancellationToken, Task>? scanOperation = null)
    {
        _viewModelFactory = viewModelFactory;
        _settingsStore = settingsStore;
        _secretStore = secretStore;
        _sharedSettings = (settings, apiKey);
        // Without an injected operation, each tab's own view model runs its scan.
        _scanOperation = scanOperation ?? ((viewModel, path, token) => viewModel.RunOwnedScanAsync(path, token));
        HomeViewModel = viewModelFactory(settings, apiKey);
        HomeViewModel.AttachWorkspace(this, isHome: true);
        // The home tab starts selected, with an empty path and no cancellation source.
        _activeTab = new ScanTaskTabViewModel(HomeViewModel, string.Empty, isHome: true)
        {
            IsSelected = true
        };
        TaskTabs = new ObservableCollection<ScanTaskTabViewModel> { _activeTab };
        SelectTabCommand = new RelayCommand(
            parameter =>
            {
                if (parameter is ScanTaskTabViewModel tab)
                {
                    SelectTab(tab);
                }
            });
        CloseTabCommand = new RelayCommand(
            parameter =>
            {
                if (parameter is ScanTaskTabViewModel tab)
                {
                    CloseTab(tab);
                }
            },
            parameter => parameter is ScanTaskTabViewModel tab && tab.CanClose);
    }

    public ObservableCollection<ScanTaskTabViewModel> TaskTabs { get; }

    public MainWindowViewModel HomeViewModel { get; }

    public ScanTaskTabViewModel ActiveTab => _activeTab;

    public MainWindowViewModel ActiveViewModel => _activeTab.ViewModel;

    public int ActiveScanCount => _activeScanCount;

    public int QueuedScanCount => _queuedTabs.Count;

    public RelayCommand SelectTabCommand { get; }

    public RelayCommand CloseTabCommand { get; }

    /// <summary>
    /// Returns a completed task immediately. The scan itself starts later from the queue, and its
    /// end is observable through the tab's `Completion`.
    /// </summary>
    public Task StartScanAsync(string path, MainWindowViewModel? guideSource = null)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException(L.T("所选扫描位置已不可用。"));
        }

        (AppSettings Settings, string? ApiKey) shared;
        // Both the request/confirm path and the guided-start task can reach this
        // workspace method. Mutating the shared credential snapshot from both
        // call stacks creates an unobservable torn read during confirmation.
        lock (_settingsSync)
        {
            // The shared snapshot's root path is set to the newest requested scan, so the
            // persisted settings record the last folder queued.
            _sharedSettings = (_sharedSettings.Settings with { RootPath = path }, _sharedSettings.ApiKey);
            shared = _sharedSettings;
        }
        var viewModel = _viewModelFactory(shared.Settings, shared.ApiKey);
        viewModel.AttachWorkspace(this, isHome: false);
        viewModel.PrepareQueuedScan(path);
        // Any pending scan guide is taken from the source view model and continued in the new one.
        viewModel.ContinueScanGuide(guideSource?.TakePendingScanGuide() ?? false);
        var tab = new ScanTaskTabViewModel(viewModel, path, isHome: false);
        TaskTabs.Add(tab);
        // Registered before queuing, because `DrainQueue` looks up this entry when it starts the
        // tab.
        _taskCancellation[tab] = new CancellationTokenSource();
        _queuedTabs.AddLast(tab);
        SelectTab(tab);
        OnPropertyChanged(nameof(QueuedScanCount));
        // Fire-and-forget: `PersistSettingsAsync` catches its own failures and reports them to
        // every tab.
        _ = PersistSettingsAsync();
        DrainQueue();
        return Task.CompletedTask;
    }

    public void SelectTab(ScanTaskTabViewModel tab)
    {
        if (_isDisposed || !TaskTabs.Contains(tab) || ReferenceEquals(tab, _activeTab))
        {
            return;
        }
        // Closes the navigation notice on the tab being left before switching.
        _activeTab.ViewModel.IsScanNavigationNoticeOpen = false;
        _activeTab.IsSelected = false;
        _activeTab = tab;
        _activeTab.IsSelected = true;
        OnPropertyChanged(nameof(ActiveTab));
        OnPropertyChanged(nameof(ActiveViewModel));
    }

    public void CloseTab(ScanTaskTabViewModel tab)
    {
        if (_isDisposed || tab.IsHome || !TaskTabs.Contains(tab))
        {
            return;
        }
        // With tabs [Home, A, B], closing active A (index 1) first selects Home at index 0. The
        // next tab is chosen only at index 0. The new tab is selected before removal so the active
        // tab never refers to a removed one.
        var index = TaskTabs.IndexOf(tab);
        if (ReferenceEquals(tab, _activeTab))
        {
            SelectTab(TaskTabs[index > 0 ? index - 1 : index + 1]);
        }
        TaskTabs.Remove(tab);
        // A queued tab is finalized immediately. A running tab only has its token cancelled, and
        // `RunTabAsync` finishes it later.
        CancelTab(tab);
        tab.Dispose();
        tab.ViewModel.Dispose();
    }

    public void CancelTask(MainWindowViewModel viewModel)
    {
        // Finds the tab by view model identity. An unknown view model is ignored.
        var tab = TaskTabs.FirstOrDefault(item => ReferenceEquals(item.ViewModel, viewModel));
        if (tab != null)
        {
            CancelTab(tab);
        }
    }

    private void CancelTab(ScanTaskTabViewModel tab)
    {
        // The home tab and tabs that are already finished have no cancellation source, so nothing
        // happens for them.
        if (!_taskCancellation.TryGetValue(tab, out var cancellation))
        {
            return;
        }
        cancellation.Cancel();
        // Only a tab still in the queue is finalized here, since no `RunTabAsync` exists for it.
        // For a running tab, removal and disposal of the source are left to that method's
        // `finally` block.
        if (_queuedTabs.Remove(tab))
        {
            _taskCancellation.Remove(tab);
            tab.State = ScanTaskState.Canceled;
            tab.ViewModel.FinishScheduledScan(ScanTaskState.Canceled, null);
            cancellation.Dispose();
            OnPropertyChanged(nameof(QueuedScanCount));
            tab.Complete();
        }
    }

    private void DrainQueue()
    {
        // A nested call made while the loop runs returns at once. This includes the call from a
        // scan that finishes synchronously inside `RunTabAsync`. The outer loop rechecks the count
        // and the queue, so freed slots and new entries are still picked up.
        if (_isDisposed || _isDrainingQueue)
        {
            return;
        }
        _isDrainingQueue = true;
        try
        {
            // With 3 scans running and 2 queued the loop does nothing. When one finishes the count
            // drops to 2, and exactly one queued tab starts.
            while (_activeScanCount < MaxConcurrentScans)
            {
                var next = _queuedTabs.First;
                if (next is null)
                {
                    break;
                }
                var tab = next.Value;
                _queuedTabs.RemoveFirst();
                _activeScanCount++;
                tab.State = ScanTaskState.Scanning;
                tab.ViewModel.BeginScheduledScan();
                NotifyCountsChanged();
                // Started without awaiting. Completion is handled entirely inside `RunTabAsync`.
                _ = RunTabAsync(tab, _taskCancellation[tab]);
            }
        }
        finally
        {
            _isDrainingQueue = false;
        }
    }

    private async Task RunTabAsync(ScanTaskTabViewModel tab, CancellationTokenSource cancellation)
    {
        var state = ScanTaskState.Completed;
        string? error = null;
        try
        {
            // `ConfigureAwait(true)` resumes on the captured context, so the tab, queue and
            // counters are updated where they were created.
            await _scanOperation(tab.ViewModel, tab.Path, cancellation.Token).ConfigureAwait(true);
            // A scan that returns normally after cancellation was requested still counts as
            // `Canceled`. Otherwise the view model's own outcome, such as `Partial`, is used.
            state = cancellation.IsCancellationRequested
                ? ScanTaskState.Canceled
                : tab.ViewModel.LastScanOutcome;
        }
        catch (OperationCanceledException)
        {
            state = ScanTaskState.Canceled;
        }
        catch (Exception ex)
        {
            state = ScanTaskState.Failed;
            error = ex.Message;
        }
        finally
        {
            // The view model and tab get their final state first, then the slot is freed and the
            // queue drained. `Complete` runs last, so awaiters see the final state and counts.
            tab.ViewModel.FinishScheduledScan(state, error);
            tab.State = state;
            _taskCancellation.Remove(tab);
            cancellation.Dispose();
            _activeScanCount--;
            NotifyCountsChanged();
            DrainQueue();
            tab.Complete();
        }
    }

    private void NotifyCountsChanged()
    {
        OnPropertyChanged(nameof(ActiveScanCount));
        OnPropertyChanged(nameof(QueuedScanCount));
    }

    public Task<bool> SaveSharedSettingsAsync(MainWindowViewModel source)
    {
        // A source that does not belong to any tab is treated as success and nothing is saved.
        if (_isDisposed || !TaskTabs.Any(tab => ReferenceEquals(tab.ViewModel, source)))
        {
            return Task.FromResult(true);
        }
        lock (_settingsSync)
        {
            // Everything except the root path comes from the source, so saving settings from one
            // tab does not change which folder was last queued.
            _sharedSettings = (source.CaptureSettings() with { RootPath = _sharedSettings.Settings.RootPath }, source.ApiKey);
        }
        var shared = _sharedSettings;
        // The source already holds these settings, so only the other tabs are updated.
        foreach (var tab in TaskTabs)
        {
            if (!ReferenceEquals(tab.ViewModel, source))
            {
                tab.ViewModel.ApplySharedSettings(shared.Settings, shared.ApiKey);
            }
        }
        return PersistSettingsAsync();
    }

    private async Task<bool> PersistSettingsAsync()
    {
        // A waiting write reads the snapshot only after entering the gate, so it saves the latest
        // settings rather than those current when it was called.
        await _settingsWriteGate.WaitAsync().ConfigureAwait(true);
        try
        {
            (AppSettings Settings, string? ApiKey) snapshot;
            lock (_settingsSync)
            {
                snapshot = _sharedSettings;
            }
            await _settingsStore.SaveAsync(snapshot.Settings).ConfigureAwait(true);
            await _secretStore.SaveApiKeyAsync(snapshot.ApiKey).ConfigureAwait(true);
            // Success clears any earlier error on every tab. Failure returns false instead of
            // throwing.
            ReportSettingsError(null);
            return true;
        }
        catch (Exception ex)
        {
            ReportSettingsError(L.F($"设置保存失败：{ex.Message}"));
            return false;
        }
        finally
        {
            _settingsWriteGate.Release();
        }
    }

    private void ReportSettingsError(string? message)
    {
        foreach (var tab in TaskTabs)
        {
            tab.ViewModel.ReportWorkspaceSettingsError(message);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Once the flag is set, `DrainQueue` starts nothing more, while
        // scans already running still complete through `RunTabAsync`.
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;
        // Iterates over a copy, and each tab is cancelled before it and its view model are
        // disposed.
        foreach (var tab in TaskTabs.ToArray())
        {
            CancelTab(tab);
            tab.Dispose();
            tab.ViewModel.Dispose();
        }
        TaskTabs.Clear();
    }
}
