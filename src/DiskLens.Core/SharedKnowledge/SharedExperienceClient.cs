/*
 * Wraps the anonymous shared-experience web service in one HTTP client: registration, consent,
 * fingerprint queries, a cached path index, contributions with listing and withdrawal, feedback
 * and announcements. Every public call funnels into SendAsync, which adds the installation headers
 * and an optional transport-route header, buffers the response, maps server error codes to typed
 * exceptions, and always raises RequestCompleted. Read calls go through SendReadAsync, which adds
 * a per-request deadline and one retry after a transient failure; write calls go straight to
 * SendAsync with no client deadline and no retry. The path index is shared state guarded by a
 * one-permit gate, and ContributeAsync clears it.
 */
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>HTTP client for the anonymous shared-experience service.</summary>
public sealed class SharedExperienceClient : ISharedExperienceClient, IDisposable
{
    /// <summary>
    /// Deadline applied to each read attempt by SendReadAsync; writes sent directly through
    /// SendAsync get none.
    /// </summary>
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Raised once per request from SendAsync's finally block, on success, error or timeout alike;
    /// handler exceptions are swallowed by ReportRequestCompleted.
    /// </summary>
    public event Action<SharedRequestDiagnostic>? RequestCompleted;
    private readonly HttpClient _http;
    private readonly TimeSpan _requestTimeout;
    /// <summary>
    /// Set only when the handler is a SharedInitialConnectionRoute; when null, no route header is
    /// sent and the HTTP version and Content-Length are left as the handler chooses.
    /// </summary>
    private readonly SharedInitialConnectionRoute? _initialConnectionRoute;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when responses are
    /// turned into result types.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Path index built by LoadSharedPathIndexAsync; read without the gate on the fast path and set
    /// to null after a contribution so the next read reloads it.
    /// </summary>
    private SharedPathIndex? _pathIndex;
    /// <summary>
    /// One permit, so only one caller at a time pages through the path index while the others wait
    /// and then reuse its result.
    /// </summary>
    private readonly SemaphoreSlim _pathIndexGate = new(1, 1);
    /// <summary>
    /// Upper bound passed to LoadIntoBufferAsync; a response body larger than 1 MiB makes the
    /// buffering call fail instead of being read.
    /// </summary>
    private const int MaximumResponseBytes = 1048576;

    /// <summary>
    /// The handler is built while the constructor arguments are evaluated, before the main
    /// constructor runs, so CreateDefaultHandler checks the endpoint itself.
    /// </summary>
    public SharedExperienceClient(Uri endpoint)
        : this(endpoint, CreateDefaultHandler(endpoint)) { }

    public SharedExperienceClient(Uri endpoint, HttpMessageHandler handler)
        : this(endpoint, handler, DefaultRequestTimeout) { }

    /// <summary>
    /// Both public constructors end here; the timeout must be strictly positive, and a zero or
    /// negative value throws ArgumentOutOfRangeException.
    /// </summary>
    internal SharedExperienceClient(
        Uri endpoint, HttpMessageHandler handler, TimeSpan requestTimeout)
    {
        ValidateEndpoint(endpoint);
        if (requestTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        _requestTimeout = requestTimeout;
        _initialConnectionRoute = handler as SharedInitialConnectionRoute;
        // The trailing slash makes relative paths such as v1/install append to the endpoint path
        // instead of replacing its last segment; HttpClient's own timeout is off because deadlines
        // come from per-request cancellation tokens.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/"),
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Adds a fixed product token and version to the User-Agent header of every request.
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("DiskLens", "1.1.0"));
    }

    private static HttpMessageHandler CreateDefaultHandler(Uri endpoint)
    {
        ValidateEndpoint(endpoint);
        return new SharedInitialConnectionRoute(
            endpoint, null, null, null, null, null, -1, null);
    }

    /// <summary>
    /// Accepts HTTPS, or plain HTTP only when the host is loopback, and rejects any URI that is
    /// relative or carries user info, a query or a fragment; every rejection is an
    /// ArgumentException.
    /// </summary>
    private static void ValidateEndpoint(Uri endpoint)
    {
        if (!endpoint.IsAbsoluteUri || (endpoint.Scheme != Uri.UriSchemeHttps
            && (endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback))
            || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Query)
            || !string.IsNullOrEmpty(endpoint.Fragment))
            throw new ArgumentException("共享经验服务地址必须使用 HTTPS，隔离测试允许本机 HTTP。", nameof(endpoint));
    }

    /// <summary>
    /// A write call, so it gets no retry and no client deadline; the reply must hold a GUID
    /// installation id, epoch 0 and a 43-character token drawn from letters, digits, underscore and
    /// hyphen, or InvalidDataException is thrown.
    /// </summary>
    public async Task<SharedInstallation> RegisterAsync(CancellationToken cancellationToken = default)
    {
        var installation = await SendAsync<SharedInstallation>(
            HttpMethod.Post, "v1/install", new { }, null, cancellationToken).ConfigureAwait(false);
        if (!Guid.TryParse(installation.InstallationId, out _)
            || installation.Epoch != 0
            || !Regex.IsMatch(installation.ManagementToken ?? "", @"^[A-Za-z0-9_-]{43}$"))
            throw new InvalidDataException("共享经验安装凭据格式无效。");
        return installation;
    }

    public Task<SharedConsentState> GetConsentAsync(
        SharedInstallation installation,
        CancellationToken cancellationToken = default)
        => SendReadAsync<SharedConsentState>(HttpMethod.Get, "v1/consent", null, installation, cancellationToken);

    /// <summary>
    /// Sent through SendAsync directly, so a consent change is never retried automatically.
    /// </summary>
    public Task<SharedConsentState> UpdateConsentAsync(
        SharedInstallation installation, SharedConsentUpdate update,
        CancellationToken cancellationToken = default)
        => SendAsync<SharedConsentState>(HttpMethod.Put, "v1/consent", update, installation, cancellationToken);

    public Task<SharedQueryResponse> QueryAsync(
        SharedInstallation installation, long epoch,
        IReadOnlyList<SharedFingerprint> items,
        CancellationToken cancellationToken = default)
        => QueryAsync(installation, epoch, items, cancellationToken, true);

    /// <summary>
    /// Accepts between zero and 25 fingerprints, each checked by SharedFingerprintProtocol.IsValid
    /// before sending; the POST still goes through SendReadAsync, so it gets the read deadline and,
    /// when allowed, one retry.
    /// </summary>
    public Task<SharedQueryResponse> QueryAsync(
        SharedInstallation installation, long epoch,
        IReadOnlyList<SharedFingerprint> items, CancellationToken cancellationToken,
        bool retryTransientFailure)
    {
        if (items.Count > 25) throw new ArgumentOutOfRangeException(nameof(items));
        if (items.Any(item => !SharedFingerprintProtocol.IsValid(item)))
            throw new ArgumentException("查询项目不符合匿名路径格式。", nameof(items));
        return SendReadAsync<SharedQueryResponse>(HttpMethod.Post, "v1/query",
            new { epoch, items }, installation, cancellationToken, retryTransientFailure);
    }

    public Task<SharedPathIndex> GetSharedPathIndexAsync(
        CancellationToken cancellationToken = default)
        => GetSharedPathIndexAsync(cancellationToken, true);

    public Task<SharedPathIndex> RefreshSharedPathIndexAsync(
        CancellationToken cancellationToken = default)
        => RefreshSharedPathIndexAsync(cancellationToken, true);

    public Task<SharedPathIndex> GetSharedPathIndexAsync(
        CancellationToken cancellationToken, bool retryTransientFailure)
        => LoadSharedPathIndexAsync(false, cancellationToken, retryTransientFailure);

    public Task<SharedPathIndex> RefreshSharedPathIndexAsync(
        CancellationToken cancellationToken, bool retryTransientFailure)
        => LoadSharedPathIndexAsync(true, cancellationToken, retryTransientFailure);

    /// <summary>
    /// Sent without installation headers; a reply for which IsValid returns false is rejected with
    /// InvalidDataException.
    /// </summary>
    public async Task<SharedAnnouncementFeed> GetAnnouncementsAsync(
        CancellationToken cancellationToken = default)
    {
        var feed = await SendReadAsync<SharedAnnouncementFeed>(
            HttpMethod.Get, "v1/announcements", null, null, cancellationToken).ConfigureAwait(false);
        if (!feed.IsValid()) throw new InvalidDataException("公告响应格式不正确。");
        return feed;
    }

    /// <summary>
    /// Returns the cached index while it is usable unless forceRefresh is set; otherwise walks
    /// every page behind the gate, checks each page, merges the pages and caches a locally stamped
    /// index.
    /// </summary>
    private async Task<SharedPathIndex> LoadSharedPathIndexAsync(
        bool forceRefresh, CancellationToken cancellationToken,
        bool retryTransientFailure)
    {
        // Fast path with no lock; the check is repeated after the gate is taken because another
        // caller may have finished a load while this one waited.
        if (!forceRefresh && _pathIndex is { IsUsable: true } cached) return cached;
        await _pathIndexGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!forceRefresh && _pathIndex is { IsUsable: true } brokerCached)
                return brokerCached;
            // Sets drop duplicates across pages, so a shape repeated on two pages counts once
            // toward the two-million cap.
            var shapes = new HashSet<string>(StringComparer.Ordinal);
            var legacyKeys = new HashSet<string>(StringComparer.Ordinal);
            var seenCursors = new HashSet<string>(StringComparer.Ordinal);
            string? cursor = null;
            do
            {
                var page = await SendReadAsync<SharedPathIndex>(
                    HttpMethod.Get,
                    "v1/path-index" + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)),
                    null, null, cancellationToken, retryTransientFailure).ConfigureAwait(false);
                // Each page must be version 1, complete, have a Shapes list, hold at most 1000
                // shapes plus legacy keys, be built no more than a minute in the future, still be
                // unexpired, and expire at most five minutes after it was built.
                if (page.Version != 1 || !page.Complete || page.Shapes == null
                    || page.Shapes.Count + (page.LegacyKeys?.Count ?? 0) > 1000
                    || page.BuiltAt > DateTimeOffset.UtcNow.AddMinutes(1)
                    || page.ExpiresAt <= DateTimeOffset.UtcNow
                    || page.ExpiresAt > page.BuiltAt.AddMinutes(5)
                    || page.Shapes.Any(shape => !Regex.IsMatch(
                        shape ?? "", @"\Apurpose3-shared-(directory|file)-[a-f0-9]{64}\z"))
                    || page.LegacyKeys?.Any(key => !Regex.IsMatch(key ?? "", @"\A[a-f0-9]{64}\z")) == true)
                    throw new InvalidDataException("共享路径索引无效或未完整加载。");
                foreach (var shape in page.Shapes) shapes.Add(shape);
                foreach (var key in page.LegacyKeys ?? Array.Empty<string>()) legacyKeys.Add(key);
                // Caps the merged index at two million entries, so a server returning endless
                // valid pages cannot grow client memory without bound.
                if (shapes.Count + legacyKeys.Count > 2_000_000)
                    throw new InvalidDataException("共享路径索引超过客户端容量。");
                cursor = page.NextCursor;
                // A cursor longer than 512 characters, or one already seen, ends loading with an
                // error; this stops a server from looping the client through the same pages.
                if (cursor != null && (cursor.Length > 512 || !seenCursors.Add(cursor)))
                    throw new InvalidDataException("共享路径索引分页无效。");
            } while (cursor != null);
            var now = DateTimeOffset.UtcNow;
            // The merged index is stamped with the client's clock and a one-minute lifetime no
            // matter what expiry the pages carried, so the cache is reloaded at least once a
            // minute.
            var brokered = new SharedPathIndex(1, shapes.ToArray(), true, now, now.AddMinutes(1), null,
                legacyKeys.ToArray());
            if (!brokered.IsUsable) throw new InvalidDataException("共享路径索引已过期。");
            _pathIndex = brokered;
            return brokered;
        }
        finally { _pathIndexGate.Release(); }
    }

    /// <summary>Queries this installation's owner-scoped observations without contributing or changing sharing consent. The caller supplies only random local observation fingerprints.</summary>
    public Task<SharedQueryResponse> QueryOwnObservationsAsync(
        SharedInstallation installation,
        long epoch,
        IReadOnlyList<SharedFingerprint> items,
        CancellationToken cancellationToken = default)
    {
        // Unlike QueryAsync this needs at least one item; each must pass IsOwnObservation, and the
        // call is not retried.
        if (items.Count is < 1 or > 25) throw new ArgumentOutOfRangeException(nameof(items));
        if (items.Any(item => !SharedFingerprintProtocol.IsOwnObservation(item)))
            throw new ArgumentException("本人云端恢复仅接受本机随机观察身份。", nameof(items));
        return SendAsync<SharedQueryResponse>(
            HttpMethod.Post, "v1/observations/query", new { epoch, items }, installation,
            cancellationToken);
    }
    /// <summary>
    /// Accepts at most ten items and rejects the whole batch if any single item breaks a field
    /// rule; nothing is sent in that case.
    /// </summary>
    public async Task<SharedContributionReceipt> ContributeAsync(
        SharedInstallation installation, long epoch,
        IReadOnlyList<SharedContribution> items,
        CancellationToken cancellationToken = default)
    {
        if (items.Count > 10) throw new ArgumentOutOfRangeException(nameof(items));
        // Each item is checked as a fingerprint, as a purpose and action pair, as Chinese and
        // English text pairs, and against fixed value sets; an English pair without a Chinese
        // short purpose is refused.
        if (items.Any(item => !SharedFingerprintProtocol.IsValid(new SharedFingerprint(
            item.SoftwareId,
            item.VersionMajor, item.RoleId, item.Shape))
            || !SharedFingerprintProtocol.ValidConclusion(item.Purpose, item.Action)
            || !SharedPurposeText.IsValidPair(item.ShortPurpose, item.Reason)
            || !SharedPurposeText.IsValidEnglishPair(item.ShortPurposeEn, item.ReasonEn)
            || (item.ShortPurposeEn.Length > 0 && item.ShortPurpose.Length == 0)
            || item.ConfidenceLevel is not ("Medium" or "High")
            || item.Source is not ("fresh-ai" or "historical-ai")
            || item.ProviderClass is not ("official" or "custom")
            || item.ModelFamily is not ("deepseek" or "openai" or "ollama" or "other")
            || !Regex.IsMatch(item.AnalysisId, "^[A-Za-z0-9_-]{8,80}$")))
            throw new ArgumentException("共享内容不符合受控字段规则。", nameof(items));
        // Each item is copied into a dictionary so exactly these keys are sent; the optional text
        // pairs are left out, not sent empty, when their short purpose is empty.
        var exactItems = items.Select(item =>
        {
            var value = new Dictionary<string, object>
            {
                ["analysisId"] = item.AnalysisId,
                ["softwareId"] = item.SoftwareId,
                ["versionMajor"] = item.VersionMajor,
                ["roleId"] = item.RoleId,
                ["shape"] = item.Shape,
                ["purpose"] = item.Purpose,
                ["action"] = item.Action,
                ["source"] = item.Source,
                ["providerClass"] = item.ProviderClass,
                ["modelFamily"] = item.ModelFamily,
                ["defaultPrompt"] = item.DefaultPrompt,
                ["sharedContext"] = item.SharedContext,
                ["confidenceLevel"] = item.ConfidenceLevel
            };
            if (item.ShortPurpose.Length > 0)
            {
                value["shortPurpose"] = item.ShortPurpose;
                value["reason"] = item.Reason;
            }
            if (item.ShortPurposeEn.Length > 0)
            {
                value["shortPurposeEn"] = item.ShortPurposeEn;
                value["reasonEn"] = item.ReasonEn;
            }
            return value;
        }).ToArray();
        var receipt = await SendAsync<SharedContributionReceipt>(HttpMethod.Post, "v1/contributions",
            new { epoch, items = exactItems },
            installation, cancellationToken).ConfigureAwait(false);
        // A successful contribution can change the shared index, so the cache is dropped and the
        // next GetSharedPathIndexAsync pages it in again; on failure the cache is kept.
        _pathIndex = null;
        return receipt;
    }

    /// <summary>Consent that SubmitContributionsAsync sends under.</summary>
    public ISharedConsentSource? ConsentSource { get; set; }

    /// <summary>
    /// Sends queued contributions in batches of ten under the consent snapshot; throws
    /// SharedExperienceException when there is no consent source or the snapshot cannot share.
    /// </summary>
    public async Task<SharedContributionReceipt> SubmitContributionsAsync(
        IReadOnlyList<SharedQueuedContribution> items,
        CancellationToken cancellationToken = default)
    {
        var consent = ConsentSource is null ? null
            : await ConsentSource.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (consent is not { CanShare: true })
            throw new SharedExperienceException(SharedErrorCode.InstallationInvalid, null, "共享经验尚未开启。");
        // Running totals; for an empty queue no batch is sent and the receipt is zero accepted,
        // zero skipped, the snapshot's epoch and an empty eligible list.
        int accepted = 0, skipped = 0;
        var epoch = consent.Epoch;
        // Starts as an empty list and turns null for good once any receipt has no eligible list,
        // because AddRange is then skipped through the null-conditional call.
        List<string>? eligible = [];
        var sent = false;
        foreach (var batch in items.Select(item => item.Contribution).Chunk(10))
        {
            SharedContributionReceipt receipt;
            try
            {
                // Every batch uses the snapshot's epoch, while the returned epoch is taken from
                // the latest receipt.
                receipt = await ContributeAsync(consent.Installation, consent.Epoch, batch, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (sent && exception is not OperationCanceledException)
            {
                // Batches already sent stay confirmed; the rest wait for the next attempt.
                return new SharedContributionReceipt(accepted, skipped, epoch)
                    { EligibleAnalysisIds = eligible, FailureDetail = exception.Message };
            }
            // Example: 23 queued items go as 10, 10 and 3; if the third batch fails, the returned
            // receipt holds the totals of the first two plus the failure message, while a failure
            // on the first batch is thrown.
            sent = true;
            accepted += receipt.Accepted;
            skipped += receipt.Skipped;
            epoch = receipt.Epoch;
            if (receipt.EligibleAnalysisIds is null) eligible = null;
            else eligible?.AddRange(receipt.EligibleAnalysisIds);
        }
        return new SharedContributionReceipt(accepted, skipped, epoch) { EligibleAnalysisIds = eligible };
    }

    /// <summary>
    /// Pages through the installation's contributions and reads consent before and after, so a list
    /// taken while the epoch changed is rejected and not returned half old and half new.
    /// </summary>
    public async Task<SharedContributionList> ListContributionsAsync(
        SharedInstallation installation,
        CancellationToken cancellationToken = default)
    {
        var initial = await GetConsentAsync(installation, cancellationToken).ConfigureAwait(false);
        const int pageSize = 500;
        var entries = new List<SharedContributionItem>();
        string? cursor = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (;;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = await SendAsync<SharedContributionList>(
                HttpMethod.Get, "v1/contributions" + (cursor == null ? "" : "?cursor=" + cursor),
                null, installation, cancellationToken).ConfigureAwait(false);
            if (page.Items == null || page.Items.Count > pageSize)
                throw new InvalidDataException("共享记录格式无效。");
            // Ids must be 64 lowercase hex characters and strictly increasing, also across pages
            // because the check starts from the current cursor; a repeat or out-of-order id aborts
            // the listing.
            string? lastPageId = cursor;
            foreach (var item in page.Items)
            {
                if (item == null || !Regex.IsMatch(item.Id ?? "", "^[a-f0-9]{64}$")
                    || lastPageId != null && string.CompareOrdinal(item.Id, lastPageId) <= 0)
                    throw new InvalidDataException("共享记录分页无效。");
                lastPageId = item.Id;
            }
            entries.AddRange(page.Items);
            if (page.NextCursor == null)
            {
                // Only the final page triggers the second consent read; a changed epoch discards
                // everything collected.
                var final = await GetConsentAsync(installation, cancellationToken).ConfigureAwait(false);
                if (final.Epoch != initial.Epoch) throw new InvalidDataException("共享状态已变化，请重新加载记录。");
                return new SharedContributionList(entries, null);
            }
            var next = page.NextCursor;
            // The next cursor must be well formed, come from a non-empty page, equal the last id
            // on that page, sort after the current cursor and be new, so paging always moves
            // forward.
            if (!Regex.IsMatch(next ?? "", "^[a-f0-9]{64}$") || page.Items.Count == 0
                || next != lastPageId
                || (cursor != null && string.CompareOrdinal(next!, cursor) <= 0)
                || !seen.Add(next!))
                throw new InvalidDataException("共享记录分页无效。");
            cursor = next;
        }
    }

    public async Task<SharedWithdrawalReceipt> WithdrawAsync(
        SharedInstallation installation,
        long epoch,
        string? contributionId = null,
        CancellationToken cancellationToken = default)
    {
        // A null id withdraws everything through the path segment all; one id is sent as one
        // followed by a hex hash built over a fixed label, the endpoint, the epoch, the
        // installation id, a token value derived by SharedBrokerDurableHash and the id.
        var scope = contributionId is null ? "all" : "one" + SharedBrokerDurableHash.Hex(
            "DiskLens Shared Broker delete receipt one v2\0",
            Encoding.UTF8.GetBytes(_http.BaseAddress!.AbsoluteUri.TrimEnd('/')), epoch,
            Encoding.UTF8.GetBytes(installation.InstallationId),
            Encoding.UTF8.GetBytes(SharedBrokerDurableHash.Token(installation.ManagementToken)),
            Encoding.ASCII.GetBytes(contributionId!));
        return await SendAsync<SharedWithdrawalReceipt>(
            HttpMethod.Delete, "v1/contributions/" + scope, null, installation,
            cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Only four reason values are allowed; the response is parsed as JSON and then dropped, so
    /// success simply means no exception.
    /// </summary>
    public async Task FeedbackAsync(
        SharedInstallation installation,
        long epoch, string key, string reason,
        CancellationToken cancellationToken = default)
    {
        if (reason is not ("wrong-owner" or "wrong-role" or "unsafe-advice" or "outdated"))
            throw new ArgumentException("未知反馈类型。", nameof(reason));
        await SendAsync<JsonElement>(HttpMethod.Post, "v1/feedback", new { epoch, key, reason },
            installation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes at most two attempts: the first transient failure, when the caller has not cancelled,
    /// waits 250 ms and tries once more, unless retryTransientFailure is false, in which case it
    /// rethrows at once.
    /// </summary>
    private async Task<T> SendReadAsync<T>(
        HttpMethod method, string path, object? body,
        SharedInstallation? installation, CancellationToken cancellationToken,
        bool retryTransientFailure = true)
    {
        var attempt = 0;
        for (;;)
        {
            // Passing _requestTimeout is what gives reads their per-attempt deadline inside
            // SendAsync.
            try { return await SendAsync<T>(method, path, body, installation, cancellationToken, _requestTimeout).ConfigureAwait(false); }
            catch (Exception exception) when (attempt == 0
                && !cancellationToken.IsCancellationRequested && IsTransientReadFailure(exception))
            {
                if (!retryTransientFailure) throw;
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            attempt++;
        }
    }
    /// <summary>
    /// An HTTP failure is transient when it has no status code, or a 408 or 5xx status; any other
    /// exception is transient only if it is an OperationCanceledException or an IOException.
    /// </summary>
    private static bool IsTransientReadFailure(Exception exception)
        => exception is HttpRequestException httpFailure
            ? httpFailure.StatusCode is not { } status
                || status == HttpStatusCode.RequestTimeout || (int)status >= 500 && (int)status <= 599
            : exception is OperationCanceledException || exception is IOException
               && exception is not InvalidDataException;

    /// <summary>
    /// Sends one request and returns the parsed body, or throws a typed exception built from the
    /// server's error code; a diagnostic is reported in every outcome.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
        SharedInstallation? installation, CancellationToken cancellationToken,
        TimeSpan? requestTimeout = null)
    {
        var diagnosticOperation = GetDiagnosticOperation(method, path);
        var stopwatch = Stopwatch.StartNew();
        string? diagnosticCode = null;
        string? diagnosticCorrelationId = null;
        string? diagnosticCutoffId = null;
        int? diagnosticHttpStatus = null;
        // The diagnostic records the default timeout even for calls that pass no deadline and so
        // run without one.
        var diagnosticRequestTimeout = requestTimeout ?? _requestTimeout;
        // A linked source exists only when a deadline is given, so cancellation can later be told
        // apart as the caller's or the client's own.
        using var requestCts = requestTimeout is null ? null : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (requestTimeout is { } timeout) requestCts!.CancelAfter(timeout);
        using var request = new HttpRequestMessage(method, path);
        var requestCancellation = requestCts?.Token ?? cancellationToken;
        try
        {
            // The installation id header is sent whenever an installation is given, but the token
            // header only when the token is non-empty.
            if (installation is not null)
            request.Headers.TryAddWithoutValidation(
                "X-DiskLens-Installation-Id", installation.InstallationId);
            if (installation?.ManagementToken is { Length: > 0 } token)
                request.Headers.TryAddWithoutValidation(
                    "X-DiskLens-Management-Token", token);
            // When the route object gives a route for this attempt, it is sent as a header and the
            // request is pinned to HTTP/1.1.
            var transportRoute = _initialConnectionRoute?.NextAttemptRoute();
            if (transportRoute is not null)
                request.Headers.TryAddWithoutValidation(
                    SharedInitialConnectionRoute.TransportRouteHeader, transportRoute);
            if (transportRoute is not null)
                request.Version = HttpVersion.Version11;
            // GET and DELETE must not carry a body; passing one throws InvalidOperationException
            // before anything is sent.
            var methodIsBodyless = method == HttpMethod.Get || method == HttpMethod.Delete;
            if (body is not null && !methodIsBodyless)
            {
                    request.Content = SharedJson.Create(body);
                    // With a route object in use, the body goes without a preset Content-Length
                    // and with HTTP/1.1 required exactly, not merely preferred.
                    if (_initialConnectionRoute != null)
                    {
                        request.Content.Headers.ContentLength = null;
                        request.Version = HttpVersion.Version11;
                        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                    }
            }
            else if (body is not null) throw new InvalidOperationException("GET and DELETE requests are bodyless.");
            // Only DELETE uses ResponseHeadersRead; the other methods wait for the whole body, and
            // every body is buffered on the next line anyway.
            using var response = await _http.SendAsync(
                    request,
                    methodIsBodyless && HttpMethod.Get != method ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                    requestCancellation).ConfigureAwait(false);
            diagnosticHttpStatus = (int)response.StatusCode;
            // Buffering lets the same content be read several times below: the pause check, the
            // error record and the raw JSON body.
            await response.Content.LoadIntoBufferAsync(MaximumResponseBytes).ConfigureAwait(false);
            // A route echoed by the server is used only when this request sent none, and only
            // after ValidateTransportRoute accepts it.
            var validatedTransport = transportRoute is null
                && response.Content.Headers.TryGetValues(
                    SharedInitialConnectionRoute.TransportRouteHeader, out var echoed)
                ? SharedInitialConnectionRoute.ValidateTransportRoute(echoed) : null;
            // Any response counts as a working route, even an error status, because reaching here
            // means the connection delivered a reply.
            if (validatedTransport is not null)
                _initialConnectionRoute?.RememberUnlistedSuccessfulRoute(validatedTransport);
            else if (transportRoute is not null)
                _initialConnectionRoute?.RememberSuccessfulRoute(transportRoute);
            // Applies only to requests with a body, before status codes are mapped, so a small
            // JSON reply carrying new_contributors_paused becomes NewContributorsPaused whatever
            // its status.
            if (body is not null && !methodIsBodyless && await IsNewContributorsPausedAsync(
                    response.Content, requestCancellation).ConfigureAwait(false))
                throw new SharedExperienceException(SharedErrorCode.NewContributorsPaused, null,
                    "公共合作登记已在服务器端暂停；您的本机设置未被修改。");
            var rawContributionCutoff = default(bool?);
            // The error record is read only for a non-success status; a null failure means the
            // body is parsed as the result type.
            var failure = response.IsSuccessStatusCode ? null : await SharedJson.ReadAsync<SharedError>(
                response.Content, cancellationToken).ConfigureAwait(false);
            var rawBody = await SharedJson.ReadAsync<JsonElement?>(
                response.Content, cancellationToken).ConfigureAwait(false);
            // The three replacement fields of a wrong_role error are copied from the raw JSON only
            // when they are strings.
            if (failure?.Error == "wrong_role" && rawBody.Value.TryGetProperty("replacementRoleId", out var role) && role.ValueKind == JsonValueKind.String)
                failure = failure with { ReplacementRoleId = role.GetString() };
            if (failure?.Error == "wrong_role" && rawBody.Value.TryGetProperty("replacementShortPurpose", out var purpose) && purpose.ValueKind == JsonValueKind.String)
                failure = failure with { ReplacementShortPurpose = purpose.GetString() };
            if (failure?.Error == "wrong_role" && rawBody.Value.TryGetProperty("replacementShortPurposeEn", out var purposeEn) && purposeEn.ValueKind == JsonValueKind.String)
                failure = failure with { ReplacementShortPurposeEn = purposeEn.GetString() };
            // Example: error rate_limited with detail burst is reported as rate_limited:burst.
            diagnosticCode = failure == null ? null : failure.Error + (failure.ErrorDetail == null ? "" : ":" + failure.ErrorDetail);
            diagnosticCorrelationId = failure?.CorrelationId;
            diagnosticCutoffId = failure?.CutoffId;
            if (failure == null)
            {
                if (typeof(T) == typeof(SharedQueryResponse)
                    && rawContributionCutoff != typeof(T).GetProperty(
                        "ContributionCutoff")?.PropertyType switch
                {
                    var type when type == typeof(bool) => true,
                    var type when type == typeof(bool?) => false,
                    _ => default(bool?)
                })
                    throw new InvalidDataException("共享服务响应与客户端协议版本不兼容。");
                // A result type of object gets the sanitized JSON element itself; any other type
                // is deserialized, and a null result throws InvalidDataException.
                var result = SharedJson.Sanitize(rawBody);
                if (typeof(T) == typeof(object)) return (T)(object)result;
                return result.Deserialize<T>(Json) ?? throw new InvalidDataException("共享服务响应为空。");
            }
            // Uses the Retry-After delta, or the Retry-After date minus now; null when the header
            // is absent.
            var retryAfter = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow);
            switch (failure.Error)
            {
                // Detail permanent-throttle selects PermanentQuotaExhausted, any other detail
                // WindowNotOpen; a ticket expiry in Unix seconds becomes a DateTimeOffset.
                case "contribution_window_not_open":
                    throw new SharedContributionWindowException(failure.ErrorDetail == "permanent-throttle"
                        ? SharedErrorCode.PermanentQuotaExhausted : SharedErrorCode.WindowNotOpen, retryAfter,
                        failure.WindowTicketExpiresAt is { } ticketAt
                        ? DateTimeOffset.FromUnixTimeSeconds(ticketAt) : null,
                        failure.PermanentQuotaExhaustionChanged, failure.PermanentQuotaResetAt, failure.WindowDayReference);
                default:
                    // Unknown error names fall back to ServiceUnavailable, and wrong_role maps to
                    // WrongRole only when all three replacement fields were present; detail
                    // contribution-window-version-change adds WindowVersionChange as a second
                    // code.
                    throw new SharedExperienceException(failure.Error switch
                    {
                        "installation_scale_quarantined" => SharedErrorCode.InstallationQuarantined,
                        "invalid_installation" or "installation_required" => SharedErrorCode.InstallationInvalid,
                        "rate_capacity_exhausted" => SharedErrorCode.RateCapacityExhausted,
                        "rate_limited" => SharedErrorCode.RateLimited,
                        "quota_exhausted" => SharedErrorCode.QuotaExhausted,
                        "wrong_role" when failure.ReplacementRoleId != null && failure.ReplacementShortPurpose != null && failure.ReplacementShortPurposeEn != null => SharedErrorCode.WrongRole,
                        "too_many_roles" => SharedErrorCode.TooManyRoles,
                        "too_many_fingerprints" => SharedErrorCode.TooManyFingerprints,
                        "service_degraded" => SharedErrorCode.ServiceDegraded,
                        "service_read_only" => SharedErrorCode.ServiceReadOnly,
                        "service_announcement_required" => SharedErrorCode.AnnouncementRequired,
                        "announcement_blocked" => SharedErrorCode.AnnouncementBlocked,
                        "contribution_requires_pre_notice_onboarding"
                            => SharedErrorCode.PreNoticeOnboardingRequired,
                        "processing_20_6_requires_pre_notice_onboarding"
                            => SharedErrorCode.ProcessingResting,
                        "announcement_held" => SharedErrorCode.AnnouncementHeld,
                        "language_unsupported" => SharedErrorCode.LanguageUnsupported,
                        "pending_record_update" => SharedErrorCode.PendingRecordUpdate,
                        "quiet_period" => SharedErrorCode.QuietPeriod,
                        "consent_epoch_changed" => SharedErrorCode.ConsentEpochChanged,
                        "consent_already_exists" => SharedErrorCode.ConsentAlreadyExists,
                        "new_contributors_paused" => SharedErrorCode.NewContributorsPaused,
                        _ => SharedErrorCode.ServiceUnavailable
                    }, retryAfter, failure.ErrorDetail == "contribution-window-version-change" ? SharedErrorCode.WindowVersionChange : null);
            }
        }
        catch (OperationCanceledException exception) when (requestCts is { IsCancellationRequested: true }
            && !cancellationToken.IsCancellationRequested)
        {
            // Only the client's own deadline becomes a timeout; the caller's cancellation passes.
            diagnosticCode = "timeout";
            // Carries the operation name, configured deadline and elapsed time so callers can tell
            // a client timeout from other cancellation.
            throw new SharedRequestTimeoutException(diagnosticOperation, "Request",
                diagnosticRequestTimeout, stopwatch.Elapsed, exception, requestCancellation);
        }
        finally
        {
            // Runs in every outcome, so each request yields exactly one RequestCompleted
            // diagnostic.
            stopwatch.Stop();
            ReportRequestCompleted(new SharedRequestDiagnostic(
                diagnosticOperation, stopwatch.Elapsed, diagnosticHttpStatus,
                diagnosticCode, diagnosticCorrelationId, diagnosticCutoffId,
                diagnosticRequestTimeout));
        }
    }

    /// <summary>
    /// Reads at most 2048 bytes of a JSON body to check whether its top-level error is
    /// new_contributors_paused; a larger body, another media type or invalid JSON gives false.
    /// </summary>
    private static async Task<bool> IsNewContributorsPausedAsync(
        HttpContent content, CancellationToken cancellationToken)
    {
        const int maximumErrorBytes = 2048;
        // A declared length above 2048 or a media type other than application/json skips the check
        // without reading.
        if (content.Headers.ContentLength > maximumErrorBytes
            || !string.Equals(content.Headers.ContentType?.MediaType,
                "application/json", StringComparison.OrdinalIgnoreCase))
            return false;

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[maximumErrorBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await source.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
        }
        // Filling all 2048 bytes without a declared length of exactly 2048 means more may follow;
        // example: an unknown-length body that fills the buffer is treated as too large and gives
        // false.
        var overflow = length == maximumErrorBytes && content.Headers.ContentLength != maximumErrorBytes;
        if (overflow) return false;
        try
        {
            // The small depth limit makes a deeply nested body fail parsing and give false.
            using var document = JsonDocument.Parse(buffer.AsMemory(0, length),
                new JsonDocumentOptions { MaxDepth = 4 });
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && error.GetString() == "new_contributors_paused";
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return false;
        }
    }
    /// <summary>
    /// Maps method and route, with any query string removed, to a fixed operation name for
    /// diagnostics; example: DELETE v1/contributions/all becomes Withdraw, while the exact route
    /// v1/contributions/cleanup is matched first as Cleanup.
    /// </summary>
    private static string GetDiagnosticOperation(HttpMethod method, string path)
    {
        var routeEnd = path.IndexOf('?');
        var route = routeEnd < 0 ? path : path[..routeEnd];
        if (method == HttpMethod.Post && route == "v1/install") return "Register";
        if (method == HttpMethod.Get && route == "v1/consent") return "ReadConsent";
        if (method == HttpMethod.Put && route == "v1/consent") return "UpdateConsent";
        if (method == HttpMethod.Get && route == "v1/path-index") return "PathIndex";
        if (method == HttpMethod.Get && route == "v1/announcements") return "Announcements";
        if (method == HttpMethod.Post && route == "v1/query") return "Query";
        if (method == HttpMethod.Post && route == "v1/contributions") return "Contribute";
        if (method == HttpMethod.Get && route == "v1/contributions") return "ListContributions";
        if (method == HttpMethod.Delete && route == "v1/contributions/cleanup") return "Cleanup";
        if (method == HttpMethod.Delete && (route == "v1/contributions" || route.StartsWith("v1/contributions/", StringComparison.Ordinal))) return "Withdraw";
        if (method == HttpMethod.Post && route == "v1/feedback") return "Feedback";
        if (method == HttpMethod.Post && route == "v1/observations/query") return "OwnObservations";
        if (method == HttpMethod.Post && route == "v1/diagnostics/contribution") return "Diagnostic";
        return "Other";
    }
    /// <summary>
    /// Takes one snapshot of the handlers and calls each separately, so a handler that throws
    /// neither stops the others nor reaches the request's caller.
    /// </summary>
    private void ReportRequestCompleted(SharedRequestDiagnostic diagnostic)
    {
        var observers = RequestCompleted;
        if (observers is null) return;
        foreach (var observer in observers.GetInvocationList())
        {
            try { ((Action<SharedRequestDiagnostic>)observer).Invoke(diagnostic); }
            catch (Exception) { /* Observation must never change request behavior. */ }
        }
    }
    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was given.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
