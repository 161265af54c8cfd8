/*
 * Maps free-form category text onto a fixed set of lowercase names.
 */
namespace DiskLens.Core.Models;

/// <summary>本機 AI 回應接受的穩定路徑用途類別。</summary>
public static class AiPurposeCategory
{
    /// <summary>
    /// Fallback for null, blank or unrecognized input; for example " Cache " becomes "cache", while
    /// "caches" becomes this.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>驗證回應擁有者回報的類別；任何未知值都正規化為 <c>unknown</c>。</summary>
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "cache" => "cache",
        "runtime" => "runtime",
        "application" => "application",
        "configuration" => "configuration",
        "logs" => "logs",
        "downloads" => "downloads",
        "user-data" => "user-data",
        _ => Unknown
    };
}
