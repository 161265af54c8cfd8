/*
 * Supplies the AI connection choices for the settings page and maps saved settings back to one of
 * their ids. ResolveProfile decides first by provider kind, then by a stored profile id, and only
 * then by the endpoint.
 */
using System;
using System.Collections.Generic;
using DiskLens.App.Localization;
using DiskLens.Core.Models;

namespace DiskLens.App.Models;

/// <summary>
/// 设置页的 AI 连接方式选项。
/// </summary>
public sealed record AiConnectionOption(string Id, string Label)
{
    public const string DisabledId = "disabled";
    public const string DeepSeekId = "deepseek";
    public const string CustomId = "custom";
    public const string LegacyOllamaId = "ollama";
    public const string DeepSeekEndpoint = "https://api.deepseek.com";
    public const string DeepSeekModel = "deepseek-flash";
    public const string DeepSeekReasoningEffort = "medium";

    public static IReadOnlyList<AiConnectionOption> Standard =>
    [
        new(DisabledId, L.T("暂不启用")),
        new(DeepSeekId, "DeepSeek"),
        new(CustomId, L.T("自定义 OpenAI 兼容接口"))
    ];

    /// <summary>
    /// 标准选项之外，为已有 Ollama 配置的用户追加一项。
    /// </summary>
    public static IReadOnlyList<AiConnectionOption> WithLegacyOllama =>
    [
        .. Standard,
        new(LegacyOllamaId, L.T("Ollama（已有配置）"))
    ];

    public static string ResolveProfile(AppSettings settings)
    {
        if (settings.ProviderKind == AiProviderKind.None)
        {
            return DisabledId;
        }
        if (settings.ProviderKind == AiProviderKind.Ollama)
        {
            return LegacyOllamaId;
        }
        // Only the DeepSeek or custom id is kept as stored; null or any other id falls through to
        // the endpoint check.
        if (settings.AiConnectionProfileId is DeepSeekId or CustomId)
        {
            return settings.AiConnectionProfileId;
        }
        return IsDeepSeekEndpoint(settings.AiEndpoint) ? DeepSeekId : CustomId;
    }

    private static bool IsDeepSeekEndpoint(string? endpoint)
        => Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri)
           && uri.Scheme is "https" or "http"
           && string.Equals(uri.Host, "api.deepseek.com", StringComparison.OrdinalIgnoreCase)
           && uri.AbsolutePath.Trim('/').ToLowerInvariant() is "" or "v1";
}
