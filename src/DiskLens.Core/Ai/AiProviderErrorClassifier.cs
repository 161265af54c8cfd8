/*
 * Recognizes provider errors that mean a request batch was too large, and reads a bounded prefix
 * of error bodies. IsPayloadTooLarge trusts status 413 outright and otherwise searches the text of
 * a 400 body. ReadErrorBodyPrefixAsync caps how much of a body is read into memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiskLens.Core.Ai;

internal static class AiProviderErrorClassifier
{
    public const int MaxErrorBodyPrefixBytes = 64 * 1024;

    private static readonly string[] ContextLimitMarkers =
    [
        "context_length_exceeded", "maximum context length", "context window exceeded",
        "context length exceeded", "exceeds the context length", "too long for the context",
        "context limit", "input length exceeds", "input is too long", "input too long",
        "prompt is too long", "prompt too long", "maximum prompt length",
        "reduce the length of the messages", "request entity too large", "request too large",
        "payload too large", "exceeds the available context size", "exceed the available context size",
        "context size exceeded"
    ];

    /// <summary>
    /// Status 413 always counts, while statuses other than 400 and blank bodies never do. A 400
    /// matches on a known phrase, or else on a content word plus a limit word once underscores
    /// become spaces. Example: "Input exceeds maximum" contains input and exceed, so it counts.
    /// </summary>
    public static bool IsPayloadTooLarge(HttpStatusCode statusCode, string? responseBody)
    {
        if (statusCode == HttpStatusCode.RequestEntityTooLarge) return true;
        if (statusCode != HttpStatusCode.BadRequest || string.IsNullOrWhiteSpace(responseBody)) return false;
        if (ContextLimitMarkers.Any(marker => responseBody.Contains(marker, StringComparison.OrdinalIgnoreCase))) return true;

        var normalized = responseBody.Replace('_', ' ').ToLowerInvariant();
        bool mentionsContent =
            new[] { "context", "prompt", "input", "message", "token" }.Any(marker => normalized.Contains(marker, StringComparison.Ordinal));
        bool mentionsLimit =
            new[] { "too long", "exceed", "maximum", "max ", "limit", "length", "too large" }.Any(marker => normalized.Contains(marker, StringComparison.Ordinal));
        return mentionsContent && mentionsLimit;
    }

    /// <summary>
    /// Reads at most 64 KiB, with each read asking only for what remains, and stops early at end of
    /// stream. A multi-byte UTF-8 character cut off at the cap decodes as a replacement character.
    /// </summary>
    public static async Task<string> ReadErrorBodyPrefixAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream(MaxErrorBodyPrefixBytes);
        var chunk = new byte[4096];
        while (buffer.Length < MaxErrorBodyPrefixBytes)
        {
            var count = await stream.ReadAsync(
                chunk.AsMemory(0, (int)Math.Min(chunk.Length, MaxErrorBodyPrefixBytes - buffer.Length)),
                cancellationToken).ConfigureAwait(false);
            if (count == 0) break;
            buffer.Write(chunk, 0, count);
        }
        // GetBuffer avoids a copy, and Length limits decoding to the bytes actually written.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
    }
}
