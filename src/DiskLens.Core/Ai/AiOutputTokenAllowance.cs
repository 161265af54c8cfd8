namespace DiskLens.Core.Ai;

/// <summary>Bounds provider output by batch size and centralizes the hard provider cap.</summary>
internal static class AiOutputTokenAllowance
{
    public const int MaximumOutputTokens = 8192;
    private const int FramingTokens = 512;
    // The system prompt asks models to keep Chinese and English labels compact.
    private const int TokensPerBilingualItem = 512;
    /// <summary>
    /// (8192 - 512) / 512 = 15 records.
    /// </summary>
    public const int MaximumRecordsPerRequest = (MaximumOutputTokens - FramingTokens) / TokensPerBilingualItem;

    /// <summary>
    /// Negative counts act as 0. Three records give 2048, zero give 512, and 16 or more are capped
    /// at 8192.
    /// </summary>
    public static int ForRecordCount(int count) =>
        (int)Math.Clamp(FramingTokens + (long)Math.Max(0, count) * TokensPerBilingualItem,
            TokensPerBilingualItem, MaximumOutputTokens);
}
