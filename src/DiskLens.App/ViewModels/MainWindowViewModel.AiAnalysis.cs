/*
 * Runs AI analysis over a finished scan and maps the results back onto the displayed file tree. It
 * also drives the AI provider setup panel, navigation of the visual tree, and pruning of locally
 * removed items. An analysis run checks shared-knowledge consent and network state, then calls the
 * analysis service off the UI thread. The results go through ApplyAnalysisResultsAndReportAsync,
 * which swaps in a new snapshot with ApplySnapshotAsync and rebuilds the analysis list. Most steps
 * first compare ScanRoot to the snapshot captured at the start, so a rescan or removal that
 * happens meanwhile makes stale results be dropped. If the run stops on the token budget and the
 * user agrees, the method calls itself on only the remaining fallback paths, and IsAnalyzing stays
 * true across that handoff.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Runs one analysis pass; selectedPaths limits which items are submitted and is also how the
    /// budget continuation re-enters this method. Each await may let a rescan, a dispose or another
    /// run happen, so ScanRoot and _isDisposed are checked again afterwards, and results are only
    /// applied to the snapshot taken here.
    /// </summary>
    private async Task AnalyzeWithOptionsAsync(
        bool bypassMemory,
        IReadOnlySet<string>? selectedPaths = null)
    {
        if (ScanRoot is null)
        {
            StatusText = L.T("请先完成一次扫描。");
            return;
        }
        await RefreshSharedConsentAsync();
        // Offline state is sampled both before and after consent is refreshed a second time, and
        // either sample counts as offline in the combined flag below.
        bool sharingOfflineBeforeLookup = SharedRuntime is { } sharedRuntime
                                          && _sharedConsent is { CanShare: true }
                                          && NetworkFailureClassifier.IsNetworkUnavailable(
                                              sharedRuntime.Endpoint.AbsoluteUri,
                                              sharedRuntime.NetworkAvailability);
        // The awaited refresh may have cleared the scan or disposed the view model in the
        // meantime.
        if (ScanRoot is null || _isDisposed) return;
        var scanSnapshot = ScanRoot;
        // With explicit paths the whole scan root is analysed and IncludedAnalysisPaths filters
        // it; without them the resolved analysis root may be a subtree, falling back to the scan
        // root.
        var analysisRoot = selectedPaths is not null
            ? scanSnapshot
            : ResolveAiAnalysisRoot() ?? scanSnapshot;
        var providerOptions = CreateProviderOptions();
        // With no configured provider, the shared runtime is the only possible source of results;
        // if it is also absent there is nothing to run.
        if (!providerOptions.IsConfigured && SharedRuntime is null)
        {
            StatusText = L.T("AI 提供者未正确配置，跳过分析。");
            return;
        }
        await RefreshSharedConsentAsync();
        bool providerOffline = providerOptions.IsConfigured
                               && NetworkFailureClassifier.IsNetworkUnavailable(
                                   providerOptions.Endpoint,
                                   _aiAnalysisService.NetworkAvailability);
        bool sharingOffline = SharedRuntime is { } sharedRuntimeAfter
                              && _sharedConsent is { CanShare: true }
                              && NetworkFailureClassifier.IsNetworkUnavailable(
                                  sharedRuntimeAfter.Endpoint.AbsoluteUri,
                                  sharedRuntimeAfter.NetworkAvailability);
        bool networkUnavailable = providerOffline || sharingOffline || sharingOfflineBeforeLookup;
        // Offline sharing alone does not stop a run that has a reachable configured provider. A
        // run that depends only on sharing, or whose provider is offline, ends here after the
        // offline status is shown.
        if (networkUnavailable)
        {
            await HandleOfflineAsync(analysisRoot.Path);
            if (providerOffline || !providerOptions.IsConfigured)
                return;
        }
        // Any earlier run is cancelled before its token source is replaced, so only one run holds
        // _analysisCancellationTokenSource at a time.
        StopSharedExperienceLookup();
        _analysisCancellationTokenSource?.Cancel();
        _analysisCancellationTokenSource = new CancellationTokenSource();
        IsAnalyzing = true;
        var progress = BeginAiProgress(analysisRoot.Path);
        // Memory stays keyed to the scan root path even when analysisRoot is a subtree, so results
        // remembered from a subtree pass can be found by later passes over the same scan.
        var analysisOptions = CreateScanOptions() with
        {
            RootPath = analysisRoot.Path,
            AnalysisMemoryRootPath = scanSnapshot.Path,
            BypassAnalysisMemory = bypassMemory,
            IncludedAnalysisPaths = selectedPaths
        };
        StatusText = L.T("正在准备分析清单，尚未调用模型。");
        SetAnalysisFeedback(analysisRoot.Path, StatusText);
        // These locals are set inside the try block and read after finally, where they decide
        // between opening setup and running a continuation pass.
        bool configureAfterAnalysis = false;
        IReadOnlySet<string>? budgetContinuationPaths = null;
        FileSystemNode? budgetContinuationSnapshot = null;
        bool continueBudgetAnalysis = false;
        try
        {
            var analysisCancellationToken = _analysisCancellationTokenSource.Token;
            await RefreshSharedConsentAsync();
            // Consent is captured once, so submission and the later binding of shared missing
            // paths both use the same consent state.
            var sharedConsentAtStart = _sharedConsent;
            // The reuse is captured with that same snapshot, so the service accepts it.
            analysisOptions = analysisOptions with { SharedLookupReuse = bypassMemory ? null : CaptureSharedAnalysisReuse(scanSnapshot) };
            // The service runs on the thread pool, and ConfigureAwait(true) brings the
            // continuation back to the UI context before view-model properties are touched.
            var report = await Task.Run(
                () => _aiAnalysisService.AnalyzePlannedNodesAsync(
                    analysisRoot,
                    providerOptions,
                    AnalysisThresholdMb,
                    new Progress<AiAnalysisProgress>(progress.Report),
                    analysisCancellationToken,
                    sharedConsentAtStart,
                    analysisOptions,
                    async (preview, token) =>
                    {
                        // Confirming an unconfigured provider means "configure first": nothing is sent.
                        var confirmed = await ConfirmAiSubmissionCoreAsync(preview, token);
                        // If the user confirms a non-empty preview while no provider is
                        // configured, the callback records a request to open setup and returns
                        // false, so nothing is sent. Example: confirmed, 3 items, provider
                        // unconfigured gives configureAfterAnalysis true and a false return. The
                        // cancellation handler below reads this flag to choose its message.
                        configureAfterAnalysis = confirmed && preview.Items.Count > 0 && !preview.ProviderConfigured;
                        return confirmed && !configureAfterAnalysis;
                    }),
                analysisCancellationToken).ConfigureAwait(true);
            // The service can report offline without throwing; partial results are still applied
            // below.
            if (report.NetworkUnavailable)
            {
                networkUnavailable = true;
                await HandleOfflineAsync(analysisRoot.Path);
            }
            await ApplyAnalysisResultsAndReportAsync(
                analysisRoot,
                report.Results,
                analysisCancellationToken.IsCancellationRequested,
                report.TokenBudget,
                scanSnapshot,
                providerOptions,
                report.SharedMissingPaths,
                sharedConsentAtStart,
                report.SharedKnowledgeWarning).ConfigureAwait(true);
            SetSharedAnalysisSummary(report);
            if (report.TokenBudget.StoppedForBudget)
            {
                // Only fallback results inside the included set are retried. They go into an
                // ordinal set, because the paths are compared exactly when the next pass filters
                // them.
                budgetContinuationPaths = report.Results
                    .Where(result => result.LooksLikeFallback())
                    .Where(result => analysisOptions.IsPathIncluded(result.Path, result.IsDirectory))
                    .Select(result => result.Path)
                    .ToHashSet(StringComparer.Ordinal);
                // The current root is remembered so the continuation can be skipped if a rescan or
                // removal replaces the tree before it starts.
                budgetContinuationSnapshot = ScanRoot;
                // The user is only asked when something is left to retry, a confirmation handler
                // exists, the configured maximum covers the next request's required tokens, and
                // the run was not cancelled or disposed.
                if (budgetContinuationPaths.Count > 0
                    && ConfirmBudgetContinuationAsync is { } confirmBudgetContinuation
                    && MaxAiAnalysisTokens >= report.TokenBudget.NextRequestRequiredTokens
                    && !_isDisposed
                    && !analysisCancellationToken.IsCancellationRequested)
                    continueBudgetAnalysis = await confirmBudgetContinuation(
                        MaxAiAnalysisTokens,
                        budgetContinuationPaths.Count,
                        analysisCancellationToken).ConfigureAwait(true);
            }
        }
        catch (AiAnalysisCanceledException exception)
        {
            // Partial results from a cancelled run are still mapped and marked as cancelled. The
            // shared arguments are left at their defaults, so no shared missing paths are bound
            // for them.
            await ApplyAnalysisResultsAndReportAsync(
                analysisRoot,
                exception.PartialResults,
                wasCanceled: true,
                exception.TokenBudget,
                scanSnapshot,
                providerOptions).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The configure message applies when the confirmation callback declined only because
            // setup is needed.
            string cancelStatus = configureAfterAnalysis ? L.T("还有项目需要 AI 分析，请先配置分析服务。未提交模型请求。") : L.T("本次扫描分析已取消。已完成的结果已保存，可在再次分析时复用；未完成的项目可重试。");
            SetAnalysisFeedback(analysisRoot.Path, cancelStatus);
            StatusText = cancelStatus;
        }
        catch (Exception exception)
        {
            // Errors classified as offline get the common offline status set in finally instead of
            // the raw exception message.
            if (NetworkFailureClassifier.IsOffline(exception, _aiAnalysisService.NetworkAvailability))
            {
                networkUnavailable = true;
                await HandleOfflineAsync(analysisRoot.Path);
            }
            else
            {
                string failure = L.F($"本次扫描分析失败：{exception.Message}");
                SetAnalysisFeedback(analysisRoot.Path, failure);
                StatusText = failure;
            }
        }
        finally
        {
            // Cleanup runs on every exit path, including the confirmation callback declining.
            EndAiProgress();
            await RefreshSharedOutboxStatusAsync().ConfigureAwait(true);
            // A cancel that arrived after the user agreed to continue still wins, and the
            // continuation is dropped.
            if (_analysisCancellationTokenSource?.IsCancellationRequested == true)
                continueBudgetAnalysis = false;
            _analysisCancellationTokenSource?.Dispose();
            _analysisCancellationTokenSource = null;
            // IsAnalyzing is left true when a continuation follows, so the UI does not briefly
            // show idle between passes; the continuation's own finally clears it.
            if (!continueBudgetAnalysis)
                IsAnalyzing = false;
            // The offline message is written last, so it replaces whatever status the result
            // handling set.
            if (networkUnavailable && !_isDisposed)
            {
                StatusText = L.T("未联网，请联网后重试");
                SetAnalysisFeedback(analysisRoot.Path, StatusText);
            }
        }
        // This runs after finally has cleared IsAnalyzing, because OpenAiSetup ignores the call
        // while an analysis is marked as running.
        if (configureAfterAnalysis)
            OpenAiSetup();
        if (continueBudgetAnalysis)
        {
            try
            {
                // The continuation is only started when the UI is still idle apart from this run
                // and the scan tree is the same instance the remaining paths were taken from.
                // Selection mode blocks it unless this was a memory-bypassing pass.
                if (budgetContinuationPaths is { Count: > 0 } retryRemainingPaths
                    && !_isDisposed && !IsScanning && !IsRefreshing
                    && !IsAiSetupOpen && !IsScanReportOpen
                    && (!IsReanalysisSelectionMode || bypassMemory)
                    && ReferenceEquals(ScanRoot, budgetContinuationSnapshot))
                {
                    await AnalyzeWithOptionsAsync(bypassMemory, retryRemainingPaths).ConfigureAwait(true);
                }
            }
            finally
            {
                // The flag was kept true for the continuation and is cleared here whether or not
                // the continuation ran or threw.
                IsAnalyzing = false;
            }
        }
    }

    private Task AnalyzeOrConfigureAsync()
    {
        return AnalyzeOrConfigureWithOptionsAsync(false);
    }

    /// <summary>
    /// Setup opens instead of analysing when no provider is configured and shared knowledge cannot
    /// be used: no runtime, no share consent, or memory is being bypassed.
    /// </summary>
    private async Task AnalyzeOrConfigureWithOptionsAsync(bool bypassMemory)
    {
        if (!IsAiProviderConfigured
            && (SharedRuntime is null
                || !(await SharedRuntime.Store.GetSnapshotAsync(CancellationToken.None)).CanShare
                || bypassMemory))
        {
            OpenAiSetup();
            return;
        }
        await AnalyzeWithOptionsAsync(bypassMemory);
    }

    private void OpenAiSetup()
    {
        // Setup opened from the main view needs a scan to return to and no running scan or
        // analysis.
        if (ScanRoot is null || IsScanning || IsAnalyzing)
        {
            return;
        }
        OpenAiSetupCore(false);
    }

    private void OpenAiSetupFromSettings()
    {
        if (IsScanning || IsAnalyzing || IsAiSetupOpen)
        {
            return;
        }
        OpenAiSetupCore(true);
    }

    /// <summary>
    /// Resets the panel to the channel list with an empty key field. It also clears the reanalysis
    /// flag, so the save button text is notified again.
    /// </summary>
    private void OpenAiSetupCore(bool returnsToSettings)
    {
        _aiSetupForReanalysis = false;
        _aiSetupReturnsToSettings = returnsToSettings;
        OnPropertyChanged(nameof(AiSetupSaveButtonText));
        IsSettingsOpen = false;
        IsHelpOpen = false;
        AiSetupErrorText = string.Empty;
        AiSetupApiKey = string.Empty;
        SetAiSetupPage("Channels");
        IsAiSetupOpen = true;
    }

    private void CloseAiSetup()
    {
        // Closing is blocked while a save is in flight, so the save's later steps do not act on a
        // panel the user already dismissed.
        if (IsAiSetupSaving)
        {
            return;
        }
        IsAiSetupOpen = false;
        if (_aiSetupReturnsToSettings)
            IsSettingsOpen = true;
        // The typed key is cleared on close; only a successful save copies it into ApiKey.
        AiSetupApiKey = string.Empty;
        AiSetupErrorText = string.Empty;
    }

    private void ChooseDeepSeekSetup()
    {
        AiSetupEndpoint = "https://api.deepseek.com";
        AiSetupModel = "deepseek-flash";
        AiSetupReasoningEffort = "medium";
        SetAiSetupPage("DeepSeek");
    }

    private void ChooseCustomAiSetup()
    {
        // The fields are prefilled from the active settings only when they already describe an
        // OpenAI-compatible provider; otherwise they start empty.
        AiSetupEndpoint = SelectedProviderKind == AiProviderKind.OpenAiCompatible ? AiEndpoint : string.Empty;
        AiSetupModel = SelectedProviderKind == AiProviderKind.OpenAiCompatible ? AiModel : string.Empty;
        AiSetupReasoningEffort = SelectedProviderKind == AiProviderKind.OpenAiCompatible ? AiReasoningEffort : string.Empty;
        SetAiSetupPage("Custom");
    }

    private void BackAiSetup()
    {
        AiSetupErrorText = string.Empty;
        SetAiSetupPage("Channels");
    }

    /// <summary>
    /// _aiSetupPage drives the visibility, title and save-state properties. Each of them and each
    /// page command must be re-notified, or bindings keep the previous page's state.
    /// </summary>
    private void SetAiSetupPage(string page)
    {
        _aiSetupPage = page;
        OnPropertyChanged(nameof(ShowAiProviderChoices));
        OnPropertyChanged(nameof(ShowDeepSeekSetup));
        OnPropertyChanged(nameof(ShowCustomAiSetup));
        OnPropertyChanged(nameof(AiSetupTitle));
        OnPropertyChanged(nameof(AiSetupCanSave));
        ChooseDeepSeekCommand.RaiseCanExecuteChanged();
        ChooseCustomAiCommand.RaiseCanExecuteChanged();
        BackAiSetupCommand.RaiseCanExecuteChanged();
        SaveAiSetupAndAnalyzeCommand.RaiseCanExecuteChanged();
    }

    private void ClearAiSetupError()
    {
        if (!string.IsNullOrWhiteSpace(AiSetupErrorText))
        {
            AiSetupErrorText = string.Empty;
        }
    }

    /// <summary>
    /// Validates the panel, writes the connection settings, persists them, then chooses between
    /// returning to reanalysis, returning to settings, or starting an analysis.
    /// </summary>
    private async Task SaveAiSetupAndAnalyzeAsync()
    {
        if (!AiSetupCanSave)
        {
            AiSetupErrorText = L.T("请完整填写必需信息。");
            return;
        }
        bool useDeepSeek = ShowDeepSeekSetup;
        // The preset page always uses fixed values and skips endpoint validation; only custom
        // input is trimmed and checked.
        string candidateEndpoint = useDeepSeek
            ? "https://api.deepseek.com"
            : AiSetupEndpoint.Trim();
        string candidateModel = useDeepSeek ? "deepseek-flash" : AiSetupModel.Trim();
        if (!useDeepSeek && !IsValidOpenAiCompatibleEndpoint(candidateEndpoint, out string endpointError))
        {
            AiSetupErrorText = endpointError;
            return;
        }
        IsAiSetupSaving = true;
        try
        {
            // _suspendSettingsSave is raised around the five assignments and lowered before the
            // single explicit save. Finally lowers it again in case an assignment throws.
            _suspendSettingsSave = true;
            SelectedAiConnectionId = useDeepSeek ? "deepseek" : "custom";
            // A trailing slash is removed, so an endpoint typed as a base path ending in a slash
            // is stored without it.
            AiEndpoint = candidateEndpoint.TrimEnd('/');
            AiModel = candidateModel;
            ApiKey = AiSetupApiKey.Trim();
            AiReasoningEffort = useDeepSeek ? "medium" : AiSetupReasoningEffort;
            _suspendSettingsSave = false;
            if (!await SaveSettingsAsync().ConfigureAwait(true))
            {
                AiSetupErrorText = string.IsNullOrWhiteSpace(SettingsSaveErrorText)
                    ? L.T("配置保存失败，请检查设置目录权限后重试。")
                    : SettingsSaveErrorText;
                return;
            }
            // The panel may have been closed while the save was awaited; in that case nothing
            // further happens.
            if (!IsAiSetupOpen) return;
            AiSetupApiKey = string.Empty;
            IsAiSetupOpen = false;
            // After setup requested by reanalysis, nothing is submitted automatically; the user
            // has to start reanalysis again, since calls may cost money.
            if (_aiSetupForReanalysis)
            {
                _aiSetupForReanalysis = false;
                OnPropertyChanged(nameof(AiSetupSaveButtonText));
                StatusText = L.T("分析服务配置已保存。请再次点击“重新分析”提交已勾选项目，API 调用可能产生费用。");
                return;
            }
            if (_aiSetupReturnsToSettings)
            {
                IsSettingsOpen = true;
                StatusText = L.T("AI 配置已保存。");
                return;
            }
            StatusText = L.T("AI 配置已保存，正在分析本次扫描。");
            await AnalyzeAsync().ConfigureAwait(true);
        }
        finally
        {
            _suspendSettingsSave = false;
            IsAiSetupSaving = false;
        }
    }

    private static bool IsValidOpenAiCompatibleEndpoint(string endpoint, out string error)
    {
        // The address must be absolute, with no user info, query or fragment. Plain HTTP is
        // allowed only for a loopback host; any other host needs HTTPS.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            error = L.T("请输入有效的 HTTPS 接口基础地址；仅本机服务允许 HTTP。");
            return false;
        }
        // Trailing slashes are trimmed before the suffix check, so a path ending in the
        // completions segment followed by a slash is rejected as well.
        if (uri.AbsolutePath.TrimEnd('/').EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            error = L.T("请填写接口基础地址，不要附加 /chat/completions。");
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Maps results onto the snapshot they were produced for and reports the outcome. The identity
    /// check against ScanRoot is repeated after each await, so results from a replaced tree are
    /// discarded.
    /// </summary>
    private async Task ApplyAnalysisResultsAndReportAsync(
        FileSystemNode analysisRoot,
        IReadOnlyList<AiAnalysisResult> results,
        bool wasCanceled,
        AiTokenBudgetReport? tokenBudget = null,
        FileSystemNode? scanSnapshot = null,
        AiProviderOptions? providerOptions = null,
        IReadOnlyList<string>? sharedMissingPaths = null,
        SharedConsentSnapshot? sharedConsent = null,
        string? sharedWarning = null)
    {
        // Callers that pass no snapshot analysed the scan root itself, so the analysis root is the
        // snapshot.
        scanSnapshot ??= analysisRoot;
        if (_isDisposed || !ReferenceEquals(ScanRoot, scanSnapshot))
        {
            return;
        }
        // Mapping runs on the thread pool; a returned root that is the same instance means nothing
        // changed, and the snapshot is not re-applied.
        FileSystemNode mappedRoot = await Task.Run(
            () => ApplyAnalysisResults(scanSnapshot, results)).ConfigureAwait(true);
        if (_isDisposed || !ReferenceEquals(ScanRoot, scanSnapshot))
            return;
        if (!ReferenceEquals(mappedRoot, scanSnapshot))
        {
            // Purpose reveals are queued just before the new snapshot is applied, and only if the
            // scan root is still the original. A false return means another change won and the
            // results are dropped.
            if (!await ApplySnapshotAsync(
                    mappedRoot,
                    canApplySnapshot: () => !_isDisposed && ReferenceEquals(ScanRoot, scanSnapshot),
                    beforeApplySnapshot: () => QueueNewAiPurposeReveals(results)).ConfigureAwait(true))
                return;
            RebuildAnalysisItems(mappedRoot);
        }
        if (sharedMissingPaths is not null)
            await BindSharedMissingPathsAsync(mappedRoot, sharedConsent, sharedMissingPaths);
        // After a successful apply, ScanRoot is the mapped root, so this check compares against
        // mappedRoot rather than the original snapshot.
        if (_isDisposed || !ReferenceEquals(ScanRoot, mappedRoot))
            return;
        bool noCandidates = results.Count == 0 && !wasCanceled;
        // The threshold is copied now, so any later formatting of this message shows the value
        // used for this run, not a changed setting.
        long analyzedThreshold = AnalysisThresholdMb;
        var analysisSummary = AiAnalysisSummary.FromResults(results);
        // The formatter is kept in a field so the same message can be built again later; the first
        // rendering is stored in _lastRenderedAnalysisFeedback.
        _formatAnalysisFeedback = () =>
        {
            var segments = new List<string>
            {
                noCandidates
                    ? L.F($"本次扫描分析完成，没有达到 {analyzedThreshold} MB 阈值的项目。")
                    : L.T(analysisSummary.FormatStatusMessage(wasCanceled))
            };
            if (tokenBudget is not null)
            {
                segments.Add(L.T(tokenBudget.FormatStatusMessage()));
            }
            // The warning is split on both newline styles and each line is localised separately
            // before the lines are joined again.
            if (!string.IsNullOrWhiteSpace(sharedWarning))
                segments.Add(string.Join(Environment.NewLine,
                    sharedWarning.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                        .Select(L.T)));
            return $"{analysisRoot.Path} · {string.Join(" ", segments)}";
        };
        string feedback = _lastRenderedAnalysisFeedback = _formatAnalysisFeedback();
        if (tokenBudget is not null)
        {
            SetAiUsageFeedback(tokenBudget, providerOptions ?? CreateProviderOptions());
        }
        SetAnalysisFeedback(analysisRoot.Path, feedback);
        StatusText = feedback;
    }

    private async Task OpenLocationAsync(object? parameter)
    {
        FileSystemNode? node = ResolveTargetNode(parameter);
        if (node is null)
        {
            return;
        }
        // The deletion policy also decides whether a location may be opened; a refusal shows its
        // reason instead.
        DeletionDecision decision = _deletionPolicyService.Evaluate(node.Path, node.IsDirectory);
        if (!decision.CanOpenLocation)
        {
            StatusText = L.T(decision.Reason);
            return;
        }
        try
        {
            await _fileLocationService.OpenLocationAsync(node.Path, node.IsDirectory).ConfigureAwait(true);
            StatusText = L.F($"已打开位置：{node.Path}");
        }
        catch (Exception exception)
        {
            StatusText = L.F($"打开位置失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Cancels refresh, workspace task, scan and analysis together; each source is null-checked
    /// because any of them may be idle.
    /// </summary>
    private void CancelCurrentWork()
    {
        CancelRefresh();
        Workspace?.CancelTask(this);
        _scanCancellationTokenSource?.Cancel();
        _analysisCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Builds the node index off the UI thread, then re-checks disposal and the caller's condition
    /// before applying anything. beforeApplySnapshot runs only when the apply actually happens.
    /// </summary>
    private async Task<bool> ApplySnapshotAsync(
        FileSystemNode root,
        string? currentPathOverride = null,
        string? selectedPathOverride = null,
        Func<bool>? canApplySnapshot = null,
        Action? beforeApplySnapshot = null,
        CancellationToken cancellationToken = default)
    {
        FileSystemNodeIndex nodeIndex = await Task.Run(
            () => FileSystemNodeIndex.Build(root, cancellationToken),
            cancellationToken).ConfigureAwait(true);
        if (_isDisposed || (canApplySnapshot?.Invoke() == false))
            return false;

        beforeApplySnapshot?.Invoke();
        ApplySnapshot(root, nodeIndex, currentPathOverride, selectedPathOverride);
        return true;
    }

    private void ApplySnapshot(
        FileSystemNode root,
        FileSystemNodeIndex nodeIndex,
        string? currentPathOverride = null,
        string? selectedPathOverride = null)
    {
        // The selected path is read before ScanRoot and CurrentRoot change, because SelectedNode
        // still points into the old tree.
        string? selectedPath = selectedPathOverride ?? SelectedNode?.Path;
        _scanNodeIndex = nodeIndex;
        // The view stays where it was: an explicit override comes first, then the expanded path,
        // then the new root.
        string currentPath = currentPathOverride ?? _expandedVisualPath ?? root.Path;
        FileSystemNode currentRoot = ResolveCurrentRootFromSnapshot(root, currentPath) ?? root;
        _expandedAggregateRoot = IsAggregateNode(currentRoot) ? currentRoot : null;
        // A null expanded path means the view is at the scan root.
        _expandedVisualPath = PathsMatch(currentRoot.Path, root.Path) ? null : currentRoot.Path;
        ScanRoot = root;
        CurrentRoot = currentRoot;
        SelectedNode = string.IsNullOrWhiteSpace(selectedPath)
            ? CurrentRoot
            : ResolveSnapshotNode(selectedPath, SelectedNode) ?? CurrentRoot;
        RefreshNavigationHistory();
    }

    /// <summary>
    /// Walks up aggregate parents until a node exists in the new snapshot. Example: if an expanded
    /// folder was removed, its aggregate parent is tried next. The scan root is returned when no
    /// ancestor resolves.
    /// </summary>
    private FileSystemNode? ResolveCurrentRootFromSnapshot(FileSystemNode root, string path)
    {
        FileSystemNode? result = ResolveSnapshotNode(path, CurrentRoot);
        while (result is null)
        {
            string? parentPath = TryGetAggregateParentPath(path);
            if (parentPath is null)
            {
                break;
            }
            path = parentPath;
            result = ResolveSnapshotNode(path, FindPreviousDisplayNode(path));
        }
        return result ?? root;
    }

    private void ZoomIntoNode(FileSystemNode? node)
    {
        if (node is null)
        {
            return;
        }
        ToggleVisualItem(node);
    }

    private void ZoomOut()
    {
        if (!CanNavigateVisualTree || ScanRoot is null || CurrentRoot is null)
        {
            return;
        }
        FileSystemNode previousRoot = CurrentRoot;
        FileSystemNode? parent = ResolveDisplayParentNode(CurrentRoot);
        if (parent is null)
        {
            return;
        }
        // The history entry is reused only if it matches the structural display parent; otherwise
        // history is rebuilt from that parent, so later zoom-outs stay consistent.
        if (TryPopNavigationHistory(CurrentRoot, out FileSystemNode? historyParent)
            && historyParent is not null
            && PathsMatch(historyParent.Path, parent.Path))
        {
            parent = historyParent;
        }
        else
        {
            RebuildNavigationHistory(parent);
        }
        _expandedVisualPath = PathsMatch(parent.Path, ScanRoot.Path) ? null : parent.Path;
        _expandedAggregateRoot = IsAggregateNode(parent) ? parent : null;
        CurrentRoot = parent;
        // The node just left becomes the selection, so it stays highlighted in the parent view.
        SelectedNode = previousRoot;
        RebuildVisualExplorerItems();
        StatusText = L.F($"已返回上一级：{CurrentLocationText}");
    }

    private void ResetZoom()
    {
        if (!CanNavigateVisualTree || ScanRoot is null)
        {
            return;
        }
        _expandedVisualPath = null;
        _expandedAggregateRoot = null;
        // History is cleared because every level above the root is gone.
        _navigationHistory.Clear();
        CurrentRoot = ScanRoot;
        SelectedNode = ScanRoot;
        RebuildVisualExplorerItems();
        StatusText = L.F($"已回到根目录：{ScanRoot.Path}");
    }

    /// <summary>
    /// Builds the index synchronously on the calling thread, unlike ApplySnapshotAsync.
    /// </summary>
    private void ApplySnapshot(FileSystemNode root, string? currentPathOverride = null, string? selectedPathOverride = null)
    {
        ApplySnapshot(
            root,
            FileSystemNodeIndex.Build(root),
            currentPathOverride,
            selectedPathOverride);
    }

    /// <summary>
    /// Prunes a removed path from the current tree and updates counters and the view. Returns true
    /// when the path is gone, including when it was already missing, and false when disposed, no
    /// scan exists or pruning failed.
    /// </summary>
    private async Task<bool> ApplyLocalRemovalAsync(FileSystemNode removedNode)
    {
        // The gate makes removals run one at a time, so each removal prunes the tree the previous
        // one produced.
        await _localRemovalGate.WaitAsync().ConfigureAwait(true);
        try
        {
            while (true)
            {
                if (_isDisposed) return false;
                FileSystemNode? originalRoot = ScanRoot;
                if (originalRoot is null) return false;
                FileSystemNode? currentNode = _scanNodeIndex.FindNode(removedNode.Path);
                if (currentNode is null) return true;
                LocalRemovalResult? result = await Task.Run(
                    () => FileSystemTreePruner.RemovePath(originalRoot, removedNode.Path)).ConfigureAwait(true);
                if (_isDisposed) return false;
                // If a different tree was applied while pruning ran, the loop starts over against
                // the new ScanRoot.
                if (!ReferenceEquals(ScanRoot, originalRoot)) continue;
                if (result is null) return false;

                FileSystemNode? parentNode = _scanNodeIndex.FindParentNode(removedNode.Path);
                string fallbackPath = parentNode?.Path ?? originalRoot.Path;
                // A current or selected node inside the removed subtree moves to the removed
                // item's parent, or to the scan root when no parent is indexed.
                string? currentPath = IsWithinRemovedSubtree(CurrentRoot?.Path, removedNode.Path)
                    ? fallbackPath
                    : CurrentRoot?.Path;
                string? selectedPath = IsWithinRemovedSubtree(SelectedNode?.Path, removedNode.Path)
                    ? fallbackPath
                    : SelectedNode?.Path;

                // Counts are clamped at zero. Example: removing a directory with 120 descendant
                // files when _filesScanned is 100 leaves 0, not -20.
                _filesScanned = Math.Max(0, _filesScanned - (currentNode.IsDirectory
                    ? currentNode.DescendantFileCount
                    : 1));
                _directoriesScanned = Math.Max(0, _directoriesScanned - (currentNode.IsDirectory
                    ? currentNode.DescendantDirectoryCount
                    : 0));
                // The byte total and estimated-item count are recomputed from the pruned root
                // instead of being adjusted, so they match the tree exactly.
                _bytesDiscovered = result.UpdatedRoot.SizeBytes;
                _estimatedStorageItemCount = result.UpdatedRoot.EnumerateFiles()
                    .Count(node => node.StorageInfo?.IsEstimated == true);
                RefreshVolumeCapacity(RootPath);
                ApplySnapshot(result.UpdatedRoot, result.NodeIndex, currentPath, selectedPath);
                RebuildAnalysisItems(result.UpdatedRoot);
                OnPropertyChanged(nameof(FooterText));
                OnPropertyChanged(nameof(ScanStatusDetailText));
                return true;
            }
        }
        finally
        {
            _localRemovalGate.Release();
        }
    }

    private void RebuildAnalysisItems(FileSystemNode root)
    {
        AnalysisItems.Clear();
        // Largest first. Name ties are broken case-insensitively, then ordinally, then by path, so
        // names that differ only in case and duplicate names keep a stable order.
        foreach (FileSystemNode node in root.DescendantsAndSelf()
                     .Where(item => item.Analysis is not null)
                     .OrderByDescending(item => item.SizeBytes)
                     .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(item => item.Name, StringComparer.Ordinal)
                     .ThenBy(item => item.Path, StringComparer.Ordinal))
        {
            AnalysisItems.Add(new AnalysisListItem(
                node.Path,
                node.Name,
                FormatBytes(node.SizeBytes),
                node.Analysis!.RiskLevel,
                node.Analysis.SuggestedAction,
                L.Reason(node.Analysis),
                node));
        }
        // The selection index and the visible list are rebuilt from the new items before the bound
        // properties are notified.
        RebuildAnalysisSelectionIndex();
        RefreshVisibleAnalysisItems();
        OnPropertyChanged(nameof(VisibleAnalysisItems));
        OnPropertyChanged(nameof(HasVisibleAnalysisItems));
        OnPropertyChanged(nameof(AiResultsEmptyText));
    }
}
