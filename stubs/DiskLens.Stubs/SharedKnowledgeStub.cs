// Stand-in for the shared-knowledge service, the maker's server that registers installations,
// keeps consent, stores contributed conclusions and answers lookups. It listens on 127.0.0.1 on a
// free port and speaks the v1 protocol of the client: camelCase JSON, the installation id and
// management token headers, {"error": ...} bodies. Everything is kept in memory.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiskLens.Stubs;

public sealed class SharedKnowledgeStub : IDisposable
{
    private const string WithdrawDomain = "DiskLens Shared Broker delete receipt one v2\0";
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Installation> _installations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Contribution> _contributions = new(StringComparer.Ordinal);
    private readonly Task _loop;

    public SharedKnowledgeStub()
    {
        BaseAddress = LoopbackListener.Start(_listener);
        _loop = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    /// <summary>Announcement objects served by GET v1/announcements.</summary>
    public List<JsonObject> Announcements { get; } = [];

    /// <summary>Feedback received, as (key, reason).</summary>
    public List<(string Key, string Reason)> Feedback { get; } = [];

    private sealed class Installation(string id, string token)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public long Epoch { get; set; }
        public bool Enabled { get; set; }
        public string? AgreementVersion { get; set; }
        public bool ShareHistory { get; set; }
        public string PolicyRevision { get; set; } = "2026-11";
    }

    private sealed record Contribution(string Id, string Owner, string Key, JsonObject Item, DateTimeOffset At)
    {
        public string Status { get; set; } = "active";
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        int status;
        JsonNode body;
        try
        {
            JsonObject? request = null;
            if (context.Request.HasEntityBody)
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                request = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
            }
            lock (_gate) (status, body) = Route(context.Request, request);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException or NullReferenceException)
        {
            (status, body) = Error(400, "bad_request");
        }
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private static (int, JsonNode) Error(int status, string code) => (status, new JsonObject { ["error"] = code });

    private (int, JsonNode) Route(HttpListenerRequest request, JsonObject? body)
    {
        var path = request.Url!.AbsolutePath.TrimStart('/');
        var method = request.HttpMethod;
        var cursor = request.QueryString["cursor"];
        if (method == "POST" && path == "v1/install") return Install();
        if (method == "GET" && path == "v1/path-index") return PathIndex(cursor);
        if (method == "GET" && path == "v1/announcements")
            return (200, new JsonObject { ["schemaVersion"] = 1, ["items"] = new JsonArray(Announcements.Select(item => item.DeepClone()).ToArray()) });
        if (!_installations.TryGetValue(request.Headers["X-DiskLens-Installation-Id"] ?? "", out var installation)
            || installation.Token != request.Headers["X-DiskLens-Management-Token"])
            return Error(401, "invalid_installation");
        if (path == "v1/consent" && method == "GET") return (200, Consent(installation));
        if (path == "v1/consent" && method == "PUT")
        {
            if ((long)body!["expectedEpoch"]! != installation.Epoch) return Error(409, "consent_epoch_changed");
            var enabled = (bool)body["enabled"]!;
            var agreement = (string?)body["agreementVersion"];
            var history = (bool)body["shareHistory"]!;
            if (enabled != installation.Enabled || agreement != installation.AgreementVersion || history != installation.ShareHistory)
                installation.Epoch++;
            (installation.Enabled, installation.AgreementVersion, installation.ShareHistory) = (enabled, agreement, history);
            return (200, Consent(installation));
        }
        if (method == "GET" && path == "v1/contributions") return List(installation, cursor);
        if (method == "DELETE" && path.StartsWith("v1/contributions/", StringComparison.Ordinal))
            return Withdraw(installation, path["v1/contributions/".Length..]);
        if (body?["epoch"] is not { } epoch || (long)epoch != installation.Epoch) return Error(409, "consent_epoch_changed");
        return (method, path) switch
        {
            ("POST", "v1/query") => Query(installation, body, own: false),
            ("POST", "v1/observations/query") => Query(installation, body, own: true),
            ("POST", "v1/contributions") => Contribute(installation, body),
            ("POST", "v1/feedback") => RecordFeedback(body),
            _ => Error(404, "not_found")
        };
    }

    private (int, JsonNode) Install()
    {
        var installation = new Installation(Guid.NewGuid().ToString(),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
        _installations[installation.Id] = installation;
        return (200, new JsonObject
        {
            ["installationId"] = installation.Id, ["managementToken"] = installation.Token, ["epoch"] = 0
        });
    }

    private static JsonObject Consent(Installation installation) => new()
    {
        ["epoch"] = installation.Epoch,
        ["enabled"] = installation.Enabled,
        ["agreementVersion"] = installation.AgreementVersion,
        ["shareHistory"] = installation.ShareHistory,
        ["policyRevision"] = installation.PolicyRevision
    };

    private static string PipeKey(JsonNode item)
        => $"{item["softwareId"]}|{item["versionMajor"]}|{item["roleId"]}|{item["shape"]}";

    private static bool IsObservation(string key) => key.Split('|')[3].StartsWith("purpose3-observation-", StringComparison.Ordinal);

    private (int, JsonNode) Contribute(Installation installation, JsonObject body)
    {
        var items = body["items"]!.AsArray();
        if (items.Count > 10) return Error(400, "too_many_fingerprints");
        int accepted = 0, skipped = 0;
        var eligible = new JsonArray();
        foreach (var node in items)
        {
            var item = node!.AsObject();
            var analysisId = (string)item["analysisId"]!;
            var id = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(installation.Id + "\n" + analysisId)));
            if (_contributions.TryGetValue(id, out var existing) && existing.Key == PipeKey(item)) skipped++;
            else accepted++;
            _contributions[id] = new Contribution(id, installation.Id, PipeKey(item), (JsonObject)item.DeepClone(), DateTimeOffset.UtcNow);
            eligible.Add(analysisId);
        }
        return (200, new JsonObject
        {
            ["accepted"] = accepted, ["skipped"] = skipped, ["epoch"] = installation.Epoch, ["eligibleAnalysisIds"] = eligible
        });
    }

    private (int, JsonNode) Query(Installation installation, JsonObject body, bool own)
    {
        var answers = new JsonArray();
        foreach (var node in body["items"]!.AsArray())
        {
            var key = PipeKey(node!);
            var latest = _contributions.Values
                .Where(item => item.Key == key && (own ? item.Owner == installation.Id : !IsObservation(key)))
                .OrderByDescending(item => item.At).ToArray();
            answers.Add(new JsonObject
            {
                ["key"] = key,
                ["matched"] = latest.Length > 0,
                ["entry"] = latest.Length == 0 ? null : Entry(latest[0], latest.Length, own)
            });
        }
        return (200, new JsonObject { ["items"] = answers });
    }

    private static JsonObject Entry(Contribution contribution, int revision, bool own)
    {
        var item = contribution.Item;
        var entry = new JsonObject
        {
            ["key"] = contribution.Key,
            ["softwareId"] = item["softwareId"]!.DeepClone(),
            ["softwareLabel"] = item["softwareId"]!.DeepClone(),
            ["roleId"] = item["roleId"]!.DeepClone(),
            ["roleLabel"] = item["roleId"]!.DeepClone(),
            ["purpose"] = item["purpose"]!.DeepClone(),
            ["action"] = item["action"]!.DeepClone(),
            ["conditions"] = new JsonArray(),
            ["explanation"] = "由贡献者的 AI 分析得出。",
            ["ruleVersion"] = 1,
            ["revision"] = revision,
            ["status"] = contribution.Status,
            ["expiresAt"] = DateTimeOffset.UtcNow.AddDays(7),
            ["updatedAt"] = contribution.At,
            ["confidenceLevel"] = item["confidenceLevel"]!.DeepClone(),
            ["isOwnObservation"] = own
        };
        foreach (var text in new[] { "shortPurpose", "reason", "shortPurposeEn", "reasonEn" })
            entry[text] = item[text]?.DeepClone() ?? "";
        return entry;
    }

    private (int, JsonNode) PathIndex(string? cursor)
    {
        const int pageSize = 1000;
        var keys = _contributions.Values.Select(item => item.Key).Where(key => !IsObservation(key))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var start = cursor is null ? 0 : int.Parse(cursor);
        var page = keys.Skip(start).Take(pageSize).ToArray();
        var shapes = page.Select(key => key.Split('|')[3])
            .Where(shape => shape.StartsWith("purpose3-shared-", StringComparison.Ordinal)).ToArray();
        var legacy = page.Where(key => !key.Split('|')[3].StartsWith("purpose3-shared-", StringComparison.Ordinal))
            .Select(key => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(key)))).ToArray();
        var now = DateTimeOffset.UtcNow;
        return (200, new JsonObject
        {
            ["version"] = 1,
            ["shapes"] = new JsonArray(shapes.Select(shape => (JsonNode)shape).ToArray()),
            ["complete"] = true,
            ["builtAt"] = now,
            ["expiresAt"] = now.AddMinutes(4),
            ["nextCursor"] = start + pageSize < keys.Length ? (start + pageSize).ToString() : null,
            ["legacyKeys"] = new JsonArray(legacy.Select(key => (JsonNode)key).ToArray())
        });
    }

    private (int, JsonNode) List(Installation installation, string? cursor)
    {
        const int pageSize = 500;
        var own = _contributions.Values.Where(item => item.Owner == installation.Id)
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Where(item => cursor is null || string.CompareOrdinal(item.Id, cursor) > 0).ToArray();
        var page = own.Take(pageSize).ToArray();
        return (200, new JsonObject
        {
            ["items"] = new JsonArray(page.Select(item => (JsonNode)new JsonObject
            {
                ["id"] = item.Id,
                ["analysisId"] = item.Item["analysisId"]!.DeepClone(),
                ["key"] = item.Key,
                ["purpose"] = item.Item["purpose"]!.DeepClone(),
                ["action"] = item.Item["action"]!.DeepClone(),
                ["shortPurpose"] = item.Item["shortPurpose"]?.DeepClone() ?? "",
                ["reason"] = item.Item["reason"]?.DeepClone() ?? "",
                ["shortPurposeEn"] = item.Item["shortPurposeEn"]?.DeepClone() ?? "",
                ["reasonEn"] = item.Item["reasonEn"]?.DeepClone() ?? ""
            }).ToArray()),
            ["nextCursor"] = own.Length > pageSize ? page[^1].Id : null
        });
    }

    private (int, JsonNode) Withdraw(Installation installation, string scope)
    {
        var own = _contributions.Values.Where(item => item.Owner == installation.Id).ToArray();
        var baseAddress = Encoding.UTF8.GetBytes(BaseAddress.AbsoluteUri.TrimEnd('/'));
        var tokenDigest = Encoding.UTF8.GetBytes(Hex(SHA256.HashData(Encoding.UTF8.GetBytes(installation.Token))));
        var removed = scope == "all"
            ? own
            : own.Where(item => "one" + WithdrawHash(baseAddress, installation.Epoch, Encoding.UTF8.GetBytes(installation.Id),
                tokenDigest, Encoding.ASCII.GetBytes(item.Id)) == scope).ToArray();
        if (removed.Length == 0 && scope != "all") return Error(404, "not_found");
        foreach (var item in removed) _contributions.Remove(item.Id);
        installation.Epoch++;
        return (200, new JsonObject
        {
            ["epoch"] = installation.Epoch, ["cleanupPending"] = false, ["cleanupDeleted"] = removed.Length
        });
    }

    /// <summary>SHA-256 over parts framed by a 4-byte little-endian length; the epoch as 8 bytes.</summary>
    private static string WithdrawHash(byte[] baseAddress, long epoch, byte[] installation, byte[] token, byte[] id)
    {
        var epochBytes = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(epochBytes, epoch);
        using var buffer = new MemoryStream();
        foreach (var part in new[] { Encoding.UTF8.GetBytes(WithdrawDomain), baseAddress, epochBytes, installation, token, id })
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, part.Length);
            buffer.Write(length);
            buffer.Write(part);
        }
        return Hex(SHA256.HashData(buffer.ToArray()));
    }

    private (int, JsonNode) RecordFeedback(JsonObject body)
    {
        var key = (string)body["key"]!;
        Feedback.Add((key, (string)body["reason"]!));
        // A reported conclusion is held back for review.
        foreach (var item in _contributions.Values.Where(item => item.Key == key)) item.Status = "reported";
        return (200, new JsonObject());
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    public void Dispose()
    {
        if (!_listener.IsListening) return;
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
    }
}
