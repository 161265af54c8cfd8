using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace DiskLens.Core.SharedKnowledge;

/// <summary>JSON bodies of the shared-experience protocol: camelCase, UTF-8.</summary>
internal static class SharedJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private const int MaximumDepth = 16;

    public static HttpContent Create(object body)
    {
        var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Options));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        return content;
    }

    /// <summary>
    /// An empty or malformed body throws InvalidDataException, so it is never taken for a success.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(HttpContent content, CancellationToken cancellationToken)
    {
        var bytes = await content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        if (bytes.Length == 0) throw new InvalidDataException("共享服务响应为空。");
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, new JsonSerializerOptions(Options) { MaxDepth = MaximumDepth });
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("共享服务响应格式不正确。", exception);
        }
    }

    /// <summary>Returns a detached copy, so the result outlives the response.</summary>
    public static JsonElement Sanitize(JsonElement? element)
        => element is { } value ? value.Clone() : throw new InvalidDataException("共享服务响应为空。");
}

/// <summary>The body of a failed response.</summary>
internal sealed record SharedError(
    string Error,
    string? ErrorDetail = null,
    string? CorrelationId = null,
    string? CutoffId = null,
    long? WindowTicketExpiresAt = null,
    bool? PermanentQuotaExhaustionChanged = null,
    DateTimeOffset? PermanentQuotaResetAt = null,
    string? WindowDayReference = null)
{
    public string? ReplacementRoleId { get; init; }
    public string? ReplacementShortPurpose { get; init; }
    public string? ReplacementShortPurposeEn { get; init; }
}
