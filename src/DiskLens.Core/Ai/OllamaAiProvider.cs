/*
 * Sends one batch to an Ollama server's native chat API and turns the reply into results. It
 * reuses the context, POST-with-format-fallback and content-parsing helpers of the
 * OpenAI-compatible provider. A request context already attached to the batch is used as is;
 * otherwise one is built from the batch. The same context collects HTTP counts, usage and
 * diagnostics.
 */
using System.Text.Json;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

/// <summary>
/// Non-streaming native chat at {Endpoint}/api/chat. The format steps down from the schema to
/// "json", then none, when the server rejects it.
/// </summary>
public sealed class OllamaAiProvider(HttpClient httpClient) : IAiProvider
{
    public AiProviderKind Kind => AiProviderKind.Ollama;

    public async Task<IReadOnlyList<AiAnalysisResult>> AnalyzeAsync(
        AiBatch batch, AiProviderOptions options, CancellationToken cancellationToken = default)
    {
        var context = batch.RequestContext ?? OpenAiCompatibleProvider.CreateContext(batch);
        // Order matters: PostAsync tries these in sequence, so the per-path schema goes first, and
        // null sends no format field at all.
        var formats = new object?[]
        {
            AiResponseSchema.GetSchemaForPaths(batch.Records.Select(record => record.Path)),
            "json",
            null
        };
        var body = await OpenAiCompatibleProvider.PostAsync(
            httpClient,
            options.Endpoint.Trim().TrimEnd('/') + "/api/chat",
            options,
            context,
            formats,
            "Ollama",
            format =>
            {
                var request = new Dictionary<string, object?>
                {
                    ["model"] = options.Model,
                    ["messages"] = OpenAiCompatibleProvider.Messages(context),
                    ["stream"] = false,
                    ["options"] = new { temperature = options.Temperature, num_predict = context.MaxOutputTokens }
                };
                if (format is not null) request["format"] = format;
                return request;
            },
            cancellationToken).ConfigureAwait(false);

        using var document = AiProviderResponseDiagnostics.ParseEnvelope(body, context);
        var root = document.RootElement;
        // A reply without an object-valued message is rejected before usage is read.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("message", out var message) ||
            message.ValueKind != JsonValueKind.Object)
        {
            throw AiProviderResponseDiagnostics.InvalidEnvelope(context);
        }

        context.ReadOllamaUsage(root);
        AiProviderResponseDiagnostics.ReportFinishReason(root, "done_reason", context);
        // Missing or non-string content arrives as an empty string, and the parser checks it
        // against the batch's record count.
        return AiProviderResponseDiagnostics.ParseContent(
            OpenAiCompatibleProvider.ReadContent(message), batch.Records.Count, context);
    }
}
