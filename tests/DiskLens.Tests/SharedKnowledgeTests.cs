/*
 * Runs the shared-knowledge client and pipeline against the in-process service in _stub. JoinAsync
 * registers a new installation and grants consent on every call, so two calls act as two separate
 * users of one service. The tests follow a conclusion from contribution to lookup, hold it back
 * after feedback, keep own observations private to their owner, keep announcement read state
 * across restarts and failed refreshes, list and withdraw contributions, and check how error
 * bodies, bad index pages, slow replies and private purpose text are handled. Responses that the
 * local service cannot produce come from the Canned handler instead.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using DiskLens.App.Services;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;
using DiskLens.Core.SharedKnowledge;
using DiskLens.Stubs;
using Xunit;

namespace DiskLens.Tests;

// The client and pipeline run against the local shared-knowledge stand-in. The outbox, the
// preference store and the observation map save through DPAPI, which only runs on Windows; here
// the pipeline hands its items straight to the client's SubmitContributionsAsync, the call the
// outbox's flush makes.
public sealed class SharedKnowledgeTests : IDisposable
{
    private const string CachePath = @"C:\Users\alice\AppData\Local\Temp\cache";
    private readonly SharedKnowledgeStub _stub = new();

    public void Dispose() => _stub.Dispose();

    /// <summary>
    /// Returns the same snapshot every time, so the pipeline always sees the consent granted in
    /// JoinAsync.
    /// </summary>
    private sealed class Consent(SharedConsentSnapshot snapshot) : ISharedConsentSource
    {
        public Task<SharedConsentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(snapshot);
    }

    /// <summary>
    /// Never resolves an installed program, so fingerprints are built without verified software.
    /// </summary>
    private sealed class NoSoftware : ISoftwareIdentityResolver
    {
        public Task<VerifiedSoftwareInstallation?> ResolveAsync(AiCandidateRecord candidate, CancellationToken cancellationToken = default)
            => Task.FromResult<VerifiedSoftwareInstallation?>(null);
    }

    private sealed class DirectOutbox(ISharedExperienceClient client) : ISharedContributionOutbox
    {
        private IReadOnlyList<SharedQueuedContribution> _items = [];
        public Task EnqueueAsync(SharedConsentSnapshot consent, IReadOnlyList<SharedQueuedContribution> items, CancellationToken cancellationToken = default)
        { _items = items; return Task.CompletedTask; }
        public Task<SharedContributionReceipt> FlushAsync(CancellationToken cancellationToken = default) => client.SubmitContributionsAsync(_items, cancellationToken);
        public Task<int> PendingCountAsync(CancellationToken cancellationToken = default) => Task.FromResult(_items.Count);
        public Task SynchronizeConsentAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private sealed class Availability(bool available) : INetworkAvailability
    {
        public bool IsNetworkAvailable => available;
    }

    /// <summary>
    /// Every request is answered by the given function, which receives the request's token, so a
    /// client deadline can cut a delayed answer short.
    /// </summary>
    private sealed class Canned(Func<CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(cancellationToken);
    }

    private async Task<(SharedExperienceClient Client, SharedConsentSnapshot Consent, SharedKnowledgeService Pipeline)> JoinAsync()
    {
        var client = new SharedExperienceClient(_stub.BaseAddress);
        // Registers first, then updates consent with the current agreement version; the epoch the
        // service returns goes into the snapshot, because the calls below are checked against it.
        var installation = await client.RegisterAsync();
        var state = await client.UpdateConsentAsync(installation,
            new SharedConsentUpdate(0, true, SharedConsentSnapshot.CurrentAgreementVersion, true, null));
        var consent = new SharedConsentSnapshot(true, SharedConsentSnapshot.CurrentAgreementVersion, true,
            DateTimeOffset.UtcNow.AddHours(-1), state.Epoch, "", [], installation);
        // The consent source must be set before the pipeline is built, since the pipeline is given
        // client.ConsentSource.
        client.ConsentSource = new Consent(consent);
        var pipeline = new SharedKnowledgeService(client, client.ConsentSource,
            new SharedFingerprintExtractor(new NoSoftware()), new DirectOutbox(client), networkAvailability: new Availability(true));
        return (client, consent, pipeline);
    }

    private static AiCandidateRecord Candidate(string path)
    {
        // A directory node of 4096 bytes holding three items, matching the candidate's size and
        // count.
        var node = new FileSystemNode(path, Path.GetFileName(path.Replace('\\', '/')), null, 4096, FileAttributes.Directory,
            null, DateTimeOffset.UtcNow, true, false, [], [], 3);
        return new AiCandidateRecord(path, node.Name, node.SizeBytes, true, 3, false, "", node);
    }

    private static AiAnalysisResult Conclusion(string path) => new(path, RiskLevel.Low, SuggestedAction.RecycleCandidate, "应用临时缓存", 0.9)
    {
        ShortPurpose = "临时缓存",
        ConfidenceLevel = AiConfidenceLevel.High,
        PurposeCategory = "cache"
    };

    /// <summary>
    /// Every field but the analysis id and the shape is fixed, so items differ only in those two
    /// values.
    /// </summary>
    private static SharedContribution Item(string analysisId, string shape) => new(analysisId, "generic-v3", "0",
        "path3:os-temp/cache", shape, "cache", "RecycleCandidate", "fresh-ai", "official", "deepseek", true, false, "High");

    [Fact]
    public async Task ContributedConclusionIsFoundByAnotherInstallation()
    {
        var (_, _, first) = await JoinAsync();
        var receipt = await first.ContributeAsync([Candidate(CachePath)], [Conclusion(CachePath)],
            new SharedAnalysisProvenance("official", "deepseek", true));
        // The first installation's conclusion is accepted, and a second installation later finds
        // it.
        Assert.Equal(1, receipt.Accepted);

        var (_, _, second) = await JoinAsync();
        var batch = await second.ResolveAsync([Candidate(CachePath), Candidate(@"C:\Data\unknown")]);

        // Only the known cache path matches; the unknown path comes back in MissingPaths, and the
        // match carries the contributed purpose with origin SharedExperience.
        Assert.Equal(1, batch.MatchedCount);
        var result = batch.ResultsByPath[CachePath];
        Assert.Equal(AiAnalysisResultOrigin.SharedExperience, result.Origin);
        Assert.Equal(SuggestedAction.RecycleCandidate, result.SuggestedAction);
        Assert.Equal("临时缓存", result.ShortPurpose);
        Assert.Equal("cache", result.SharedEntry!.Purpose);
        Assert.Equal([@"C:\Data\unknown"], batch.MissingPaths);
    }

    [Fact]
    public async Task ReportedConclusionIsHeldBackAndQueuedForReanalysis()
    {
        var (_, _, first) = await JoinAsync();
        await first.ContributeAsync([Candidate(CachePath)], [Conclusion(CachePath)], new SharedAnalysisProvenance("official", "deepseek", true));
        var (client, consent, second) = await JoinAsync();
        var found = await second.ResolveAsync([Candidate(CachePath)]);

        // Reports the found entry with reason "unsafe-advice", under the second installation's
        // consent epoch.
        await client.FeedbackAsync(consent.Installation, consent.Epoch, found.ResultsByPath[CachePath].SharedEntry!.Key, "unsafe-advice");
        var queued = new List<string>();
        // The callback collects paths sent back for a new analysis; after the report the entry no
        // longer matches, and the path is queued.
        var again = await second.ResolveAsync([Candidate(CachePath)], null, true,
            (path, _) => { queued.Add(path); return Task.CompletedTask; });

        Assert.Equal("unsafe-advice", Assert.Single(_stub.Feedback).Reason);
        Assert.Equal(0, again.MatchedCount);
        Assert.Equal([CachePath], queued);
    }

    [Fact]
    public async Task OwnObservationsAnswerOnlyTheirOwner()
    {
        var (owner, ownerConsent, _) = await JoinAsync();
        // The shape is a fixed prefix plus 32 characters.
        var shape = "purpose3-observation-directory-" + new string('a', 32);
        await owner.ContributeAsync(ownerConsent.Installation, ownerConsent.Epoch, [Item("analysis-own-1", shape)]);
        var fingerprint = new SharedFingerprint("generic-v3", "0", "path3:os-temp/cache", shape);

        // Both installations ask about the same fingerprint: the owner gets its entry flagged
        // IsOwnObservation, and the other installation gets an unmatched item.
        var own = await owner.QueryOwnObservationsAsync(ownerConsent.Installation, ownerConsent.Epoch, [fingerprint]);
        var (other, otherConsent, _) = await JoinAsync();
        var foreign = await other.QueryOwnObservationsAsync(otherConsent.Installation, otherConsent.Epoch, [fingerprint]);

        Assert.True(Assert.Single(own.Items).Entry!.IsOwnObservation);
        Assert.False(Assert.Single(foreign.Items).Matched);
    }

    [Fact]
    public async Task AnnouncementsRefreshAndStayReadUntilRevised()
    {
        var id = Guid.NewGuid().ToString();
        // Each revision also moves updatedAt, so revision 2 counts as a changed announcement.
        JsonObject Notice(int revision) => new()
        {
            ["id"] = id, ["titleZh"] = "维护通知", ["bodyZh"] = "今晚维护。", ["titleEn"] = "", ["bodyEn"] = "",
            ["priority"] = 0, ["revision"] = revision,
            ["publishedAt"] = DateTimeOffset.UtcNow.AddHours(-1), ["updatedAt"] = DateTimeOffset.UtcNow.AddMinutes(-revision)
        };
        _stub.Announcements.Add(Notice(1));
        // A new folder each run keeps cached announcements from leaking between tests.
        var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "announcements-cache.json");
        using var client = new SharedExperienceClient(_stub.BaseAddress);
        var store = new AnnouncementStore(client, cache);

        var refreshed = await store.RefreshAsync(CancellationToken.None);
        var unreadBefore = store.HasUnread;
        await store.MarkReadAsync(store.Feed.Items[0], CancellationToken.None);
        // A second store over the same cache file stands for a restart; after InitializeAsync it
        // must remember the read mark.
        var reopened = new AnnouncementStore(client, cache);
        await reopened.InitializeAsync(CancellationToken.None);
        var readAfterRestart = !reopened.HasUnread;
        // Publishing revision 2 of the same id makes the announcement unread again after the next
        // refresh.
        _stub.Announcements[0] = Notice(2);
        await reopened.RefreshAsync(CancellationToken.None);

        Assert.Equal(new AnnouncementRefreshResult(true, true), refreshed);
        Assert.True(unreadBefore);
        Assert.True(readAfterRestart);
        Assert.True(reopened.HasUnread);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FailedAnnouncementRefreshKeepsTheCache(bool serviceGone)
    {
        _stub.Announcements.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["titleZh"] = "通知", ["bodyZh"] = "内容", ["titleEn"] = "", ["bodyEn"] = "",
            ["priority"] = 0, ["revision"] = 1, ["publishedAt"] = DateTimeOffset.UtcNow.AddHours(-1), ["updatedAt"] = DateTimeOffset.UtcNow.AddHours(-1)
        });
        var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "announcements-cache.json");
        using var client = new SharedExperienceClient(_stub.BaseAddress);
        // The first refresh fills the cache with the one announcement.
        await new AnnouncementStore(client, cache).RefreshAsync(CancellationToken.None);
        // Either nothing answers, or the service answers with a feed the client rejects.
        if (serviceGone) _stub.Dispose();
        else _stub.Announcements[0]["titleZh"] = "";

        var store = new AnnouncementStore(client, cache);
        var result = await store.RefreshAsync(CancellationToken.None);

        // Whether the service is gone or sends a feed with an empty title, the refresh gives the
        // same result and the cached item stays.
        Assert.Equal(new AnnouncementRefreshResult(false, true), result);
        Assert.Single(store.Feed.Items);
    }

    [Fact]
    public async Task ContributionsAreListedAndWithdrawnOneByOne()
    {
        var (client, consent, _) = await JoinAsync();
        await client.ContributeAsync(consent.Installation, consent.Epoch,
            [Item("analysis-list-1", "purpose3-shared-directory-" + new string('1', 64)), Item("analysis-list-2", "purpose3-shared-directory-" + new string('2', 64))]);

        var listed = await client.ListContributionsAsync(consent.Installation);
        // Withdrawing one contribution raises the consent epoch by one and leaves only the other
        // item listed.
        var receipt = await client.WithdrawAsync(consent.Installation, consent.Epoch, listed.Items[0].Id);
        var left = await client.ListContributionsAsync(consent.Installation);

        Assert.Equal(2, listed.Items.Count);
        Assert.Equal(consent.Epoch + 1, receipt.Epoch);
        Assert.Equal(listed.Items[1].Id, Assert.Single(left.Items).Id);
    }

    [Fact]
    public async Task SubmittedQueueIsSentInBatchesAndConfirmedByAnalysisId()
    {
        var (client, _, _) = await JoinAsync();
        // Twelve items with the file-log role; "x64" writes the index as 64 hex digits, so every
        // shape is distinct.
        var items = Enumerable.Range(0, 12).Select(index => new SharedQueuedContribution(
            Item($"analysis-queue-{index}", $"purpose3-shared-file-{index:x64}") with { RoleId = "path3:os-temp/file-log" },
            DateTimeOffset.UtcNow)).ToArray();

        var receipt = await client.SubmitContributionsAsync(items);

        Assert.Equal(12, receipt.Accepted);
        // Every analysis id is confirmed, in submission order.
        Assert.Equal(items.Select(item => item.Contribution.AnalysisId), receipt.EligibleAnalysisIds);
    }

    [Fact]
    public async Task ServiceRefusalsBecomeTheirExceptions()
    {
        var (client, consent, _) = await JoinAsync();
        // An epoch five ahead is refused with ConsentEpochChanged, and a management token of 43
        // x's with InstallationInvalid.
        var stale = await Assert.ThrowsAsync<SharedExperienceException>(() =>
            client.QueryAsync(consent.Installation, consent.Epoch + 5, []));
        var forged = await Assert.ThrowsAsync<SharedExperienceException>(() =>
            client.GetConsentAsync(consent.Installation with { ManagementToken = new string('x', 43) }));

        Assert.Equal(SharedErrorCode.ConsentEpochChanged, stale.Code);
        Assert.Equal(SharedErrorCode.InstallationInvalid, forged.Code);
    }

    [Theory]
    [InlineData(403, """{"error":"contribution_window_not_open","errorDetail":"permanent-throttle","windowTicketExpiresAt":1800000000}""", SharedErrorCode.PermanentQuotaExhausted)]
    [InlineData(409, """{"error":"wrong_role","replacementRoleId":"x"}""", SharedErrorCode.ServiceUnavailable)]
    [InlineData(200, """{"error":"new_contributors_paused"}""", SharedErrorCode.NewContributorsPaused)]
    [InlineData(429, """{"error":"rate_limited","errorDetail":"contribution-window-version-change"}""", SharedErrorCode.RateLimited)]
    public async Task ErrorBodiesMapToCodes(int status, string body, SharedErrorCode expected)
    {
        // The Canned handler answers every request, so the address is never contacted.
        using var client = new SharedExperienceClient(new Uri("http://127.0.0.1:9/"), new Canned(_ => Task.FromResult(
            new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") })));
        var installation = new SharedInstallation(Guid.NewGuid().ToString(), new string('t', 43), 0);

        var error = await Assert.ThrowsAnyAsync<SharedExperienceException>(() =>
            client.ContributeAsync(installation, 0, [Item("analysis-err-1", "purpose3-shared-directory-" + new string('3', 64))]));

        // The error field decides the code, not the status: a 200 with an error body still fails,
        // and wrong_role maps to ServiceUnavailable.
        Assert.Equal(expected, error.Code);
        if (expected == SharedErrorCode.PermanentQuotaExhausted)
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1800000000), ((SharedContributionWindowException)error).TicketExpiresAt);
        if (expected == SharedErrorCode.RateLimited) Assert.Equal(SharedErrorCode.WindowVersionChange, error.Detail);
    }

    [Theory]
    [InlineData(10, null, "purpose3-shared-directory-")]
    [InlineData(4, "c1", "purpose3-shared-directory-")]
    [InlineData(4, null, "purpose3-private-directory-")]
    public async Task PathIndexPagesAreChecked(int lifetimeMinutes, string? repeatedCursor, string shapePrefix)
    {
        // Each case breaks one check. The 10-minute lifetime is the only difference from otherwise
        // valid pages; "c1" returns on every page because the handler always sends the same one;
        // and a private shape prefix is not allowed in the shared index.
        var now = DateTimeOffset.UtcNow;
        var page = $$"""{"version":1,"shapes":["{{shapePrefix}}{{new string('a', 64)}}"],"complete":true,"builtAt":"{{now:O}}","expiresAt":"{{now.AddMinutes(lifetimeMinutes):O}}","nextCursor":{{(repeatedCursor is null ? "null" : $"\"{repeatedCursor}\"")}}}""";
        using var client = new SharedExperienceClient(new Uri("http://127.0.0.1:9/"), new Canned(_ => Task.FromResult(
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(page, Encoding.UTF8, "application/json") })));

        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetSharedPathIndexAsync());
    }

    [Fact]
    public async Task SlowReadEndsOnTheClientsDeadline()
    {
        using var client = new SharedExperienceClient(new Uri("http://127.0.0.1:9/"), new Canned(async token =>
        {
            // The delay honours the token, so the client's 50 ms deadline ends it long before 5
            // seconds.
            await Task.Delay(TimeSpan.FromSeconds(5), token);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }), TimeSpan.FromMilliseconds(50));
        var timeout = await Assert.ThrowsAsync<SharedRequestTimeoutException>(() => client.GetAnnouncementsAsync());
        // The timeout names the operation that ran out of time.
        Assert.Equal("Announcements", timeout.Operation);
    }

    [Fact]
    public void LoopbackEndpointIsNeverOffline()
    {
        Assert.False(NetworkFailureClassifier.IsNetworkUnavailable("http://127.0.0.1:5000/", new Availability(false)));
        Assert.True(NetworkFailureClassifier.IsNetworkUnavailable("https://api.shared-knowledge.example/", new Availability(false)));
    }

    /// <summary>
    /// The first case is private because its reason repeats the user folder name from the path. The
    /// next two share a path: mentioning "tools" is not private, while naming "port", a folder from
    /// the path, is. Text about the Windows fonts folder is not private.
    /// </summary>
    [Theory]
    [InlineData("用户缓存", "保存 alice 的临时文件", @"C:\Users\alice\AppData\Local\Temp\x", true)]
    [InlineData("Crash reports", "Stores crash reports of tools", @"C:\Tools\port\dumps", false)]
    [InlineData("Port data", "Data of port tools", @"C:\Tools\port\dumps", true)]
    [InlineData("System fonts", "Fonts used by Windows", @"C:\Windows\Fonts", false)]
    public void PurposeTextNamingPrivatePathPartsIsPrivate(string shortPurpose, string reason, string path, bool isPrivate)
        => Assert.Equal(isPrivate, SharedPurposeText.ContainsPrivatePathContext(shortPurpose, reason, path));
}
