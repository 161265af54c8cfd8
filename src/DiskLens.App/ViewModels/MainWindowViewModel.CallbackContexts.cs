/*
 * Nested context objects carry state captured before asynchronous work back into the owning view
 * model, and each exposes a `Restore` or `Post` method that takes one ignored `object?` argument.
 * Before changing anything, each one checks that the view model is not disposed, that the same
 * `SharedRuntime` instance is still attached, and, in most cases, that a revision counter still
 * matches the value read with `Interlocked`. Incrementing that counter turns any older pending
 * context into a no-op. The `...Result` wrappers run their context and report the outcome through
 * a `TaskCompletionSource`, so an awaiting caller sees either completion or the thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DiskLens.App.Infrastructure;
using DiskLens.App.Localization;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.Core.Models;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private sealed partial class LocalHistoryRestore
    {
        /// <summary>
        /// Returns true only when nothing that shaped the captured restore has changed: same
        /// revision, the very same scan root object, no scan, analysis, refresh or reanalysis
        /// selection in progress, and equal provider options, token-saving mode and threshold. The
        /// threshold is compared in bytes and clamped to at least 1 MiB, so a setting of 0 or -5 MB
        /// matches 1,048,576 and a setting of 50 matches 52,428,800.
        /// </summary>
        internal bool IsStillCurrent() =>
            !MainWindow._isDisposed
            && revision == Interlocked.Read(ref MainWindow._localHistoryRestoreRevision)
            && ReferenceEquals(MainWindow.ScanRoot, snapshot)
            && !MainWindow.IsScanning
            && !MainWindow.IsAnalyzing
            && !MainWindow.IsRefreshing
            && !MainWindow.IsReanalysisSelectionMode
            && provider == MainWindow.CreateProviderOptions()
            && options.UseTokenSavingMode == MainWindow.IsAiTokenSavingModeEnabled
            && options.AnalysisThresholdBytes == Math.Max(1L, MainWindow.AnalysisThresholdMb) * 1024L * 1024L;

        /// <summary>
        /// Uses the snapshot, options and provider captured with this restore rather than the
        /// current ones, and passes no cancellation token.
        /// </summary>
        internal Task<IReadOnlyList<AiAnalysisResult>> LoadReusableResultsAsync() =>
            MainWindow._aiAnalysisService.LoadReusableLocalResultsAsync(snapshot, options, provider, default);

        internal bool NeedsLocalResult(AiAnalysisResult result)
        {
            // A result whose path is no longer in the node index is never needed. Because `&&`
            // binds tighter than `||`, a cloud analysis counts as replaceable only when it is also
            // not a usable known cloud result.
            var node = MainWindow._scanNodeIndex.FindNode(result.Path);
            return node is not null
                && (node.Analysis is null
                    || node.Analysis.LooksLikeFallback()
                    || node.Analysis.Origin == AiAnalysisResultOrigin.Cloud
                        && !IsUsableKnownCloudResult(node.Analysis, false));
        }
    }

    /// <summary>
    /// Pairs the results chosen for application with the restore they came from, so they are
    /// applied to that restore's snapshot.
    /// </summary>
    private sealed class LocalHistoryApplyContext
    {
        public AiAnalysisResult[] Applicable = null!;
        public LocalHistoryRestore Restore = null!;

        internal FileSystemNode ApplyResults() =>
            ApplyAnalysisResults(Restore.snapshot, Applicable, default);
    }

    private sealed class SharedConsentRefreshContext
    {
        public MainWindowViewModel MainWindow = null!;
        public long Revision;
        public SharedKnowledgeRuntime? Runtime;
        public SharedConsentSnapshot? Consent;

        /// <summary>
        /// Runs only if no newer consent refresh has advanced the revision and the runtime is
        /// unchanged. Otherwise the captured consent is dropped.
        /// </summary>
        public void Restore(object? _)
        {
            if (!MainWindow._isDisposed
                && Revision == Interlocked.Read(ref MainWindow._sharedConsentRefreshRevision)
                && ReferenceEquals(Runtime, MainWindow.SharedRuntime))
            {
                // A consent change counts only when sharing was possible before or after. Two
                // differing consents that both forbid sharing do not cancel or re-arm lookups.
                var couldShareBeforeOrAfter = MainWindow._sharedConsent?.CanShare == true
                    || Consent?.CanShare == true;
                var changed = couldShareBeforeOrAfter
                    && !SameSharedConsent(MainWindow._sharedConsent, Consent);
                // The new consent is stored even when it is not counted as a change, so the UI
                // always reflects the latest snapshot.
                MainWindow._sharedConsent = Consent;
                MainWindow.NotifySharedRematchState();
                if (changed)
                {
                    // On a real change, any pending lookup is dropped and a running one is
                    // cancelled. A new lookup is marked pending only if the new consent allows
                    // sharing.
                    MainWindow.ConsumePendingSharedConsentLookup();
                    MainWindow.CancelSharedLookup();
                    MainWindow._sharedConsentLookupPending = Consent?.CanShare == true;
                }
                // The missing-consent state is cleared once the consent differs from the one
                // recorded when it was set.
                if (!SameSharedConsent(MainWindow._sharedMissingConsent, Consent))
                    MainWindow.ClearSharedMissingState();
                MainWindow.NotifyAnalysisVisibilityChanged();
                // Queuing comes last, after consent and pending flags have settled, so the queue
                // decision sees the final state.
                MainWindow.TryQueuePendingSharedConsentLookup();
            }
        }
    }

    private sealed class SharedConsentRefreshResult
    {
        public TaskCompletionSource Completion = null!;
        public SharedConsentRefreshContext Context = null!;

        /// <summary>
        /// `SetResult` is reached only if `Restore` did not throw. Any exception goes to the
        /// awaiting task instead of out of the callback.
        /// </summary>
        public void Restore(object? _)
        {
            try
            {
                Context.Restore(null);
                Completion.SetResult();
            }
            catch (Exception ex)
            {
                Completion.SetException(ex);
            }
        }
    }

    private sealed class SharedUploadStatusRefreshContext
    {
        public MainWindowViewModel MainWindow = null!;
        public long Revision;
        public SharedKnowledgeRuntime Runtime = null!;
        public SharedUploadStatus UploadStatus;

        public void Restore(object? _)
        {
            // Guarded by the outbox revision, which `SharedKnowledgeLocalRefreshContext`
            // increments, so an offline notice supersedes a status refresh captured earlier.
            if (!MainWindow._isDisposed
                && Revision == Interlocked.Read(ref MainWindow._sharedOutboxRefreshRevision)
                && ReferenceEquals(Runtime, MainWindow.SharedRuntime))
            {
                MainWindow._sharedUploadStatus = UploadStatus;
                MainWindow.NotifySharedUploadFooter();
                MainWindow.RefreshSharedSummaryLanguage();
                // The status text is reassigned only when removing the outbox notice actually
                // changed it (ordinal comparison), avoiding a redundant change notification.
                var reconciled = RemoveSharedOutboxNotice(MainWindow.StatusText);
                if (!string.Equals(reconciled, MainWindow.StatusText, StringComparison.Ordinal))
                    MainWindow.StatusText = reconciled;
            }
        }
    }

    private sealed class SharedUploadStatusRefreshResult
    {
        public TaskCompletionSource Completion = null!;
        public SharedUploadStatusRefreshContext Context = null!;

        public void Restore(object? _)
        {
            try
            {
                Context.Restore(null);
                Completion.SetResult();
            }
            catch (Exception ex)
            {
                Completion.SetException(ex);
            }
        }
    }

    private sealed class SharedKnowledgeLocalRefreshContext
    {
        public MainWindowViewModel MainWindow = null!;
        public SharedKnowledgeRuntime Runtime = null!;
        public string? AnalysisPath;

        public void Restore(object? _)
        {
            // Unlike the other contexts, there is no revision check here, only disposal and
            // runtime identity.
            if (MainWindow._isDisposed || !ReferenceEquals(Runtime, MainWindow.SharedRuntime))
                return;
            // Advancing the outbox revision discards a pending upload-status refresh.
            Interlocked.Increment(ref MainWindow._sharedOutboxRefreshRevision);
            MainWindow.ClearSharedMissingState();
            // The summary is passed as a factory rather than a fixed string, so the text can be
            // produced again later.
            MainWindow.SetSharedSummary(() => L.T("未联网，请联网后重试"));
            MainWindow.NotifySharedLookupSummary();
            MainWindow.StatusText = L.T("未联网，请联网后重试");
            MainWindow.IsOfflineAlertVisible = true;
            // Reuses the status text just set, so the analysis feedback and the status bar show
            // the same message.
            if (AnalysisPath is not null)
                MainWindow.SetAnalysisFeedback(AnalysisPath, MainWindow.StatusText);
        }
    }

    private sealed class SharedKnowledgeLocalRefreshResult
    {
        public TaskCompletionSource Completion = null!;
        public SharedKnowledgeLocalRefreshContext Context = null!;

        public void Restore(object? _)
        {
            try
            {
                Context.Restore(null);
                Completion.SetResult();
            }
            catch (Exception ex)
            {
                Completion.SetException(ex);
            }
        }
    }

    private sealed class QueuedSharedConsentRetryContext
    {
        public MainWindowViewModel MainWindow = null!;
        public long Revision;

        /// <summary>
        /// `async void` because it is started from a posted callback. The catches below keep any
        /// exception from escaping. A revision mismatch means a newer retry has been queued, and
        /// this one gives way.
        /// </summary>
        public async void Start()
        {
            if (MainWindow._isDisposed
                || Revision != MainWindow._sharedConsentLookupRevision)
            {
                return;
            }

            // The posted flag is cleared before the pending check, so a later request can post
            // again even when no lookup can start now.
            MainWindow._sharedConsentLookupPosted = false;
            if (MainWindow._sharedConsentLookupPending
                && MainWindow.CanStartPendingSharedConsentLookup)
            {
                // The pending request is consumed before awaiting, so a re-entrant queue attempt
                // during the refresh does not start a second lookup.
                MainWindow.ConsumePendingSharedConsentLookup();
                try
                {
                    await MainWindow.RefreshSharedExperienceAfterScanAsync();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                    // Lookup failures must not escape the posted callback.
                }
            }
        }

        /// <summary>
        /// Adapts `Start` to the single-argument callback shape and discards the state argument.
        /// </summary>
        public void Post(object? _) => Start();
    }
}
