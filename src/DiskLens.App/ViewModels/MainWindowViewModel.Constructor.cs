/*
 * Sets up the main window view model's starting state from loaded settings and injected services,
 * then binds each user command to a handler and an enable check. The constructor copies the
 * services, clamps or defaults numeric settings, loads the available drives, creates the commands,
 * and finally calls the other partial initializers. Many enable checks and computed flags test the
 * same overlay flags (settings, help, AI setup, scan report, navigation notice, location picker,
 * explorer guide), so an open overlay disables the commands behind it. Setters for those flags
 * notify the computed properties that read them and call RaiseCommandStateChanged so bound
 * controls re-query their enabled state. Theme, reduced-motion and root-path changes are saved
 * through SaveSettingsDeferred.
 */
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SafeCleanup;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Core.SharedKnowledge;
using DiskLens.Core.Visualization;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly Stopwatch _analysisClock = new();
    /// <summary>
    /// Paths here are compared case-sensitively (Ordinal), while the recycle set and the analysis
    /// item index ignore case.
    /// </summary>
    private readonly HashSet<string> _cleanupChanges = new(StringComparer.Ordinal);
    private string _activeAiScopePath = string.Empty;
    private string _aiUsageSummaryText = string.Empty;
    private string _aiUsageDetailText = string.Empty;
    /// <summary>
    /// Starts on the first entry of AnalysisConclusionFilterModes, so the bound selector opens on a
    /// listed option.
    /// </summary>
    private string _analysisConclusionFilterMode = "AI分析结论";
    public IReadOnlyList<string> AnalysisConclusionFilterModes { get; } = ["AI分析结论", "可以考虑删", "不建议删"];
    private IReadOnlyList<VisualExplorerItem> _conclusionFilterItems = [];
    private readonly VisualExplorerBuilder _visualExplorerBuilder = new();
    /// <summary>
    /// Starts as the empty index rather than null, so lookups made before any scan still have an
    /// index to query.
    /// </summary>
    private FileSystemNodeIndex _scanNodeIndex = FileSystemNodeIndex.Empty;
    private readonly Stack<FileSystemNode> _navigationHistory = new();
    private IReadOnlyList<AnalysisListItem> _visibleAnalysisItems = [];
    private IReadOnlyList<VisualExplorerItem> _visualExplorerItems = [];
    private IReadOnlyList<VisualExplorerItem> _visibleVisualExplorerItems = [];
    private string _apiKey = string.Empty;
    private string _aiSetupPage = "Channels";
    private string _aiSetupEndpoint = string.Empty;
    private string _aiSetupModel = string.Empty;
    private string _aiSetupApiKey = string.Empty;
    private string _aiSetupReasoningEffort = string.Empty;
    private string _aiSetupErrorText = string.Empty;
    private string _scanLocationErrorText = string.Empty;
    private string _statusText = L.T("准备就绪");
    private string _settingsSaveErrorText = string.Empty;
    private string _scanCurrentPathText = L.T("等待扫描任务...");
    private string _lastAnalyzedRootPath = string.Empty;
    private string _lastAnalysisSummaryText = string.Empty;
    /// <summary>
    /// Matches the first entry of DisplaySortModes; the DisplaySortMode setter falls back to the
    /// same string when given a blank value.
    /// </summary>
    private string _displaySortMode = "大小";
    public IReadOnlyList<string> DisplaySortModes { get; } = ["大小", "名称", "项目数"];
    /// <summary>
    /// Matches the first entry of DisplayFilterModes and is the fallback the DisplayFilterMode
    /// setter uses for blank input.
    /// </summary>
    private string _displayFilterMode = "全部项目";
    public IReadOnlyList<string> DisplayFilterModes { get; } = ["全部项目", "文件夹", "文件", "更多项目"];
    private readonly CustomCleanupStore _customCleanupStore = new();
    private string _lastRenderedAnalysisFeedback = "";
    private string _lastRenderedCompletedScanStatus = "";
    public TreemapPurposeRevealBatch TreemapPurposeReveals { get; } = new();
    /// <summary>
    /// An empty frozen set with an ordinal comparer stands for "nothing selected", so readers never
    /// need a null check.
    /// </summary>
    private IReadOnlySet<string> _reanalysisSelectedPaths = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);
    /// <summary>
    /// OrdinalIgnoreCase lets two spellings of the same path that differ only in letter case, such
    /// as "C:\Temp" and "c:\temp", count as one pending entry.
    /// </summary>
    private readonly HashSet<string> _pendingRecyclePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// With an initial and maximum count of 1, at most one caller holds this gate at a time, so
    /// local removals that wait on it run one after another.
    /// </summary>
    private readonly SemaphoreSlim _localRemovalGate = new(1, 1);
    private string _refreshStatusText = string.Empty;
    public IReadOnlyList<ScanReadIssueRow> ScanReadIssueRows { get; private set; } = [];
    private string _settingsSection = "analysis";
    private readonly HashSet<string> _sharedMissingPaths = new(StringComparer.Ordinal);
    private string _sharedSummaryBaseText = string.Empty;
    private string _sharedSummaryText = string.Empty;
    /// <summary>
    /// Lookup progress starts at the Preparing stage with every count at zero.
    /// </summary>
    private SharedLookupProgress _sharedLookupProgress = new(SharedLookupStage.Preparing, 0, 0, 0, 0);
    /// <summary>
    /// Upload status starts Idle with zero counts until an upload reports progress.
    /// </summary>
    private SharedUploadStatus _sharedUploadStatus = new(SharedUploadStage.Idle, 0, 0, 0, 0);
    private bool _isAiSidebarSelected = true;
    /// <summary>
    /// Case-insensitive keys, so an analysis item is found by path regardless of letter case.
    /// </summary>
    private readonly Dictionary<string, AnalysisListItem> _analysisItemIndex = new(StringComparer.OrdinalIgnoreCase);
    private bool _isScanProgressIndeterminate = true;

    /// <summary>
    /// Defaults to Completed, so the state reads as completed before any scan has run.
    /// </summary>
    internal ScanTaskState LastScanOutcome { get; private set; } = ScanTaskState.Completed;

    /// <summary>
    /// Copies services and settings into fields first, then builds the commands, then runs the
    /// partial initializers. The command predicates only read state when they are evaluated, but
    /// the initializers run after every command here exists.
    /// </summary>
    public MainWindowViewModel(
        DirectoryScanner scanner,
        IFolderPickerService folderPickerService,
        DeletionPolicyService deletionPolicyService,
        IFileLocationService fileLocationService,
        IRecycleBinService recycleBinService,
        AiAnalysisService aiAnalysisService,
        AppSettingsStore settingsStore,
        AppSecretStore secretStore,
        AppSettings settings,
        string initialApiKey)
    {
        _scanner = scanner;
        _folderPickerService = folderPickerService;
        _deletionPolicyService = deletionPolicyService;
        _fileLocationService = fileLocationService;
        _recycleBinService = recycleBinService;
        _aiAnalysisService = aiAnalysisService;
        _settingsStore = settingsStore;
        _secretStore = secretStore;
        _rootPath = settings.RootPath;
        // Zero or negative stored thresholds become 1 MB; for example, -5 gives Math.Max(1, -5) =
        // 1.
        _analysisThresholdMb = Math.Max(1, settings.AnalysisThresholdMb);
        // A non-positive setting falls back to 512 first, so 0 becomes 512 and 300 stays 300; the
        // outer Math.Max then only guards the lower bound of 1.
        _visualFolderDisplayThresholdMb = Math.Max(1, settings.VisualFolderDisplayThresholdMb <= 0 ? 512 : settings.VisualFolderDisplayThresholdMb);
        _selectedProviderKind = settings.ProviderKind;
        _selectedAiConnectionId = AiConnectionOption.ResolveProfile(settings);
        _aiEndpoint = settings.AiEndpoint;
        _aiModel = settings.AiModel;
        _aiReasoningEffort = settings.AiReasoningEffort;
        // Only an Ollama provider in the saved settings fills _legacyOllamaConfiguration. Once it
        // is non-null, AiConnectionOptions switches to the list that includes the legacy Ollama
        // entry.
        if (settings.ProviderKind == AiProviderKind.Ollama)
        {
            _legacyOllamaConfiguration = (_aiEndpoint, _aiModel, _aiReasoningEffort);
        }
        _apiKey = initialApiKey;
        // The stored batch size passes through AppSettings.NormalizeAiBatchSize instead of being
        // used raw.
        _maxAiBatchSize = AppSettings.NormalizeAiBatchSize(settings.MaxAiBatchSize);
        _isAiTokenSavingModeEnabled = settings.IsAiTokenSavingModeEnabled;
        // Non-positive values default to 100,000 tokens before clamping to [MinAiAnalysisTokens,
        // MaxAiAnalysisTokensLimit]; for example, 0 becomes 100,000 and is then clamped, and an
        // oversized value drops to the limit.
        _maxAiAnalysisTokens = Math.Clamp(settings.MaxAiAnalysisTokens <= 0 ? 100_000 : settings.MaxAiAnalysisTokens, MinAiAnalysisTokens, MaxAiAnalysisTokensLimit);
        _selectedThemeId = ThemeCatalog.Normalize(settings.ThemeId);
        _hasCompletedExplorerGuide = settings.HasCompletedExplorerGuide;
        // The "don't show again" box starts checked exactly when the guide was already completed.
        _isDontShowExplorerGuideChecked = settings.HasCompletedExplorerGuide;
        // A null saved preference falls back to the Windows client-area animation setting,
        // inverted: reduce motion when the system has those animations off.
        _isReduceMotionEnabled = settings.IsReduceMotionEnabled ?? !SystemParameters.ClientAreaAnimation;
        // The guide opens at startup unless it was completed before.
        _isExplorerGuideOpen = !_hasCompletedExplorerGuide;
        _hideAiDisclaimer = settings.HideAiDisclaimer;
        AnalysisItems = [];
        // Drives are read once here; NoAvailableDrives and the guide texts depend on this
        // collection's count.
        AvailableDrives = new ObservableCollection<DriveScanOption>(LoadAvailableDrives());

        // Scanning needs CanStartNewScan and no open overlay, so the button stays disabled behind
        // the picker, settings, help, AI setup, notice or report.
        ScanCommand = new AsyncRelayCommand(StartScanAsync, () => CanStartNewScan && !IsScanLocationPickerOpen && !IsSettingsOpen && !IsHelpOpen && !IsAiSetupOpen && !IsScanNavigationNoticeOpen && !IsScanReportOpen);
        SelectScanRootCommand = new AsyncRelayCommand(
            SelectScanRootAsync,
            parameter => parameter is string && CanSelectScanRoot);
        BrowseScanFolderCommand = new AsyncRelayCommand(
            parameter => BrowseScanFolderAsync(parameter),
            _ => CanBrowseForLocation);
        BrowseFolderFromHomeCommand = new AsyncRelayCommand(BrowseFolderFromHomeAsync, () => CanBrowseFromHome);
        CloseScanLocationPickerCommand = new RelayCommand(CloseScanLocationPicker);
        // Cancel is enabled while any of four busy states is true: scanning, analyzing, queued or
        // refreshing.
        CancelScanCommand = new RelayCommand(CancelCurrentWork, () => IsScanning || IsAnalyzing || IsScanQueued || IsRefreshing);
        // The notice can only be opened during a scan; closing it is always allowed.
        ShowScanNavigationNoticeCommand = new RelayCommand(() => IsScanNavigationNoticeOpen = true, () => IsScanning);
        CloseScanNavigationNoticeCommand = new RelayCommand(() => IsScanNavigationNoticeOpen = false);
        AnalyzeCommand = new AsyncRelayCommand(
            AnalyzeOrConfigureAsync,
            () => ScanRoot is not null && !IsScanning && !IsAnalyzing && !IsRefreshing && !IsAiSetupOpen && !IsScanReportOpen && !IsReanalysisSelectionMode && !IsCustomCleanupSelectionMode);
        OpenAiSetupCommand = new RelayCommand(OpenAiSetup, () => ScanRoot is not null && !IsScanning && !IsAnalyzing && !IsRefreshing && !IsAiSetupOpen && !IsScanReportOpen);
        ConfigureAiConnectionCommand = new RelayCommand(OpenAiSetupFromSettings, () => !IsScanning && !IsAnalyzing && !IsAiSetupOpen);
        // Closing AI setup is blocked while a save is in progress.
        CloseAiSetupCommand = new RelayCommand(CloseAiSetup, () => !IsAiSetupSaving);
        ChooseDeepSeekCommand = new RelayCommand(ChooseDeepSeekSetup, () => IsAiSetupOpen && ShowAiProviderChoices);
        ChooseCustomAiCommand = new RelayCommand(ChooseCustomAiSetup, () => IsAiSetupOpen && ShowAiProviderChoices);
        BackAiSetupCommand = new RelayCommand(BackAiSetup, () => IsAiSetupOpen && !ShowAiProviderChoices && !IsAiSetupSaving);
        // Saving requires the setup to be open, not already saving, and AiSetupCanSave to be true.
        SaveAiSetupAndAnalyzeCommand = new AsyncRelayCommand(SaveAiSetupAndAnalyzeAsync, () => IsAiSetupOpen && !IsAiSetupSaving && AiSetupCanSave);
        OpenLocationCommand = new AsyncRelayCommand(OpenLocationAsync, _ => CanOpenSelectedLocation());
        // The parameter is resolved to a node first; a parameter that resolves to no node disables
        // the command.
        RecycleCommand = new AsyncRelayCommand(RecycleAsync, item => ResolveTargetNode(item) is { } node && CanRecycleNode(node), true);
        OpenAnalysisItemLocationCommand = new AsyncRelayCommand(OpenLocationAsync, item => ResolveTargetNode(item) is { } node && CanOpenNodeLocation(node));
        RecycleAnalysisItemCommand = new AsyncRelayCommand(RecycleAsync, item => ResolveTargetNode(item) is { } node && CanRecycleNode(node), true);
        // Only directory nodes can be zoomed into. The action toggles that node's expansion, and a
        // non-node parameter reaches ToggleVisualItem as null.
        ZoomIntoNodeCommand = new RelayCommand(parameter => ToggleVisualItem(parameter as FileSystemNode), parameter => parameter is FileSystemNode node && node.IsDirectory && CanNavigateVisualTree);
        ZoomOutCommand = new RelayCommand(ZoomOut, () => CanNavigateVisualTree && CanZoomOut);
        // Reset needs a scan root and a non-blank expanded path, so it is off when already at the
        // top level.
        ResetZoomCommand = new RelayCommand(ResetZoom, () => CanNavigateVisualTree && ScanRoot is not null && !string.IsNullOrWhiteSpace(_expandedVisualPath));
        // Non-string parameters are ignored; the setter normalizes the id.
        SelectThemeCommand = new RelayCommand(parameter => { if (parameter is string id) SelectedThemeId = id; });
        OpenSettingsCommand = new RelayCommand(() => IsSettingsOpen = true);
        CloseSettingsCommand = new RelayCommand(() => IsSettingsOpen = false);
        ResetExplorerGuideCommand = new RelayCommand(ResetExplorerGuide, () => !IsScanning && !IsAnalyzing);
        HelpCommand = new RelayCommand(() => IsHelpOpen = true);
        CloseHelpCommand = new RelayCommand(() => IsHelpOpen = false);
        ShowExplorerGuideCommand = new RelayCommand(() =>
        {
            IsHelpOpen = false;
            // Opening from help jumps to step 2 when a scan root exists, skipping step 1;
            // otherwise it starts at step 0.
            SetExplorerGuideStep(ScanRoot is null ? 0 : 2);
            IsExplorerGuideOpen = true;
        });
        DismissExplorerGuideCommand = new RelayCommand(DismissExplorerGuide);
        // These partial initializers set up the remaining commands and state after all commands
        // above exist.
        InitializeScanReportCommands();
        InitializeRefreshCommands();
        InitializeSharedKnowledgeCommands();
        InitializeCustomCleanupSelection();
        InitializeSettingsNavigation();
        InitializeRecycling();
    }

    public ObservableCollection<AnalysisListItem> AnalysisItems { get; }
    public ObservableCollection<DriveScanOption> AvailableDrives { get; }
    public bool NoAvailableDrives => AvailableDrives.Count == 0;
    public string NoDriveMessageText => NoAvailableDrives ? L.T("没有检测到已就绪的磁盘。可以改选文件夹。") : string.Empty;
    /// <summary>
    /// A non-blank picker error message takes precedence over the no-drive message.
    /// </summary>
    public string ScanLocationPickerMessageText =>
        string.IsNullOrWhiteSpace(_scanLocationErrorText) ? NoDriveMessageText : _scanLocationErrorText;
    /// <summary>
    /// Returns the standard options unless an Ollama configuration was captured at construction.
    /// </summary>
    public IReadOnlyList<AiConnectionOption> AiConnectionOptions => _legacyOllamaConfiguration is null
        ? AiConnectionOption.Standard
        : AiConnectionOption.WithLegacyOllama;

    public AsyncRelayCommand ScanCommand { get; }
    public AsyncRelayCommand SelectScanRootCommand { get; }
    public AsyncRelayCommand BrowseScanFolderCommand { get; }
    public AsyncRelayCommand BrowseFolderFromHomeCommand { get; }
    public RelayCommand CloseScanLocationPickerCommand { get; }
    public RelayCommand CancelScanCommand { get; }
    public RelayCommand ShowScanNavigationNoticeCommand { get; }
    public RelayCommand CloseScanNavigationNoticeCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public RelayCommand OpenAiSetupCommand { get; }
    public RelayCommand ConfigureAiConnectionCommand { get; }
    public RelayCommand CloseAiSetupCommand { get; }
    public RelayCommand ChooseDeepSeekCommand { get; }
    public RelayCommand ChooseCustomAiCommand { get; }
    public RelayCommand BackAiSetupCommand { get; }
    public AsyncRelayCommand SaveAiSetupAndAnalyzeCommand { get; }
    public AsyncRelayCommand OpenLocationCommand { get; }
    public AsyncRelayCommand RecycleCommand { get; }
    public AsyncRelayCommand OpenAnalysisItemLocationCommand { get; }
    public AsyncRelayCommand RecycleAnalysisItemCommand { get; }
    public RelayCommand ZoomIntoNodeCommand { get; }
    public RelayCommand ZoomOutCommand { get; }
    public RelayCommand ResetZoomCommand { get; }
    public RelayCommand SelectThemeCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }
    public RelayCommand ResetExplorerGuideCommand { get; }
    public RelayCommand HelpCommand { get; }
    public RelayCommand CloseHelpCommand { get; }
    public RelayCommand ShowExplorerGuideCommand { get; }
    public RelayCommand DismissExplorerGuideCommand { get; }

    public bool IsHelpOpen
    {
        get => _isHelpOpen;
        private set
        {
            // Only a real change notifies dependents. Every focus-mode flag reads IsHelpOpen, and
            // command enable checks test it, so both must refresh.
            if (SetProperty(ref _isHelpOpen, value))
            {
                RaiseCommandStateChanged();
                OnPropertyChanged(nameof(IsFocusModeToggleVisible));
                OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
                OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
            }
        }
    }

    public bool HasCompletedExplorerGuide => _hasCompletedExplorerGuide;

    public bool IsExplorerGuideOpen
    {
        get => _isExplorerGuideOpen;
        set
        {
            // The guide flag feeds the focus-mode flags, the treemap context menu and navigation
            // checks, so all of them are notified and commands re-queried.
            if (SetProperty(ref _isExplorerGuideOpen, value))
            {
                OnPropertyChanged(nameof(IsFocusModeToggleVisible));
                OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
                OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
                OnPropertyChanged(nameof(ShowScanProgressOverlay));
                OnPropertyChanged(nameof(IsTreemapContextMenuEnabled));
                RaiseCommandStateChanged();
            }
        }
    }

    /// <summary>
    /// The toggle needs something to show (a result, a running scan or focus mode already on) and
    /// no overlay. The guide only allows it on its last step, whose text points the user at the
    /// full-screen button.
    /// </summary>
    public bool IsFocusModeToggleVisible
        => (HasScanResult || IsScanning || IsFocusMode)
            && !IsScanLocationPickerOpen
            && !IsSettingsOpen
            && !IsHelpOpen
            && !IsAiSetupOpen
            && !IsScanNavigationNoticeOpen
            && !IsScanReportOpen
            && (!IsExplorerGuideOpen || ExplorerGuideStep == 2);

    /// <summary>
    /// Navigation stays hidden whenever the guide is open, even on the step where the toggle itself
    /// is visible.
    /// </summary>
    public bool IsFocusModeNavigationVisible => IsFocusMode && IsFocusModeToggleVisible && !IsExplorerGuideOpen;

    /// <summary>
    /// Shared by the zoom commands: any scan, refresh, queued scan or overlay blocks tree
    /// navigation.
    /// </summary>
    private bool CanNavigateVisualTree =>
        !IsScanning
        && !IsRefreshing
        && !IsExplorerGuideOpen
        && !IsSettingsOpen
        && !IsHelpOpen
        && !IsScanLocationPickerOpen
        && !IsAiSetupOpen
        && !IsScanNavigationNoticeOpen
        && !IsScanReportOpen
        && !IsScanQueued;

    public bool IsFocusModeToggleInteractive => IsFocusModeToggleVisible && !IsRefreshing;

    /// <summary>
    /// The progress overlay is shown during a scan only outside focus mode.
    /// </summary>
    public bool ShowScanProgressOverlay => IsScanning && !IsFocusMode;

    public string ScanCurrentPathText => _scanCurrentPathText;

    /// <summary>
    /// "N0" formats with group separators and no decimals, for example 1234567 becomes "1,234,567"
    /// in a culture that groups with commas.
    /// </summary>
    public string ScanFilesCountText => _filesScanned.ToString("N0");

    public string ScanDirectoriesCountText => _directoriesScanned.ToString("N0");

    public string ScanDiscoveredSizeText => FormatBytes(GetDisplayedDiscoveredBytes());

    public bool IsTreemapContextMenuEnabled => !IsExplorerGuideOpen && !IsCustomCleanupSelectionMode;

    public bool IsScanLocationPickerOpen
    {
        get => _isScanLocationPickerOpen;
        private set
        {
            // The picker flag feeds the focus-mode flags and the browse and select checks, so all
            // of them refresh on change.
            if (SetProperty(ref _isScanLocationPickerOpen, value))
            {
                OnPropertyChanged(nameof(IsFocusModeToggleVisible));
                OnPropertyChanged(nameof(IsFocusModeNavigationVisible));
                OnPropertyChanged(nameof(IsFocusModeToggleInteractive));
                RaiseCommandStateChanged();
            }
        }
    }

    /// <summary>
    /// Browsing from inside the picker and selecting a root use the same condition: picker open, no
    /// external picker showing, and a new scan allowed.
    /// </summary>
    private bool CanBrowseForLocation => IsScanLocationPickerOpen && !_isExternalLocationPickerOpen && CanStartNewScan;
    /// <summary>
    /// Browsing from the home screen requires the picker to be closed, the reverse of the in-picker
    /// browse.
    /// </summary>
    private bool CanBrowseFromHome =>
        !_isExternalLocationPickerOpen
        && !IsScanLocationPickerOpen
        && !IsScanning
        && !IsAnalyzing
        && !IsExplorerGuideOpen
        && !IsSettingsOpen
        && !IsHelpOpen;
    private bool CanSelectScanRoot => IsScanLocationPickerOpen && !_isExternalLocationPickerOpen && CanStartNewScan;

    public int ExplorerGuideStep => _explorerGuideStep;

    /// <summary>
    /// Any step other than 0 or 1 shows the third label, so values above 2 still read as the last
    /// step.
    /// </summary>
    public string ExplorerGuideStepText => ExplorerGuideStep switch
    {
        0 => "01 / 03",
        1 => "02 / 03",
        _ => "03 / 03"
    };

    public string ExplorerGuideTitleText => ExplorerGuideStep switch
    {
        0 => L.T("从新扫描开始"),
        1 => L.T("选择整盘，或指定文件夹"),
        _ => L.T("扫描完成，试试全屏浏览")
    };

    public string ExplorerGuideBodyText => ExplorerGuideStep switch
    {
        0 => NoAvailableDrives
            ? L.T("启动时没有检测到已就绪磁盘。仍可点击这里，再选择文件夹进行扫描。")
            : L.T("每次扫描都从这里开始。点击高亮按钮后，先挑选一个磁盘。"),
        1 => NoAvailableDrives
            ? L.T("当前没有已就绪的磁盘。请插入并连接磁盘后重试，或选择文件夹。")
            : L.T("点磁盘卡片扫描整个盘；也可选择文件夹进行扫描。"),
        _ => L.T("扫描结果已就绪。点击文件块工具栏右侧的全屏按钮，进入全屏浏览；再点一次即可返回工作台。")
    };

    public bool IsReduceMotionEnabled
    {
        get => _isReduceMotionEnabled;
        set
        {
            // Dependent motion flags are refreshed and the choice is saved only when the value
            // actually changes.
            if (SetProperty(ref _isReduceMotionEnabled, value))
            {
                OnPropertyChanged(nameof(IsViewportMotionEnabled));
                OnPropertyChanged(nameof(IsScanRunnerActive));
                OnPropertyChanged(nameof(IsAiActivityAnimated));
                SaveSettingsDeferred();
            }
        }
    }

    public bool IsViewportMotionEnabled => !IsReduceMotionEnabled;

    /// <summary>
    /// The scan runner animation needs a scan, no focus mode and motion enabled.
    /// </summary>
    public bool IsScanRunnerActive => IsScanning && !IsFocusMode && IsViewportMotionEnabled;

    public string DisplaySortMode
    {
        get => _displaySortMode;
        set
        {
            // A blank value is replaced by the default sort mode before comparison, so the mode
            // never becomes empty. A real change rebuilds the visible items and tries to keep the
            // currently shown file.
            if (SetProperty(ref _displaySortMode, string.IsNullOrWhiteSpace(value) ? "大小" : value))
            {
                RebuildVisibleVisualExplorerItems(preferExistingFile: true);
            }
        }
    }

    public string DisplayFilterMode
    {
        get => _displayFilterMode;
        set
        {
            // As with sorting, blank input falls back to the default filter and a change rebuilds
            // the visible items.
            if (SetProperty(ref _displayFilterMode, string.IsNullOrWhiteSpace(value) ? "全部项目" : value))
            {
                RebuildVisibleVisualExplorerItems(preferExistingFile: true);
            }
        }
    }

    public IReadOnlyList<ThemeOption> ThemeOptions => ThemeCatalog.Options;

    public string SelectedThemeId
    {
        get => _selectedThemeId;
        set
        {
            // The id is normalized before comparison, so change detection and the saved value both
            // use the normalized id.
            var normalized = ThemeCatalog.Normalize(value);
            if (SetProperty(ref _selectedThemeId, normalized))
            {
                SaveSettingsDeferred();
                OnPropertyChanged(nameof(IsNightThemeSelected));
                OnPropertyChanged(nameof(IsWarmThemeSelected));
                OnPropertyChanged(nameof(IsDayThemeSelected));
            }
        }
    }

    /// <summary>
    /// Each theme flag compares against a fixed id, and all three are notified from the
    /// SelectedThemeId setter.
    /// </summary>
    public bool IsNightThemeSelected => SelectedThemeId == "01";
    public bool IsWarmThemeSelected => SelectedThemeId == "02";
    public bool IsDayThemeSelected => SelectedThemeId == "03";

    public string RootPath
    {
        get => _rootPath;
        set
        {
            // A new root refreshes volume capacity before the location, status and usage texts are
            // notified, so those texts read the updated capacity. The new root is also saved and
            // command states re-queried.
            if (SetProperty(ref _rootPath, value))
            {
                RefreshVolumeCapacity(value);
                SaveSettingsDeferred();
                RaiseCommandStateChanged();
                OnPropertyChanged(nameof(CurrentLocationText));
                OnPropertyChanged(nameof(ScanStatusDetailText));
                OnPropertyChanged(nameof(VolumeUsagePercent));
            }
        }
    }
}
