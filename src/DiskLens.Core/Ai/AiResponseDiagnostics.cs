/*
 * Aggregates counts of response problems across AI request batches. Each batch builds a snapshot,
 * usually through ForIssue. Merge folds snapshots together by summing item counts, HTTP request
 * counts and per-issue counts, with saturation. Summary turns the remaining issues into one
 * labelled string for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskLens.Core.Ai;

// 结果覆盖不足时必须知道原因：是输出被截断、容量过小、模型拒绝，
// 还是响应结构/内容校验没有通过。把根因随请求上下文上报到任务页，
// 用户才能区分“提交容量配置”和“AI 还没有返回可用结果”。
public sealed record AiResponseIssueCount(AiResponseIssue Issue, int Count);

// 诊断按请求批次传播，多个批次通过 Merge 汇总。
// 空计数不产生快照，避免“成功批次”被写进结构化根因摘要。
public sealed record AiResponseDiagnostics(
    int RequestedItems,
    int ReturnedItems,
    int AcceptedItems,
    IReadOnlyList<AiResponseIssueCount> Issues)
{
    /// <summary>
    /// The identity for Merge, which ForIssue also returns for unusable input.
    /// </summary>
    public static AiResponseDiagnostics Empty { get; } = new(0, 0, 0, Array.Empty<AiResponseIssueCount>());

    public int HttpRequestCount { get; init; }

    /// <summary>
    /// Clamped at zero. For example, 10 returned and 7 accepted gives 3, while 5 returned and 8
    /// accepted gives 0.
    /// </summary>
    public int RejectedItems => Math.Max(0, ReturnedItems - AcceptedItems);

    public static AiResponseDiagnostics ForIssue(AiResponseIssue issue, int count = 1)
    {
        // A zero or negative count, or an undefined enum value, yields Empty, so nothing is
        // recorded.
        return count <= 0 || !Enum.IsDefined(issue)
            ? Empty
            : new AiResponseDiagnostics(0, 0, 0, new[] { new AiResponseIssueCount(issue, count) });
    }

    public int Count(AiResponseIssue issue)
    {
        return Issues.Where(item => item.Issue == issue).Aggregate(0, (total, item) => Add(total, item.Count));
    }

    public AiResponseDiagnostics Merge(AiResponseDiagnostics other)
    {
        // Only positive counts of defined issues survive. Duplicates are combined into one entry
        // per issue, ordered by enum value, so Summary lists issues in a fixed order.
        var groupedIssues = Issues.Concat(other.Issues)
            .Where(item => item.Count > 0 && Enum.IsDefined(item.Issue))
            .GroupBy(item => item.Issue)
            .OrderBy(group => group.Key)
            .Select(group => new AiResponseIssueCount(group.Key, group.Aggregate(0, (total, item) => Add(total, item.Count))))
            .ToArray();
        return new AiResponseDiagnostics(
            Add(RequestedItems, other.RequestedItems),
            Add(ReturnedItems, other.ReturnedItems),
            Add(AcceptedItems, other.AcceptedItems),
            groupedIssues)
        {
            HttpRequestCount = Add(HttpRequestCount, other.HttpRequestCount)
        };
    }

    // 与任务页、首次设置和设置页共用同一中文标签，避免相同根因在不同入口漂移。
    public string Summary => string.Join(
        "；",
        Issues.Where(item => item.Count > 0)
            .Select(item => $"{Label(item.Issue)} {item.Count:N0}"));

    public string FormatSummary()
    {
        return Summary;
    }

    private static int Add(int left, int right)
    {
        // Negative inputs count as zero and the sum caps at int.MaxValue. For example, Add(-3, 4)
        // is 4 and Add(int.MaxValue, 5) is int.MaxValue.
        return (int)Math.Min(int.MaxValue, (long)Math.Max(0, left) + Math.Max(0, right));
    }

    /// <summary>
    /// Enum values without their own case fall back to a generic label.
    /// </summary>
    private static string Label(AiResponseIssue issue) => issue switch
    {
        AiResponseIssue.FinishLength => "输出达到长度上限",
        AiResponseIssue.EmptyContent => "返回内容为空",
        AiResponseIssue.ContentFilter => "服务商内容过滤",
        AiResponseIssue.ModelRefusal => "模型拒绝回答",
        AiResponseIssue.MalformedJson => "JSON 格式不完整",
        AiResponseIssue.MissingItemsArray => "缺少结果数组",
        AiResponseIssue.NonObjectItem => "结果项格式不正确",
        AiResponseIssue.MissingPath => "结果缺少路径",
        AiResponseIssue.MissingPurposeField => "用途字段缺失",
        AiResponseIssue.EmptyPurposeField => "用途字段为空",
        AiResponseIssue.PurposeTextTooLong => "用途说明超长",
        AiResponseIssue.InvalidPurposeText => "用途说明含控制字符",
        AiResponseIssue.InvalidEnglishText => "英文用途字符不合规",
        AiResponseIssue.MissingResult => "缺少候选结果",
        AiResponseIssue.UnexpectedPath => "返回了未请求路径",
        AiResponseIssue.DuplicatePath => "返回了重复路径",
        AiResponseIssue.FormatFallback => "结构化格式兼容回退",
        _ => "其他响应问题"
    };
}
