/*
 * Request failure for an oversized batch that keeps the status code and names the provider in the
 * message when one is given.
 */
namespace DiskLens.Core.Ai;

internal sealed class AiPayloadTooLargeException(
    System.Net.HttpStatusCode statusCode,
    string? provider = null) : System.Net.Http.HttpRequestException(
        string.IsNullOrWhiteSpace(provider)
            ? "AI 服务报告单批输入超过请求或模型上下文限制。"
            : $"{provider} 报告单批输入超过请求或模型上下文限制。", null, statusCode);
