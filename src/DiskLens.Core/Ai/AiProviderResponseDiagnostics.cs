/*
 * Checks provider response envelopes and reports what went wrong to an optional request context.
 * It covers bodies that are not valid JSON, envelopes that lack expected structure, finish reasons
 * that signal truncation or filtering, and empty content, before the text goes to
 * AiResponseParser. When the context is null, reporting is skipped but the same exceptions are
 * still thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using DiskLens.Core.Models;

namespace DiskLens.Core.Ai;

// 服务商 envelope 解析集中在这里，避免 OpenAI 兼容与 Anthropic 两套解析器漏掉诊断。
internal static class AiProviderResponseDiagnostics
{
    public static JsonDocument ParseEnvelope(string content, AiRequestContext? context)
    {
        try
        {
            return JsonDocument.Parse(content);
        }
        catch (JsonException)
        {
            context?.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(AiResponseIssue.MalformedJson));
            // The exception is rethrown unchanged after reporting, so the caller still sees the
            // parser's original error.
            throw;
        }
    }

    public static JsonException InvalidEnvelope(AiRequestContext? context)
    {
        context?.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(AiResponseIssue.MalformedJson));
        // The exception is returned, not thrown, so a caller can write `throw
        // InvalidEnvelope(context)`. The diagnostic is reported at that call.
        return new JsonException("AI 服务返回的响应结构不完整。");
    }

    public static void ReportFinishReason(JsonElement parent, string property, AiRequestContext? context)
    {
        if (context == null
            || !parent.TryGetProperty(property, out var reason)
            || reason.ValueKind != JsonValueKind.String)
        {
            return;
        }

        // The match is case-insensitive. "MAX_TOKENS" and "length" both become FinishLength,
        // "content_filter" becomes ContentFilter, and any other value such as "stop" reports
        // nothing.
        var issue = reason.GetString()?.ToLowerInvariant() switch
        {
            "length" or "max_tokens" => (AiResponseIssue?)AiResponseIssue.FinishLength,
            "content_filter" => AiResponseIssue.ContentFilter,
            _ => null
        };
        if (issue.HasValue)
        {
            context.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(issue.Value));
        }
    }

    public static IReadOnlyList<AiAnalysisResult> ParseContent(string content, int requestedItems, AiRequestContext? context)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            context?.ReportResponseDiagnostics(AiResponseDiagnostics.ForIssue(AiResponseIssue.EmptyContent));
            throw new InvalidOperationException("AI 服务未返回分析内容。");
        }

        // Only the context-aware path receives requestedItems and a callback, so item-level issues
        // can be counted and reported. Without a context, the plain parse is used.
        return context == null
            ? AiResponseParser.ParseStructuredResults(content)
            : AiResponseParser.ParseStructuredResultsWithDiagnostics(
                content,
                requestedItems,
                context.ReportResponseDiagnostics);
    }
}
