/*
 * Runs the AI analysis service end to end against a local chat endpoint, over a small tree written
 * to disk and a memory store, both inside a temporary directory for each test. Each test scans the
 * tree and runs AnalyzePlannedNodesAsync through AnalyzeAsync with a newly built service. It then
 * checks the report, the requests the chat stub counted or received, and what the memory store
 * kept. xUnit builds a new instance for every test, so each test gets its own stub, directory and
 * store. Services are rebuilt on every call, so anything reused between runs comes only from the
 * store.
 */
using System.Text;
using DiskLens.App.Services;
using DiskLens.Core.Ai;
using DiskLens.Core.Models;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Stubs;
using Xunit;

namespace DiskLens.Tests;

/// <summary>
/// The memory store reads the process-wide DISKLENS_DATA_DIRECTORY, so these tests share the serial
/// collection of the other tests that set it.
/// </summary>
[Collection(nameof(LocalizationTests))]
public sealed class AiAnalysisTests : IDisposable
{
    private const long Megabyte = 1024 * 1024;
    /// <summary>
    /// Static, so every test instance shares this one client and hands it to both providers; the
    /// one-minute timeout bounds each request made through it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(1) };
    private readonly AiChatStub _stub = new();
    /// <summary>
    /// A new temporary directory for each test instance; it holds both the memory store's data and
    /// the scanned tree, so one recursive delete in Dispose removes everything.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("disklens-ai-").FullName;
    private readonly string _root;
    private readonly AnalysisMemoryStore _memory;

    public AiAnalysisTests()
    {
        // The data directory variable is set only while the store is built, then restored even if
        // it was unset, since null removes it; the rest of the serial collection sees its own
        // value, while StoredAsync still finds this test's entries.
        var previous = Environment.GetEnvironmentVariable("DISKLENS_DATA_DIRECTORY");
        Environment.SetEnvironmentVariable("DISKLENS_DATA_DIRECTORY", _data);
        _memory = new AnalysisMemoryStore();
        Environment.SetEnvironmentVariable("DISKLENS_DATA_DIRECTORY", previous);
        _root = Directory.CreateDirectory(Path.Combine(_data, "tree")).FullName;
        // Measured against the 1 MB threshold, misc holds only the 10-byte note and stays below
        // it, so neither misc nor note.txt ever becomes a candidate.
        foreach (var (path, size) in new[] { ("cache/blob.tmp", 3 * Megabyte), ("logs/app.log", 2 * Megabyte), ("Documents/report.dat", 2 * Megabyte), ("misc/note.txt", 10L) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path))!);
            File.WriteAllBytes(Path.Combine(_root, path), new byte[size]);
        }
    }

    public void Dispose()
    {
        _stub.Dispose();
        Directory.Delete(_data, recursive: true);
    }

    /// <summary>
    /// Seven candidates at 1 MB: the root, cache, logs and Documents, and one file in each.
    /// </summary>
    private async Task<FileSystemNode> ScanAsync() => (await new DirectoryScanner().ScanAsync(new ScanSessionOptions(_root))).Root;

    /// <summary>
    /// A new service on every call: the only state runs share is _memory. With sharedKnowledge
    /// null, no shared lookups take part.
    /// </summary>
    private AiAnalysisService Service() => new(
        new IAiProvider[] { new OpenAiCompatibleProvider(Http), new OllamaAiProvider(Http) },
        new AiCandidateBuilder(new WindowsLocationPolicy()),
        new AiBatchPlanner(),
        analysisMemoryStore: _memory,
        sharedKnowledge: null);

    /// <summary>
    /// Entries kept for this tree, keyed by node path, which the tests compare with the paths of
    /// the results.
    /// </summary>
    private Task<IReadOnlyDictionary<string, AiAnalysisMemoryEntry>> StoredAsync() => _memory.LoadEntriesAsync(_root);

    private AiProviderOptions Provider(AiProviderKind kind = AiProviderKind.OpenAiCompatible) =>
        new(kind, _stub.Endpoint, "test-model", "test-key");

    /// <summary>
    /// The 1 MB threshold picks out the seven candidates, and memory is scoped to the scanned root.
    /// </summary>
    private static ScanSessionOptions Options(FileSystemNode root) =>
        new(root.Path, AnalysisThresholdBytes: Megabyte, AnalysisMemoryRootPath: root.Path);

    /// <summary>
    /// Every run in these tests passes through here with a fresh Service(); without an explicit
    /// provider it targets the stub's OpenAI-compatible endpoint, and confirm, when given, sees the
    /// preview before anything is sent.
    /// </summary>
    private Task<AiAnalysisReport> AnalyzeAsync(
        FileSystemNode root,
        ScanSessionOptions options,
        AiProviderOptions? provider = null,
        IProgress<AiAnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<AiAnalysisSubmissionPreview, CancellationToken, Task<bool>>? confirm = null) =>
        Service().AnalyzePlannedNodesAsync(root, provider ?? Provider(), 1, progress, cancellationToken, null, options, confirm);

    [Fact]
    public async Task Analysis_GivesOneResultPerCandidate_SavesThem_AndLaterRunsReuseMemoryWithoutRequests()
    {
        var root = await ScanAsync();

        var report = await AnalyzeAsync(root, Options(root));

        Assert.Equal(7, report.Results.Count);
        Assert.Equal(7, report.SuccessfulAiCount);
        Assert.Equal((7, 7, 0), (report.TotalCandidates, report.SubmittedCandidateCount, report.UnsubmittedCandidateCount));
        Assert.True(report.TokenBudget.ProviderReportedTokens > 0);
        var blob = report.Results.Single(result => result.Path.EndsWith("blob.tmp"));
        Assert.Equal((SuggestedAction.RecycleCandidate, "cache"), (blob.SuggestedAction, blob.PurposeCategory));
        Assert.Equal(7, (await StoredAsync()).Count);
        // Snapshot of the request count, so the second run and the reload can be shown to send
        // nothing.
        var requests = _stub.RequestCount;

        var again = await AnalyzeAsync(root, Options(root));
        var restored = await Service().LoadReusableLocalResultsAsync(root, Options(root), Provider(), default);

        Assert.Equal(requests, _stub.RequestCount);
        Assert.All(again.Results, result => Assert.Equal(AiAnalysisResultOrigin.CacheReused, result.Origin));
        Assert.Equal(report.Results.Select(result => result.Path).Order(), restored.Select(result => result.Path).Order());
        Assert.All(restored, result => Assert.Equal(AiAnalysisResultOrigin.CacheReused, result.Origin));
        // Another model or a changed tree no longer matches the stored analysis.
        Assert.Empty(await Service().LoadReusableLocalResultsAsync(root, Options(root), Provider() with { Model = "other" }, default));
        // Growing app.log from 2 MB to 3 MB also changes logs (2 to 3 MB) and the root (about 7 to
        // 8 MB), so none of these three may be reused from memory.
        File.WriteAllBytes(Path.Combine(_root, "logs", "app.log"), new byte[3 * Megabyte]);
        var changed = await Service().LoadReusableLocalResultsAsync(await ScanAsync(), Options(root), Provider(), default);
        Assert.DoesNotContain(changed, result => result.Path.Contains("logs") || result.Path == root.Path);
    }

    [Fact]
    public async Task MemoryStatistics_CountSavedResults_AndClearingMakesTheNextRunAskAgain()
    {
        var root = await ScanAsync();
        await AnalyzeAsync(root, Options(root));
        var statistics = await _memory.GetStatisticsAsync();
        Assert.Equal(7, statistics.EntryCount);
        Assert.True(statistics.FileBytes > 0);
        var requests = _stub.RequestCount;

        // Clearing leaves nothing reusable, so the next run must send all seven candidates to the
        // model again.
        await _memory.ClearAsync(null);

        Assert.Equal(0, (await _memory.GetStatisticsAsync()).EntryCount);
        Assert.Empty(await Service().LoadReusableLocalResultsAsync(root, Options(root), Provider(), default));
        var again = await AnalyzeAsync(root, Options(root));
        Assert.True(_stub.RequestCount > requests);
        Assert.All(again.Results, result => Assert.Equal(AiAnalysisResultOrigin.ActiveModel, result.Origin));
    }

    [Fact]
    public async Task Reanalysis_BypassingMemory_SendsTheChosenItemsAgain()
    {
        var root = await ScanAsync();
        await AnalyzeAsync(root, Options(root));
        var requests = _stub.RequestCount;
        var chosen = root.Children.Single(child => child.Name == "cache").Path;

        // BypassAnalysisMemory sends cache to the model even though the first run stored it, and
        // IncludedAnalysisPaths limits the run to that folder, so exactly one request and one
        // result follow.
        var report = await AnalyzeAsync(root, Options(root) with { BypassAnalysisMemory = true, IncludedAnalysisPaths = new HashSet<string> { chosen } });

        Assert.Equal(requests + 1, _stub.RequestCount);
        Assert.Equal(chosen, Assert.Single(report.Results).Path);
        Assert.Equal(AiAnalysisResultOrigin.ActiveModel, report.Results[0].Origin);
    }

    [Fact]
    public async Task Ollama_AnalysesThroughItsNativeApi()
    {
        var root = await ScanAsync();

        var report = await AnalyzeAsync(root, Options(root), Provider(AiProviderKind.Ollama) with { ApiKey = "" });

        Assert.Equal(7, report.SuccessfulAiCount);
        Assert.True(report.TokenBudget.HasCompleteUsageBreakdown);
        Assert.Equal(7, (await StoredAsync()).Count);
    }

    [Fact]
    public async Task Confirmation_SeesThePreview_AndDecliningSendsNothing()
    {
        var root = await ScanAsync();
        AiAnalysisSubmissionPreview? seen = null;

        // Declining in confirm ends the run with OperationCanceledException or a subclass before
        // any request is made.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AnalyzeAsync(root, Options(root), confirm: (preview, _) =>
        {
            seen = preview;
            return Task.FromResult(false);
        }));

        Assert.Equal((7, 0, true), (seen!.Items.Count, seen.LocalCacheCount, seen.ProviderConfigured));
        Assert.Equal(0, _stub.RequestCount);
    }

    [Fact]
    public async Task BudgetStop_LeavesFallbacks_ThatAContinuationRunCompletes()
    {
        var root = await ScanAsync();
        // Batches of one item send the candidates one request at a time, so the budget can stop
        // the run between requests.
        var options = Options(root) with { UseTokenSavingMode = true, MaxAiBatchSize = 1 };
        // The true argument matches UseTokenSavingMode, so this estimate is built the same way as
        // the run's first request.
        var first = new AiCandidateBuilder(new WindowsLocationPolicy()).BuildCandidates(root, Megabyte, 2400, true)[0];
        // Room for exactly one request: the next one must wait for its usage, which leaves too little.
        var oneRequest = Encoding.UTF8.GetByteCount(AiPromptFactory.CreateSystemPrompt(true)) + 64
            + Encoding.UTF8.GetByteCount(AiPromptFactory.CreateUserPayload(new AiBatch([first], 0, true)))
            + AiOutputTokenAllowance.ForRecordCount(1);

        var stopped = await AnalyzeAsync(root, options with { MaxAiAnalysisTokens = oneRequest + 16 });

        Assert.True(stopped.TokenBudget.StoppedForBudget);
        Assert.Equal((1, 6, 1), (stopped.SuccessfulAiCount, stopped.UnfinishedCandidateCount, _stub.RequestCount));
        Assert.All(stopped.Results.Where(result => result.LooksLikeFallback()), result => Assert.Equal(AiTokenBudgetSession.StoppedReason, result.Reason));
        // The six fallback paths limit the continuation run to them; the tight MaxAiAnalysisTokens
        // was set on the first call only, so it does not apply here.
        var remaining = stopped.Results.Where(result => result.LooksLikeFallback()).Select(result => result.Path).ToHashSet();

        var continued = await AnalyzeAsync(root, options with { IncludedAnalysisPaths = remaining });

        Assert.Equal(6, continued.SuccessfulAiCount);
        // Seven stored entries show that the first run's single success was saved and the six new
        // ones joined it.
        Assert.Equal(7, (await StoredAsync()).Count);
    }

    [Fact]
    public async Task BudgetStop_BeforeAnyRequest_ReportsTheFirstRefusedRequestsTokens()
    {
        var root = await ScanAsync();
        // Built with false because this run does not set UseTokenSavingMode.
        var first = new AiCandidateBuilder(new WindowsLocationPolicy()).BuildCandidates(root, Megabyte, 2400, false)[0];
        var firstRequest = Encoding.UTF8.GetByteCount(AiPromptFactory.CreateSystemPrompt(false)) + 64
            + Encoding.UTF8.GetByteCount(AiPromptFactory.CreateUserPayload(new AiBatch([first], 0, false)))
            + AiOutputTokenAllowance.ForRecordCount(1);

        // With N = firstRequest, a budget of N − 1 refuses even the first request: nothing is
        // sent, all seven stay unfinished, and the report names N as the next requirement, which
        // ties this estimate to the service's own.
        var stopped = await AnalyzeAsync(root, Options(root) with { MaxAiBatchSize = 1, MaxAiAnalysisTokens = firstRequest - 1 });

        Assert.Equal((true, 7, 0), (stopped.TokenBudget.StoppedForBudget, stopped.UnfinishedCandidateCount, _stub.RequestCount));
        Assert.Equal(firstRequest, stopped.TokenBudget.NextRequestRequiredTokens);
    }

    [Fact]
    public async Task Cancellation_KeepsAndSavesPartialResults()
    {
        var root = await ScanAsync();
        using var cancellation = new CancellationTokenSource();
        // Progress<T> would post each report to a captured context or the thread pool, so
        // cancellation could arrive late; SyncProgress reports inline, so the token is canceled as
        // soon as the first AI result is counted.
        var progress = new SyncProgress(value =>
        {
            if (value.AiAnalyzedCount > 0) cancellation.Cancel();
        });

        var canceled = await Assert.ThrowsAsync<AiAnalysisCanceledException>(() =>
            AnalyzeAsync(root, Options(root) with { MaxAiBatchSize = 1 }, progress: progress, cancellationToken: cancellation.Token));

        Assert.InRange(canceled.PartialResults.Count, 1, 6);
        Assert.DoesNotContain(canceled.PartialResults, result => result.LooksLikeFallback());
        Assert.NotNull(canceled.TokenBudget);
        // The stored keys equal exactly the partial results: finished items are saved, fallbacks
        // are not.
        Assert.Equal(canceled.PartialResults.Select(result => result.Path).Order(), (await StoredAsync()).Keys.Order());
    }

    [Fact]
    public async Task Cancellation_StillKeepsAFolderWithAProtectedChildFromRecycling()
    {
        var root = await ScanAsync();
        var cache = root.Children.Single(child => child.Name == "cache");
        // Analysing only cache first gives the second run a stored entry to reuse.
        await AnalyzeAsync(root, Options(root) with { IncludedAnalysisPaths = new HashSet<string> { cache.Path } });
        using var cancellation = new CancellationTokenSource();

        // blob.tmp, cache's only child, is protected in this run, and confirm cancels the token
        // before any request is sent, so the partial list holds only local and reused results.
        var canceled = await Assert.ThrowsAsync<AiAnalysisCanceledException>(() => AnalyzeAsync(
            Protect(root, cache.Children.Single().Path), Options(root), cancellationToken: cancellation.Token,
            confirm: (_, _) =>
            {
                cancellation.Cancel();
                return Task.FromResult(true);
            }));

        var folder = canceled.PartialResults.Single(result => result.Path == cache.Path);
        // The reused cache entry is still turned into DoNotDelete, because its child is now
        // protected.
        Assert.Equal((AiAnalysisResultOrigin.CacheReused, SuggestedAction.DoNotDelete), (folder.Origin, folder.SuggestedAction));
    }

    [Fact]
    public async Task ParserIssues_MissingItemsAreRetriedOnce_UnexpectedAndDuplicatePathsAreDropped()
    {
        var root = await ScanAsync();
        // Bypassing memory makes every run here ask the stub, so each queued reply is actually
        // used.
        var bypass = Options(root) with { BypassAnalysisMemory = true };
        _stub.Enqueue(AiChatStubReply.OmitLastItem);

        var recovered = await AnalyzeAsync(root, bypass);

        Assert.Equal((7, 1, 1), (recovered.SuccessfulAiCount, recovered.RetryRequestCount, recovered.RecoveredCandidateCount));
        Assert.Equal(1, recovered.TokenBudget.ResponseDiagnostics.Count(AiResponseIssue.MissingResult));

        // With two omissions queued, the retry misses the same item too, so that item stays a
        // fallback marked Incomplete.
        _stub.Enqueue(AiChatStubReply.OmitLastItem, AiChatStubReply.OmitLastItem);
        var omitted = await AnalyzeAsync(root, bypass);

        Assert.Equal((6, 1), (omitted.SuccessfulAiCount, omitted.UnfinishedCandidateCount));
        Assert.Equal(AiAnalysisResultOrigin.Incomplete, omitted.Results.Single(result => result.LooksLikeFallback()).Origin);

        _stub.Enqueue(AiChatStubReply.UnexpectedAndDuplicatePaths);
        var extra = await AnalyzeAsync(root, bypass);

        // Paths the service did not ask about, and repeated paths, are dropped, leaving one result
        // per node of 1 MB or more; each kind of issue is counted once.
        Assert.Equal(7, extra.Results.Count);
        Assert.Equal(root.DescendantsAndSelf().Where(node => node.SizeBytes >= Megabyte).Select(node => node.Path).Order(),
            extra.Results.Select(result => result.Path).Order());
        Assert.Equal((1, 1), (extra.TokenBudget.ResponseDiagnostics.Count(AiResponseIssue.UnexpectedPath),
            extra.TokenBudget.ResponseDiagnostics.Count(AiResponseIssue.DuplicatePath)));

        // A reply that starts with the object and has prose after it is read up to the object's end.
        _stub.Enqueue(AiChatStubReply.TrailingText);
        Assert.Equal(7, (await AnalyzeAsync(root, bypass)).SuccessfulAiCount);
    }

    [Fact]
    public async Task FailedOrTruncatedReplies_GiveFallbacks_ThatAreNeitherSavedNorCountedAsDone()
    {
        var root = await ScanAsync();
        // One queued error status fails the whole run: each fallback's reason carries 500 and
        // nothing is stored, so the next run still finds memory empty and asks again.
        _stub.Enqueue(AiChatStubReply.ErrorStatus);

        var failed = await AnalyzeAsync(root, Options(root));

        Assert.Equal(7, failed.UnfinishedCandidateCount);
        Assert.All(failed.Results, result => Assert.Contains("500", result.Reason));
        Assert.Empty(await StoredAsync());

        // A reply cut off at the length limit counts as one FinishLength issue and likewise leaves
        // seven fallbacks that are neither finished nor saved.
        _stub.Enqueue(AiChatStubReply.Truncated);
        var truncated = await AnalyzeAsync(root, Options(root));

        Assert.Equal(7, truncated.UnfinishedCandidateCount);
        Assert.Equal(1, truncated.TokenBudget.ResponseDiagnostics.Count(AiResponseIssue.FinishLength));
        Assert.Empty(await StoredAsync());
    }

    [Fact]
    public async Task PayloadTooLarge_SplitsTheBatchUntilEachPartFits()
    {
        var root = await ScanAsync();
        // The stub turns down requests with more than two items. Seven items in parts of at most
        // two need at least four accepted requests, so the turned-down ones push the total above
        // four.
        _stub.MaxItemsPerRequest = 2;

        var report = await AnalyzeAsync(root, Options(root));

        Assert.Equal(7, report.SuccessfulAiCount);
        Assert.Equal(7, _stub.ReceivedPaths.Count);
        Assert.True(_stub.RequestCount > 4);
    }

    [Fact]
    public async Task UnsupportedResponseFormat_FallsBackToAPlainRequest()
    {
        var root = await ScanAsync();
        // The first request, sent with a response format, is rejected, and one plain request
        // follows: two HTTP requests and one FormatFallback.
        _stub.RejectResponseFormat = true;

        var report = await AnalyzeAsync(root, Options(root));

        Assert.Equal(7, report.SuccessfulAiCount);
        Assert.Equal(1, report.TokenBudget.ResponseDiagnostics.Count(AiResponseIssue.FormatFallback));
        Assert.Equal(2, report.TokenBudget.ResponseDiagnostics.HttpRequestCount);
    }

    [Fact]
    public async Task ProtectedItems_StayLocal_AndAreNeverSent()
    {
        var root = await ScanAsync();
        var documents = root.Children.Single(child => child.Name == "Documents").Path;

        // Only the Documents node carries the flag, so report.dat below it is still sent; six of
        // the seven paths reach the stub, and the protected result is never stored.
        var report = await AnalyzeAsync(Protect(root, documents), Options(root));

        var kept = report.Results.Single(result => result.Path == documents);
        Assert.Equal((AiAnalysisResultOrigin.ProtectedByRule, RiskLevel.Protected, SuggestedAction.DoNotDelete),
            (kept.Origin, kept.RiskLevel, kept.SuggestedAction));
        Assert.DoesNotContain(documents, _stub.ReceivedPaths);
        Assert.Equal((7, 6), (report.Results.Count, _stub.ReceivedPaths.Count));
        Assert.DoesNotContain(documents, (await StoredAsync()).Keys);
    }

    /// <summary>
    /// Rebuilds the tree with record copies: only the node at path gets IsProtectedLocation, and
    /// its children are kept as they were. The tree passed in stays unchanged.
    /// </summary>
    private static FileSystemNode Protect(FileSystemNode node, string path) => node.Path == path
        ? node with { IsProtectedLocation = true }
        : node with { Children = node.Children.Select(child => Protect(child, path)).ToArray() };

    private sealed class SyncProgress(Action<AiAnalysisProgress> report) : IProgress<AiAnalysisProgress>
    {
        public void Report(AiAnalysisProgress value) => report(value);
    }
}
