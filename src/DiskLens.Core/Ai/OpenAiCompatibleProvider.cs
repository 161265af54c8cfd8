/*
 * Sends one batch to an OpenAI-style chat completions endpoint and parses the first choice into
 * results. The class also hosts helpers that the Ollama provider calls: context creation, message
 * building, content reading, and the POST loop that retries with a weaker response format. Every
 * attempt reports one HTTP request to the context. Failures surface as a payload-too-large
 * exception, an HTTP exception carrying the status code, or an invalid-envelope or refusal error
 * after parsing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>
/// Non-streaming chat completions at {Endpoint}/chat/completions. The response format steps down
/// once per rejection: strict schema (api.openai.com only), JSON object, then none.
/// </summary>
public sealed class OpenAiCompatibleProvider(HttpClient httpClient) : IAiProvider
{
    public AiProviderKind Kind => AiProviderKind.OpenAiCompatible;

    public async Task<IReadOnlyList<AiAnalysisResult>> AnalyzeAsync(
        AiBatch batch, AiProviderOptions options, CancellationToken cancellationToken = default)
    {
        var context = batch.RequestContext ?? CreateContext(batch);
        var endpoint = options.Endpoint.Trim().TrimEnd('/');
        var formats = new List<object?>();
        // The endpoint must be an absolute URI here; new Uri throws otherwise, before any request
        // is sent.
        if (AiResponseSchema.SupportsOpenAiStrictSchema(new Uri(endpoint), options.Model))
        {
            formats.Add(new
            {
                type = "json_schema",
                json_schema = new
                {
                    name = "disklens_items",
                    strict = true,
                    schema = AiResponseSchema.GetSchemaForPaths(batch.Records.Select(record => record.Path))
                }
            });
        }

        // A JSON-object format and a no-format attempt are always offered, so at least two
        // attempts exist even without the strict schema.
        formats.Add(new { type = "json_object" });
        formats.Add(null);
        var body = await PostAsync(httpClient, endpoint + "/chat/completions", options, context, formats, "AI 服务", format =>
        {
            var request = new Dictionary<string, object?>
            {
                ["model"] = options.Model,
                ["messages"] = Messages(context),
                ["temperature"] = options.Temperature,
                ["max_tokens"] = context.MaxOutputTokens,
                ["stream"] = false
            };
            if (format is not null) request["response_format"] = format;
            // reasoning_effort is sent only when it is set, and it is trimmed first.
            if (!string.IsNullOrWhiteSpace(options.ReasoningEffort)) request["reasoning_effort"] = options.ReasoningEffort.Trim();
            return request;
        }, cancellationToken).ConfigureAwait(false);

        using var document = AiProviderResponseDiagnostics.ParseEnvelope(body, context);
        var root = document.RootElement;
        // Usage is read before the choices check, so token counts are recorded even when the
        // choices turn out to be malformed.
        if (root.ValueKind != JsonValueKind.Object) throw AiProviderResponseDiagnostics.InvalidEnvelope(context);
        context.ReadOpenAiUsage(root);
        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array ||
            choices.GetArrayLength() == 0 || !choices[0].TryGetProperty("message", out var message) ||
            message.ValueKind != JsonValueKind.Object)
        {
            throw AiProviderResponseDiagnostics.InvalidEnvelope(context);
        }

        AiProviderResponseDiagnostics.ReportFinishReason(choices[0], "finish_reason", context);
        // A non-empty refusal is reported as a diagnostic and then fails the whole batch, which
        // the service turns into a failure for every record in it.
        if (message.TryGetProperty("refusal", out var refusal) && refusal.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(refusal.GetString()))
        {
            context.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(AiResponseIssue.ModelRefusal));
            throw new InvalidOperationException("模型拒绝回答本批分析。");
        }

        return AiProviderResponseDiagnostics.ParseContent(ReadContent(message), batch.Records.Count, context);
    }

    /// <summary>
    /// The context holds the system prompt for the batch's mode, the user payload built from the
    /// batch, and an output-token allowance sized to the record count.
    /// </summary>
    internal static AiRequestContext CreateContext(AiBatch batch) => new(
        AiPromptFactory.CreateSystemPrompt(batch.UseTokenSavingMode),
        AiPromptFactory.CreateUserPayload(batch),
        AiOutputTokenAllowance.ForRecordCount(batch.Records.Count));

    internal static object[] Messages(AiRequestContext context) =>
    [
        new { role = "system", content = context.SystemPrompt },
        new { role = "user", content = context.UserPayload }
    ];

    /// <summary>
    /// Missing or non-string content yields an empty string instead of throwing, leaving the parser
    /// to judge it.
    /// </summary>
    internal static string ReadContent(JsonElement message) =>
        message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String
            ? content.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// Every attempt counts as one HTTP request. A 400 naming the format as unsupported moves on to
    /// the next entry of formats while one remains.
    /// </summary>
    internal static async Task<string> PostAsync(
        HttpClient httpClient,
        string url,
        AiProviderOptions options,
        AiRequestContext context,
        IReadOnlyList<object?> formats,
        string providerLabel,
        Func<object?, Dictionary<string, object?>> createBody,
        CancellationToken cancellationToken)
    {
        // The loop has no exit condition of its own: each pass returns the body, throws, or
        // continues only while a later format exists, so attempts never exceed formats.Count.
        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonSerializer.Serialize(createBody(formats[attempt])), Encoding.UTF8, "application/json")
            };
            // The bearer header is added only when a key is set, which lets keyless local servers
            // work.
            if (!string.IsNullOrWhiteSpace(options.ApiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.ApiKey.Trim());
            }

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Counted right after the send and before the status check, so rejected attempts are
            // counted too.
            context.ReportResponseDiagnostics(AiResponseDiagnostics.Empty with { HttpRequestCount = 1 });
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }

            var error = await AiProviderErrorClassifier.ReadErrorBodyPrefixAsync(response.Content, cancellationToken).ConfigureAwait(false);
            // Payload-too-large is checked before the format fallback, so an oversized request is
            // never retried with another format; the service splits or compacts it instead.
            if (AiProviderErrorClassifier.IsPayloadTooLarge(response.StatusCode, error))
            {
                throw new AiPayloadTooLargeException(response.StatusCode, providerLabel);
            }

            // Example: with three formats, a 400 naming the format as unsupported on attempt 0 or
            // 1 moves on to the next one. On attempt 2 it falls through to the HTTP exception.
            if (response.StatusCode == HttpStatusCode.BadRequest && attempt + 1 < formats.Count &&
                AiResponseSchema.IsFormatUnsupported(error))
            {
                context.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(AiResponseIssue.FormatFallback));
                continue;
            }

            // The error detail is trimmed and cut to 300 characters. An empty body leaves only the
            // label and status code in the message.
            var detail = error.Trim();
            throw new HttpRequestException(
                $"{providerLabel}返回 HTTP {(int)response.StatusCode}{(detail.Length == 0 ? "" : "：" + (detail.Length > 300 ? detail[..300] : detail))}",
                null,
                response.StatusCode);
        }
    }
}
