// Stand-in for the AI chat servers the program talks to: an OpenAI-compatible endpoint
// (POST /chat/completions) and Ollama (POST /api/chat). It listens on 127.0.0.1 on a free port,
// reads the items of the user message and answers one item per Path, in order, with a purpose
// worked out from the words of the item's name and usage counted from the request. A test can
// script the next replies (error status, truncation, omitted or extra items, text after the
// object), cap the items a request may carry (larger ones get a context-length error) and reject
// response formats.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiskLens.Stubs;

public enum AiChatStubReply
{
    Normal,
    ErrorStatus,
    Truncated,
    OmitLastItem,
    UnexpectedAndDuplicatePaths,
    TrailingText
}

public sealed class AiChatStub : IDisposable
{
    private static readonly (string[] Words, string Category, string Purpose, string Reason, string PurposeEn, string ReasonEn, string Risk, string Action, double Confidence)[] Purposes =
    [
        (["cache", "caches", "temp", "tmp"], "cache", "程序缓存", "存放程序可重建的临时数据", "Application cache", "Holds temporary data that programs can rebuild", "Low", "RecycleCandidate", 0.9),
        (["log", "logs"], "logs", "诊断日志", "记录程序运行的诊断日志", "Diagnostic logs", "Holds diagnostic logs written by programs", "Low", "RecycleCandidate", 0.85),
        (["download", "downloads"], "downloads", "下载文件", "保存从网络下载的文件", "Downloaded files", "Keeps files downloaded from the network", "Review", "DoNotDelete", 0.7),
        (["documents", "pictures", "photos", "saves", "backup"], "user-data", "个人资料", "保存用户自己的文件", "Personal files", "Keeps files that belong to the user", "High", "DoNotDelete", 0.9),
        (["bin", "lib", "app", "program", "runtime"], "application", "程序文件", "程序运行所需的文件", "Program files", "Holds files that a program needs to run", "High", "DoNotDelete", 0.8)
    ];

    private readonly HttpListener _listener = new();
    private readonly ConcurrentQueue<AiChatStubReply> _replies = new();
    private readonly ConcurrentQueue<string> _receivedPaths = new();
    private readonly Task _loop;
    private int _requestCount;

    public AiChatStub()
    {
        Endpoint = LoopbackListener.Start(_listener).AbsoluteUri.TrimEnd('/');
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>The base URL to hand the provider as its endpoint.</summary>
    public string Endpoint { get; }

    public int RequestCount => Volatile.Read(ref _requestCount);

    /// <summary>Every Path received, in arrival order.</summary>
    public IReadOnlyCollection<string> ReceivedPaths => _receivedPaths.ToArray();

    /// <summary>Requests with more items get a 400 context-length error.</summary>
    public int? MaxItemsPerRequest { get; set; }

    /// <summary>Requests naming a response format get a 400 saying it is not supported.</summary>
    public bool RejectResponseFormat { get; set; }

    /// <summary>The next requests get these replies in turn; after them, normal ones.</summary>
    public void Enqueue(params AiChatStubReply[] replies)
    {
        foreach (var reply in replies) _replies.Enqueue(reply);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var ollama = path == "/api/chat";
        int status;
        JsonObject reply;
        if (!ollama && path != "/chat/completions")
        {
            (status, reply) = (404, Error("not found", ollama));
        }
        else
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            (status, reply) = Answer(JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject(), ollama);
        }

        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        try
        {
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException) { response.Abort(); }
    }

    private (int Status, JsonObject Reply) Answer(JsonObject request, bool ollama)
    {
        Interlocked.Increment(ref _requestCount);
        var messages = request["messages"]!.AsArray();
        var system = messages.FirstOrDefault(message => (string?)message!["role"] == "system")?["content"]?.GetValue<string>() ?? "";
        var user = messages.Last(message => (string?)message!["role"] == "user")!["content"]!.GetValue<string>();
        var items = JsonNode.Parse(user)!["items"]!.AsArray()
            .Select(item => (Path: (string)item!["Path"]!, Name: (string?)item["Name"])).ToList();
        if (RejectResponseFormat && request[ollama ? "format" : "response_format"] is not null)
            return (400, Error("response_format of this type is not supported", ollama));
        if (items.Count > MaxItemsPerRequest)
            return (400, Error("context_length_exceeded: reduce the length of the messages", ollama));
        if (!_replies.TryDequeue(out var mode)) mode = AiChatStubReply.Normal;
        if (mode == AiChatStubReply.ErrorStatus) return (500, Error("the server had an error", ollama));
        foreach (var (itemPath, _) in items) _receivedPaths.Enqueue(itemPath);

        var answered = items.Select(item => Describe(item.Path, item.Name ?? LastSegment(item.Path))).ToList();
        if (mode == AiChatStubReply.OmitLastItem && answered.Count > 0) answered.RemoveAt(answered.Count - 1);
        if (mode == AiChatStubReply.UnexpectedAndDuplicatePaths && answered.Count > 0)
        {
            answered.Add(Describe(items[0].Path, items[0].Name ?? LastSegment(items[0].Path)));
            answered.Add(Describe(items[0].Path + "-unrequested", "unrequested"));
        }

        var content = new JsonObject { ["items"] = new JsonArray(answered.ToArray<JsonNode?>()) }.ToJsonString();
        var finish = "stop";
        if (mode == AiChatStubReply.TrailingText) content += "\nThat is every item.";
        if (mode == AiChatStubReply.Truncated)
        {
            content = content[..(content.Length / 2)];
            finish = "length";
        }

        var promptTokens = (system.Length + user.Length) / 4 + 1;
        var completionTokens = content.Length / 4 + 1;
        return (200, ollama
            ? new JsonObject
            {
                ["model"] = (string?)request["model"],
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["done"] = true,
                ["done_reason"] = finish,
                ["prompt_eval_count"] = promptTokens,
                ["eval_count"] = completionTokens
            }
            : new JsonObject
            {
                ["object"] = "chat.completion",
                ["model"] = (string?)request["model"],
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                    ["finish_reason"] = finish
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens
                }
            });
    }

    private static JsonObject Describe(string path, string name)
    {
        var words = name.ToLowerInvariant().Split(name.Where(character => !char.IsLetter(character)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);
        var match = Purposes.FirstOrDefault(purpose => purpose.Words.Any(words.Contains));
        return match.Words is null
            ? Item(path, "unknown", "用途暂不明确", "用途暂不明确", "Purpose unclear", "Purpose unclear", "Review", "DoNotDelete", 0.3)
            : Item(path, match.Category, match.Purpose, match.Reason, match.PurposeEn, match.ReasonEn, match.Risk, match.Action, match.Confidence);
    }

    private static JsonObject Item(string path, string category, string purpose, string reason, string purposeEn, string reasonEn, string risk, string action, double confidence) => new()
    {
        ["path"] = path,
        ["riskLevel"] = risk,
        ["suggestedAction"] = action,
        ["shortPurpose"] = purpose,
        ["reason"] = reason,
        ["shortPurposeEn"] = purposeEn,
        ["reasonEn"] = reasonEn,
        ["confidence"] = confidence,
        ["confidenceLevel"] = confidence >= 0.8 ? "High" : confidence >= 0.5 ? "Medium" : "Low",
        ["purposeCategory"] = category
    };

    private static string LastSegment(string path) => path.TrimEnd('/', '\\').Split('/', '\\')[^1];

    private static JsonObject Error(string message, bool ollama) => ollama
        ? new JsonObject { ["error"] = message }
        : new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } };

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
