/*
 * Lists the reasoning-effort dropdown choices in a fixed order. The empty value means the service
 * default, and labels are localized on each access.
 */
using System.Collections.Generic;
using DiskLens.App.Localization;

namespace DiskLens.App.Models;

/// <summary>设置页下拉项：请求推理力度（连接 AI 专用）。</summary>
public sealed record AiReasoningEffortOption(string Value, string Label)
{
    public static IReadOnlyList<AiReasoningEffortOption> All =>
    [
        new("", L.T("服务默认")),
        new("none", L.T("关闭")),
        new("low", L.T("低")),
        new("medium", L.T("中等")),
        new("high", L.T("高")),
        new("max", L.T("最高"))
    ];
}
