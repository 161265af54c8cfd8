/*
 * Holds the main window's view-model state and exposes it as bindable properties: the services it
 * was built with, scan, analysis and refresh flags, cancellation sources, volume figures, AI
 * connection settings, setup-dialog fields and guide and focus-mode flags. Each setter goes
 * through SetProperty and returns early when the value has not changed. On a real change it raises
 * notifications for every derived property that reads the field, and often re-evaluates command
 * state, so computed texts never go stale. Settings-backed setters clamp or normalize their input
 * and then call SaveSettingsDeferred. Bulk updates raise _suspendSettingsSave around a run of
 * assignments and then restore its earlier value.
 */
using System.Collections.Frozen;
using System.Windows.Threading;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SafeCleanup;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Core.Scanning.Filesystem;
using DiskLens.Core.Visualization;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    public const string AllAnalysisConclusions = "AI分析结论";
    /// <summary>
    /// The token budget slider runs between these bounds; the default of 100,000 lies inside.
    /// </summary>
    public const int MinAiAnalysisTokens = 10_000;
    /// <summary>
    /// Both bounds are applied by the MaxAiAnalysisTokens setter through Math.Clamp. For example,
    /// 5,000 is stored as 10,000 and 3,000,000 is stored as 2,000,000.
    /// </summary>
    public const int MaxAiAnalysisTokensLimit = 2_000_000;

    /// <summary>
    /// The services are readonly, so they stay fixed for the view model's lifetime once
    /// construction has assigned them.
    /// </summary>
    private readonly DirectoryScanner _scanner;
    private readonly IFolderPickerService _folderPickerService;
    private readonly DeletionPolicyService _deletionPolicyService;
    private readonly IFileLocationService _fileLocationService;
    private readonly IRecycleBinService _recycleBinService;
    private readonly AiAnalysisService _aiAnalysisService;
    private readonly AppSettingsStore _settingsStore;
    private readonly AppSecretStore _secretStore;
    private bool _isDisposed;

    private FileSystemNode? _scanRoot;
    private FileSystemNode? _currentRoot;
    private FileSystemNode? _selectedNode;
    private AnalysisListItem? _selectedAnalysisItem;
    private bool _isScanning;
    private bool _isAnalyzing;
    private bool _isRefreshing;
    private bool _acceptIntermediateSnapshots;
    private bool _isScanQueued;
    private bool _isHomeWorkspace;
    private bool _isScanLocationPickerOpen;
    private bool _isExternalLocationPickerOpen;
    private bool _isScanNavigationNoticeOpen;
    private bool _isScanReportOpen;
    private bool _isHelpOpen;
    private long _snapshotGeneration;
    /// <summary>
    /// Each long-running operation has its own cancellation source, so any one of them can be
    /// cancelled without touching the others.
    /// </summary>
    private CancellationTokenSource? _scanCancellationTokenSource;
    private CancellationTokenSource? _analysisCancellationTokenSource;
    private CancellationTokenSource? _refreshCancellation;
    private CancellationTokenSource? _automaticRefreshCancellation;
    private CancellationTokenSource? _sharedLookupCancellation;
    private int _filesScanned;
    private int _directoriesScanned;
    private int _estimatedStorageItemCount;
    private long _bytesDiscovered;
    private long _scanProgressBytes;
    private double _scanProgressPercent;
    private TimeSpan _lastScanDuration;
    private string? _scanTerminalHeadlineText;
    private string? _scanTerminalDetailText;
    private ScanResult? _scanReport;
    private ScanResult? _completedScanResult;
    private long? _scanReportVolumeUsedBytes;
    /// <summary>
    /// Volume figures are nullable, and null means the size could not be read. The texts then show
    /// a fallback message, and the usage percentage falls to 0.
    /// </summary>
    private long? _volumeUsedBytes;
    private long? _volumeCapacityBytes;
    private long? _scanVolumeUsedBytes;
    private VolumeSpaceInfo? _volumeSpaceInfo;
    private VolumeSpaceInfo? _scanReportVolumeSpaceInfo;

    private string? _expandedVisualPath;
    private FileSystemNode? _expandedAggregateRoot;
    private FileSystemNode? _conclusionFilterRoot;
    private string? _cachedConclusionFilterMode;
    private bool _cachedConclusionSharedVisible;
    private long _filteredOccupancyBytes;
    private FileSystemNode? _treemapDisplayRoot;

    private Func<string>? _formatAnalysisFeedback;
    private long _localHistoryRestoreRevision;
    private bool _isReanalysisSelectionMode;
    private FileSystemNode? _reanalysisSelectionSnapshot;

    private string _selectedAiConnectionId = AiConnectionOption.DisabledId;
    private AiProviderKind _selectedProviderKind;
    private string _aiEndpoint = string.Empty;
    private string _aiModel = string.Empty;
    private string _aiReasoningEffort = string.Empty;
    /// <summary>
    /// When this is null, choosing the legacy Ollama profile changes only the provider kind and
    /// keeps whatever endpoint, model and reasoning effort are already set.
    /// </summary>
    private (string Endpoint, string Model, string ReasoningEffort)? _legacyOllamaConfiguration;
    private long _analysisThresholdMb;
    private long _visualFolderDisplayThresholdMb;
    private int _maxAiBatchSize;
    private bool _isAiTokenSavingModeEnabled;
    private int _maxAiAnalysisTokens;
    /// <summary>
    /// Callers save and restore this flag rather than reset it to false, so a nested suspension
    /// survives. ApplySharedSettings sets it to true, and the SelectedAiConnectionId setter then
    /// captures true, sets true and restores true. Its closing SaveSettingsDeferred therefore still
    /// runs under suspension.
    /// </summary>
    private bool _suspendSettingsSave;
    private string _selectedThemeId;
    private bool _isReduceMotionEnabled;
    private bool _hideAiDisclaimer;
    private bool _disclaimerDismissed;
    private bool _isOfflineAlertVisible;

    private bool _isAiSetupOpen;
    private bool _isAiSetupSaving;
    private bool _aiSetupForReanalysis;
    private bool _aiSetupReturnsToSettings;

    private bool _isSettingsOpen;
    private bool _isFocusMode;
    private bool _isDontShowExplorerGuideChecked;
    private bool _hasCompletedExplorerGuide;
    private bool _isExplorerGuideOpen;
    private bool _isAwaitingGuideScan;
    private int _explorerGuideStep;

    private bool _automaticRefreshActive;
    private bool _automaticRefreshApplying;
    private bool _automaticRefreshRunning;
    private bool _automaticRefreshDisposed;
    private int _automaticRefreshBatchCount;
    private Dispatcher? _automaticRefreshDispatcher;
    private DispatcherTimer? _automaticRefreshFallbackTimer;
    private DirectoryChangeMonitor? _directoryChangeMonitor;
    private bool _isVerifyingVisibleEntries;
    private string? _lastVerifiedDisplayPath;
    private DateTimeOffset _lastVisibleVerification;
    private Dispatcher? _recycleDispatcher;
    private Dictionary<string, CustomCleanupEntry>? _customCleanupSelection;
    private bool _isSavingCustomCleanupSelection;
    private string _rootPath;

    public FileSystemNode? ScanRoot
    {
        get => _scanRoot;
        private set
        {
            // SetProperty returns false for an unchanged value, so none of the notifications or
            // rebuilds below run. Every property in the list reads ScanRoot, directly or through
            // the tree.
            if (!SetProperty(ref _scanRoot, value)) return;
            foreach (var property in new[]
            {
                nameof(HasScanResult),
                nameof(HasScanWorkspace),
                nameof(AiScopePathText),
                nameof(CurrentLocationText),
                nameof(FooterText),
                nameof(FooterStatusHeadlineText),
                nameof(ScanStatusHeadlineText),
                nameof(ScanStatusDetailText),
                nameof(ShowAnalyzeAction),
                nameof(HasSelectedAiReason),
                nameof(HasSelectedSharedMissing),
                nameof(IsSelectedBelowAnalysisThreshold),
                nameof(SelectedAiOriginText),
                nameof(SelectedAiReasonText),
                nameof(SelectedAiStatusText),
                nameof(SelectedSharedMissingText),
                nameof(IsFocusModeToggleVisible),
                nameof(AiResultsEmptyText)
            })
                OnPropertyChanged(property);
            // The tiles and the treemap root follow every new tree, whether it comes from a scan,
            // a snapshot, a refresh or a removal.
            RebuildVisualExplorerItems();
            // The analysis list follows the new tree. Command availability is then re-evaluated,
            // because HasScanResult and the other texts above have just changed.
            RefreshVisibleAnalysisItems();
            RaiseCommandStateChanged();
        }
    }

    public FileSystemNode? CurrentRoot
    {
        get => _currentRoot;
        private set
        {
            // Navigating inside the tree changes only CurrentRoot. The location, size, zoom and
            // scope texts that read it are notified here.
            if (!SetProperty(ref _currentRoot, value)) return;
            OnPropertyChanged(nameof(CurrentLocationText));
            OnPropertyChanged(nameof(ScanStatusDetailText));
            OnPropertyChanged(nameof(TotalSizeText));
            OnPropertyChanged(nameof(CanZoomOut));
            OnPropertyChanged(nameof(IsOverviewMode));
            OnPropertyChanged(nameof(AiScopePathText));
            // The tiles are rebuilt by the ScanRoot setter and by each navigation after this set.
            RefreshVisibleAnalysisItems();
            // These notifications come after RefreshVisibleAnalysisItems, so bindings read the
            // rebuilt list and not the previous one.
            OnPropertyChanged(nameof(VisibleAnalysisItems));
            OnPropertyChanged(nameof(HasVisibleAnalysisItems));
            OnPropertyChanged(nameof(AiResultsEmptyText));
        }
    }

    public FileSystemNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            if (!SetProperty(ref _selectedNode, value)) return;
            // The backing field is written directly rather than through SelectedAnalysisItem, so
            // that setter cannot push a node back into SelectedNode. Its notification is raised by
            // hand on the next line. When no item matches the node, the field becomes null.
            _selectedAnalysisItem = FindSelectedAnalysisItem(value);
            OnPropertyChanged(nameof(SelectedAnalysisItem));
            NotifySelectedAiCard();
            foreach (var property in new[]
            {
                nameof(SelectedNameText),
                nameof(SelectedPathText),
                nameof(SelectedSizeText),
                nameof(SelectedStorageText),
                nameof(SelectedRiskText),
                nameof(SelectedDecision),
                nameof(AnalysisDescriptionText),
                nameof(SelectedSummaryText),
                nameof(SelectedMetaText),
                nameof(IsSelectedBelowAnalysisThreshold)
            })
                OnPropertyChanged(property);
            // Opening, recycling and reporting all depend on which node is selected.
            // ReportSharedExperienceCommand is invoked with ?., so it may be unassigned when this
            // setter runs.
            OpenLocationCommand.RaiseCanExecuteChanged();
            RecycleCommand.RaiseCanExecuteChanged();
            ReportSharedExperienceCommand?.RaiseCanExecuteChanged();
            // Only the tile list is re-projected, so the selected tile follows without a new
            // treemap root.
            RebuildVisibleVisualExplorerItems(updateTreemapRoot: false);
        }
    }

    public AnalysisListItem? SelectedAnalysisItem
    {
        get => _selectedAnalysisItem;
        set
        {
            // The item is pushed into SelectedNode only when it actually changed, is non-null and
            // points at a different node. Clearing the item to null leaves SelectedNode as it was.
            // The reference check also ends the round trip: SelectedNode's setter writes only the
            // field, so there is no loop.
            if (SetProperty(ref _selectedAnalysisItem, value) && value is not null && !ReferenceEquals(value.Node, SelectedNode))
                SelectedNode = value.Node;
        }
    }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // Starting or ending a scan changes the overlay, the cancel and analyze actions, the
            // footer and status texts, focus-mode visibility and the empty-state text.
            if (!SetProperty(ref _isScanning, value)) return;
            foreach (var property in new[]
            {
                nameof(ShowScanProgressOverlay),
                nameof(IsScanRunnerActive),
                nameof(IsScanProgressIndeterminate),
                nameof(ShowCancelAction),
                nameof(ShowAnalyzeAction),
                nameof(FooterText),
                nameof(ScanStatusHeadlineText),
                nameof(ScanStatusDetailText),
                nameof(FooterStatusHeadlineText),
                nameof(FooterStatusDetailText),
                nameof(IsFocusModeToggleVisible),
                nameof(IsFocusModeNavigationVisible),
                nameof(IsFocusModeToggleInteractive),
                nameof(HasScanWorkspace),
                nameof(CurrentLocationText),
                nameof(VisualExplorerEmptyText)
            })
                OnPropertyChanged(property);
            // The notice only explains that navigation waits for the scan, so it closes with it.
            if (!value) IsScanNavigationNoticeOpen = false;
            // Commands are re-evaluated last, after the notice may have closed, so their state
            // reflects the finished scan.
            RaiseCommandStateChanged();
        }
    }

    public bool IsAnalyzing
    {
        get => _isAnalyzing;
        private set
        {
            // The AI progress texts, the actions and the selected card's reason all read
            // IsAnalyzing, so each of them is refreshed on both entry and exit.
            if (!SetProperty(ref _isAnalyzing, value)) return;
            foreach (var property in new[]
            {
                nameof(IsPreparingAiSubmission),
                nameof(AiPhaseText),
                nameof(AiActivityText),
                nameof(AiElapsedText),
                nameof(IsAiActivityAnimated),
                nameof(AiScopePathText),
                nameof(ShowCancelAction),
                nameof(ShowAnalyzeAction),
                nameof(FooterText),
                nameof(FooterStatusHeadlineText),
                nameof(FooterStatusDetailText),
                nameof(ScanStatusHeadlineText),
                nameof(ScanStatusDetailText),
                nameof(SelectedAiReasonText),
                nameof(HasSelectedAiReason),
                nameof(AiResultsEmptyText)
            })
                OnPropertyChanged(property);
            RaiseCommandStateChanged();
        }
    }

    public string StatusText
    {
        get => _statusText;
        // This is a plain setter: no derived property reads StatusText here, so nothing else is
        // notified.
        set => SetProperty(ref _statusText, value);
    }

    public bool HasScanResult => ScanRoot is not null;

    /// <summary>
    /// The home workspace hides the scan workspace in every case. Otherwise a tree, a running scan
    /// or a queued scan is enough to show it. For example, a queued scan with no tree yet still
    /// counts as a workspace.
    /// </summary>
    public bool HasScanWorkspace => !_isHomeWorkspace && (ScanRoot is not null || IsScanning || IsScanQueued);

    public FileSystemNode? TreemapDisplayRoot => _treemapDisplayRoot;
    public IReadOnlyList<VisualExplorerItem> VisualExplorerItems => _visualExplorerItems;
    public IReadOnlyList<VisualExplorerItem> VisibleVisualExplorerItems => _visibleVisualExplorerItems;
    public bool HasVisualExplorerItems => _visualExplorerItems.Count > 0;
    public bool HasVisibleVisualExplorerItems => _visibleVisualExplorerItems.Count > 0;

    /// <summary>
    /// The first matching state wins, in this order: queued, scanning, no tree, conclusion filter,
    /// another display filter, and finally a plain empty folder. DisplayFilterMode is compared with
    /// a literal string, so that string must match the filter's stored value exactly.
    /// </summary>
    public string VisualExplorerEmptyText =>
        IsScanQueued ? L.T("正在等待扫描名额，开始扫描后会在这里显示文件块。")
        : IsScanning ? L.T("正在扫描，文件块会随扫描进度出现。")
        : ScanRoot is null ? L.T("尚未扫描。选择一个位置开始扫描后，这里会显示文件块。")
        : IsAnalysisConclusionFilterActive ? L.T("当前目录没有符合此 AI 结论的项目。")
        : DisplayFilterMode != "全部项目" ? L.T("当前筛选条件下没有可显示的项目。")
        : L.T("当前目录没有可显示的项目。");

    /// <summary>
    /// A blank or whitespace-only expanded path counts as not expanded. So zooming out needs both a
    /// tree and a real expanded path, and overview mode is the exact opposite of having that path.
    /// </summary>
    public bool CanZoomOut => ScanRoot is not null && !string.IsNullOrWhiteSpace(_expandedVisualPath);
    public bool IsOverviewMode => string.IsNullOrWhiteSpace(_expandedVisualPath);
    /// <summary>
    /// Tiles are built one level deep, so the treemap draws the same single level.
    /// </summary>
    public int TreemapMaxDepth => 1;

    /// <summary>
    /// While a conclusion filter is active, the filtered occupancy is shown instead of the folder
    /// size. Without a current root the size is 0.
    /// </summary>
    public string TotalSizeText =>
        FormatBytes(IsAnalysisConclusionFilterActive ? _filteredOccupancyBytes : CurrentRoot?.SizeBytes ?? 0);

    public string VolumeUsedText => _volumeUsedBytes is { } used ? FormatBytes(used) : L.T("暂无法读取");
    public string VolumeCapacityText => _volumeCapacityBytes is { } capacity ? FormatBytes(capacity) : L.T("暂无法读取");
    /// <summary>
    /// Multiplying by 100d keeps the arithmetic in double, so there is no integer division. For
    /// example, 300 GB used of 500 GB gives 60. Clamp caps odd readings, so 600 of 500 shows 100. A
    /// null or zero capacity, or an unknown used size, gives 0.
    /// </summary>
    public double VolumeUsagePercent => _volumeCapacityBytes is > 0 && _volumeUsedBytes is { } used
        ? Math.Clamp(used * 100d / _volumeCapacityBytes.Value, 0, 100)
        : 0;
    /// <summary>
    /// The same usage as a 0–1 fraction, for bars that scale instead of filling to 100.
    /// </summary>
    public double VolumeUsageValue => VolumeUsagePercent / 100d;
    public string VolumeStorageSummaryText => L.F($"已用 {VolumeUsedText} / 共 {VolumeCapacityText}");

    public IReadOnlyList<AnalysisListItem> VisibleAnalysisItems => _visibleAnalysisItems;
    public bool HasVisibleAnalysisItems => _visibleAnalysisItems.Count > 0;

    /// <summary>
    /// The last analysis summary is shown only when the current root matches the path that was last
    /// analyzed. Elsewhere, the generic empty text appears instead.
    /// </summary>
    public string AiResultsEmptyText =>
        ScanRoot is null ? L.T("扫描完成后，这里会列出 AI 分析结论。")
        : IsAnalyzing ? L.T("正在分析，结论会陆续显示在这里。")
        : CurrentRootMatchesLastAnalyzedPath() && !string.IsNullOrWhiteSpace(_lastAnalysisSummaryText) ? _lastAnalysisSummaryText
        : L.T("暂无分析结论。开始 AI 分析后，这里会列出达到阈值的项目。");

    /// <summary>
    /// This is recomputed on every read by building provider options. It is notified whenever any
    /// connection field changes.
    /// </summary>
    public bool IsAiProviderConfigured => CreateProviderOptions().IsConfigured;

    /// <summary>
    /// A shared result counts only while its entry has not expired and it is not a fallback. With
    /// includeCacheMarker, results reused from the shared cache count as well.
    /// </summary>
    private static bool IsUsableKnownCloudResult(AiAnalysisResult result, bool includeCacheMarker) =>
        (result.Origin == AiAnalysisResultOrigin.SharedExperience
         || includeCacheMarker && result.Origin == AiAnalysisResultOrigin.CommunityCache)
        && result.SharedEntry is { } entry
        && entry.ExpiresAt > DateTimeOffset.UtcNow
        && !result.LooksLikeFallback();

    /// <summary>
    /// Handed to the analysis service, which calls it once the submission is planned. The model
    /// clock starts only after the user confirms.
    /// </summary>
    private async Task<bool> ConfirmAiSubmissionCoreAsync(AiAnalysisSubmissionPreview preview, CancellationToken cancellationToken)
    {
        // The awaiting-confirmation state is set on the UI thread before the confirmation is
        // requested, so the UI can reflect the wait while it is pending.
        await RunOnAiUiAsync(() =>
        {
            _isAwaitingAiConfirmation = true;
            NotifyAiPreparationChanged();
        });
        // With no ConfirmAiSubmissionAsync handler assigned, confirmed is false and the submission
        // is declined.
        var confirmed = ConfirmAiSubmissionAsync is { } confirm && await confirm(preview, cancellationToken);
        // Progress starts only after confirmation, and only when there is nothing to send or a
        // provider is configured. With items it starts as StartConfirmedAiProgress(true), and with
        // none as StartConfirmedAiProgress(false).
        if (confirmed && (preview.Items.Count == 0 || preview.ProviderConfigured))
            await RunOnAiUiAsync(() => StartConfirmedAiProgress(preview.Items.Count > 0));
        return confirmed;
    }

    public string SelectedAiConnectionId
    {
        get => _selectedAiConnectionId;
        set
        {
            // Any id outside the three known profiles is stored as the disabled id. For example,
            // an unknown or null value turns AI off rather than keeping a profile that cannot be
            // resolved.
            var id = value is AiConnectionOption.DeepSeekId or AiConnectionOption.CustomId or AiConnectionOption.LegacyOllamaId
                ? value
                : AiConnectionOption.DisabledId;
            // The normalized id is the one compared, so re-selecting the current profile does
            // nothing.
            if (!SetProperty(ref _selectedAiConnectionId, id)) return;
            // The profile decides the provider kind; the fields below are assigned together and
            // saved once at the end.
            var suspended = _suspendSettingsSave;
            // The previous suspension state is captured here, so that an outer suspension, such as
            // one from ApplySharedSettings, stays in force after this setter.
            _suspendSettingsSave = true;
            // Both the DeepSeek and the custom profiles map to the OpenAI-compatible provider
            // kind. Only the legacy Ollama profile maps to Ollama.
            SelectedProviderKind = id switch
            {
                AiConnectionOption.DisabledId => AiProviderKind.Disabled,
                AiConnectionOption.LegacyOllamaId => AiProviderKind.Ollama,
                _ => AiProviderKind.OpenAiCompatible
            };
            // DeepSeek overwrites the endpoint, model and effort with fixed values. The custom
            // profile leaves the current fields untouched, so the user's own values persist.
            if (id == AiConnectionOption.DeepSeekId)
            {
                AiEndpoint = AiConnectionOption.DeepSeekEndpoint;
                AiModel = AiConnectionOption.DeepSeekModel;
                AiReasoningEffort = AiConnectionOption.DeepSeekReasoningEffort;
            }
            else if (id == AiConnectionOption.LegacyOllamaId && _legacyOllamaConfiguration is { } ollama)
            {
                AiEndpoint = ollama.Endpoint;
                AiModel = ollama.Model;
                AiReasoningEffort = ollama.ReasoningEffort;
            }
            // The flag is restored before the single save, so the save is skipped only when a
            // caller had already suspended saving.
            _suspendSettingsSave = suspended;
            // The configured flag and the commands are raised again after the grouped assignments,
            // so their final state reflects every field together.
            OnPropertyChanged(nameof(IsAiProviderConfigured));
            RaiseCommandStateChanged();
            SaveSettingsDeferred();
        }
    }

    public AiProviderKind SelectedProviderKind
    {
        get => _selectedProviderKind;
        // The provider kind has a private setter, so it changes only through the connection
        // profile or through shared settings.
        private set => SetAiConnectionValue(ref _selectedProviderKind, value);
    }

    public string AiEndpoint
    {
        get => _aiEndpoint;
        // Null becomes an empty string, so the connection fields are never null.
        set => SetAiConnectionValue(ref _aiEndpoint, value ?? string.Empty);
    }

    public string AiModel
    {
        get => _aiModel;
        set => SetAiConnectionValue(ref _aiModel, value ?? string.Empty);
    }

    public string AiReasoningEffort
    {
        get => _aiReasoningEffort;
        set => SetAiConnectionValue(ref _aiReasoningEffort, value ?? string.Empty);
    }

    public string ApiKey
    {
        get => _apiKey;
        set => SetAiConnectionValue(ref _apiKey, value ?? string.Empty);
    }

    private void SetAiConnectionValue<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // This helper is shared by all the connection fields, and CallerMemberName supplies the
        // property name. Each real change recomputes the configured flag and the commands, then
        // requests a save.
        if (!SetProperty(ref field, value, propertyName)) return;
        OnPropertyChanged(nameof(IsAiProviderConfigured));
        RaiseCommandStateChanged();
        SaveSettingsDeferred();
    }

    public long AnalysisThresholdMb
    {
        get => _analysisThresholdMb;
        set
        {
            // Values below 1 are raised to 1, so 0 or -5 become 1. The threshold-dependent texts
            // on the selected card are refreshed as well.
            if (!SetProperty(ref _analysisThresholdMb, Math.Max(1, value))) return;
            OnPropertyChanged(nameof(AiScopeDescriptionText));
            OnPropertyChanged(nameof(IsSelectedBelowAnalysisThreshold));
            OnPropertyChanged(nameof(SelectedAiReasonText));
            OnPropertyChanged(nameof(SelectedAiOriginText));
            OnPropertyChanged(nameof(HasSelectedAiReason));
            SaveSettingsDeferred();
        }
    }

    public long VisualFolderDisplayThresholdMb
    {
        get => _visualFolderDisplayThresholdMb;
        set
        {
            // The same floor of 1 applies here. Only a real change triggers a save.
            if (SetProperty(ref _visualFolderDisplayThresholdMb, Math.Max(1, value))) SaveSettingsDeferred();
        }
    }

    public int MaxAiBatchSize
    {
        get => _maxAiBatchSize;
        set
        {
            // SetProperty compares the normalized value. So an input that normalizes to the
            // current size changes nothing and does not save.
            if (!SetProperty(ref _maxAiBatchSize, AppSettings.NormalizeAiBatchSize(value))) return;
            OnPropertyChanged(nameof(AiBatchSizeSummaryText));
            SaveSettingsDeferred();
        }
    }

    public bool IsAiTokenSavingModeEnabled
    {
        get => _isAiTokenSavingModeEnabled;
        set
        {
            if (SetProperty(ref _isAiTokenSavingModeEnabled, value)) SaveSettingsDeferred();
        }
    }

    public int MaxAiAnalysisTokens
    {
        get => _maxAiAnalysisTokens;
        set
        {
            // The comparison uses the clamped value. For example, when the budget is already
            // 10,000, setting 1 changes nothing and does not save.
            if (SetProperty(ref _maxAiAnalysisTokens, Math.Clamp(value, MinAiAnalysisTokens, MaxAiAnalysisTokensLimit))) SaveSettingsDeferred();
        }
    }

    public string SettingsSaveErrorText
    {
        get => _settingsSaveErrorText;
        private set => SetProperty(ref _settingsSaveErrorText, value);
    }

    /// <summary>
    /// Takes the settings another tab saved. The tab keeps its own RootPath, and nothing is saved
    /// again here, so tabs never echo saves to each other.
    /// </summary>
    internal void ApplySharedSettings(AppSettings settings, string? apiKey)
    {
        // All the assignments below run with saving suspended, so each one updates the UI without
        // saving.
        var suspended = _suspendSettingsSave;
        _suspendSettingsSave = true;
        try
        {
            AnalysisThresholdMb = settings.AnalysisThresholdMb;
            VisualFolderDisplayThresholdMb = settings.VisualFolderDisplayThresholdMb;
            MaxAiBatchSize = settings.MaxAiBatchSize;
            IsAiTokenSavingModeEnabled = settings.IsAiTokenSavingModeEnabled;
            MaxAiAnalysisTokens = settings.MaxAiAnalysisTokens;
            SelectedThemeId = settings.ThemeId;
            // A null reduce-motion value leaves the current setting unchanged.
            if (settings.IsReduceMotionEnabled is { } reduceMotion) IsReduceMotionEnabled = reduceMotion;
            // The profile is applied before the stored connection fields. Choosing DeepSeek first
            // writes its fixed endpoint and model, and then the next lines overwrite them with the
            // stored values. As a result, the stored settings win.
            SelectedAiConnectionId = AiConnectionOption.ResolveProfile(settings);
            SelectedProviderKind = settings.ProviderKind;
            AiEndpoint = settings.AiEndpoint;
            AiModel = settings.AiModel;
            AiReasoningEffort = settings.AiReasoningEffort;
            ApiKey = apiKey ?? string.Empty;
            HideAiDisclaimer = settings.HideAiDisclaimer;
            // The field is written directly and notified only when it differs, so no guide-related
            // setter side effects run.
            if (_hasCompletedExplorerGuide != settings.HasCompletedExplorerGuide)
            {
                _hasCompletedExplorerGuide = settings.HasCompletedExplorerGuide;
                OnPropertyChanged(nameof(HasCompletedExplorerGuide));
            }
            SelectedLanguage = settings.Language;
        }
        finally
        {
            // The finally block restores the earlier state even if a setter throws, so saving is
            // never left suspended.
            _suspendSettingsSave = suspended;
        }
    }

    public bool IsAiSetupOpen
    {
        get => _isAiSetupOpen;
        private set
        {
            // Opening or closing setup changes command availability and whether the focus-mode
            // toggle shows and responds.
            if (!SetProperty(ref _isAiSetupOpen, value)) return;
            RaiseCommandStateChanged();
            CloseAiSetupCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(IsFocusModeToggleVisible));
            OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
            OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
        }
    }

    public bool IsAiSetupSaving
    {
        get => _isAiSetupSaving;
        private set
        {
            // Close, back and save are re-evaluated so that they reflect whether setup is
            // currently saving.
            if (!SetProperty(ref _isAiSetupSaving, value)) return;
            CloseAiSetupCommand.RaiseCanExecuteChanged();
            BackAiSetupCommand.RaiseCanExecuteChanged();
            SaveAiSetupAndAnalyzeCommand.RaiseCanExecuteChanged();
        }
    }

    public string AiSetupEndpoint
    {
        get => _aiSetupEndpoint;
        set => SetAiSetupValue(ref _aiSetupEndpoint, value);
    }

    public string AiSetupModel
    {
        get => _aiSetupModel;
        set => SetAiSetupValue(ref _aiSetupModel, value);
    }

    public string AiSetupApiKey
    {
        get => _aiSetupApiKey;
        set => SetAiSetupValue(ref _aiSetupApiKey, value);
    }

    public string AiSetupReasoningEffort
    {
        get => _aiSetupReasoningEffort;
        set => SetAiSetupValue(ref _aiSetupReasoningEffort, value);
    }

    private void SetAiSetupValue(ref string field, string? value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Null is stored as an empty string. Any edit clears the previous error and re-evaluates
        // whether setup can save.
        if (!SetProperty(ref field, value ?? string.Empty, propertyName)) return;
        ClearAiSetupError();
        OnPropertyChanged(nameof(AiSetupCanSave));
        SaveAiSetupAndAnalyzeCommand.RaiseCanExecuteChanged();
    }

    public string AiSetupErrorText
    {
        get => _aiSetupErrorText;
        private set => SetProperty(ref _aiSetupErrorText, value);
    }

    /// <summary>
    /// The page is matched against exact strings. A value that is none of the three shows no page
    /// body.
    /// </summary>
    public bool ShowAiProviderChoices => _aiSetupPage == "Channels";
    public bool ShowDeepSeekSetup => _aiSetupPage == "DeepSeek";
    public bool ShowCustomAiSetup => _aiSetupPage == "Custom";

    /// <summary>
    /// The channel page and any unknown page both fall back to the choose-a-service title.
    /// </summary>
    public string AiSetupTitle => _aiSetupPage switch
    {
        "DeepSeek" => L.T("配置 DeepSeek"),
        "Custom" => L.T("自定义 OpenAI 兼容接口"),
        _ => L.T("选择 AI 分析服务")
    };

    /// <summary>
    /// DeepSeek needs only the key; a custom service needs its endpoint and model. The choice page
    /// never saves.
    /// </summary>
    public bool AiSetupCanSave => ShowDeepSeekSetup
        ? !string.IsNullOrWhiteSpace(AiSetupApiKey)
        : ShowCustomAiSetup && !string.IsNullOrWhiteSpace(AiSetupEndpoint) && !string.IsNullOrWhiteSpace(AiSetupModel);

    /// <summary>
    /// When setup was opened for reanalysis or from settings, the button text reads as a plain save
    /// rather than save-and-analyze.
    /// </summary>
    public string AiSetupSaveButtonText => _aiSetupForReanalysis || _aiSetupReturnsToSettings
        ? L.T("保存")
        : L.T("保存并分析");

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set
        {
            // Unlike most toggles here, this setter is public, and each change re-evaluates
            // commands and the focus-mode controls.
            if (!SetProperty(ref _isSettingsOpen, value)) return;
            RaiseCommandStateChanged();
            OnPropertyChanged(nameof(IsFocusModeToggleVisible));
            OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
            OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
        }
    }

    public bool IsFocusMode
    {
        get => _isFocusMode;
        private set
        {
            // Focus mode hides the scan runner and the overlay, so those properties are notified
            // along with the toggle's own state.
            if (!SetProperty(ref _isFocusMode, value)) return;
            OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
            OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
            OnPropertyChanged(nameof(IsFocusModeToggleVisible));
            OnPropertyChanged(nameof(IsScanRunnerActive));
            OnPropertyChanged(nameof(ShowScanProgressOverlay));
        }
    }

    public void ToggleFocusMode()
    {
        // Presses are ignored while the toggle is not interactive.
        if (!IsFocusModeToggleInteractive) return;
        IsFocusMode = !IsFocusMode;
        // The last guide step asks the user to press this button, so pressing it ends the guide.
        if (IsExplorerGuideOpen && ExplorerGuideStep == 2) DismissExplorerGuide();
    }

    /// <summary>
    /// Leaving focus mode skips the interactivity check, so it always works.
    /// </summary>
    public void ExitFocusMode() => IsFocusMode = false;

    public bool IsDontShowExplorerGuideChecked
    {
        get => _isDontShowExplorerGuideChecked;
        set => SetProperty(ref _isDontShowExplorerGuideChecked, value);
    }

    private sealed partial class LocalHistoryRestore
    {
        /// <summary>
        /// The fields are declared non-null with null!, so whoever creates a restore must assign
        /// all of them before it is used.
        /// </summary>
        internal MainWindowViewModel MainWindow = null!;
        internal long revision;
        internal FileSystemNode snapshot = null!;
        internal AiProviderOptions provider = null!;
        internal ScanSessionOptions options = null!;
    }
}
