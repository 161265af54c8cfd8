/*
 * Turns a model's text reply into analysis results. It cuts the first balanced JSON object out of
 * the reply, reads its items array with case-insensitive property lookup, and either converts each
 * item to an AiAnalysisResult or skips it and counts an issue. The three public entry points share
 * one core, and the structured ones also enforce the bilingual purpose fields with their length
 * and validity rules. If no usable item remains, a JsonException is thrown. Diagnostics are
 * reported from a finally block, so the callback runs whether parsing succeeds or throws.
 */
using DiskLens.Core.Models;
using System.Text.Json;

namespace DiskLens.Core.Ai;

internal static class AiResponseParser
{
    public static IReadOnlyList<AiAnalysisResult> ParseResults(string content)
    {
        // Lenient mode needs only a path and a non-blank reason per item, and absent purpose
        // fields become empty strings.
        return ParseResultsCore(content, requirePurposePair: false);
    }

    public static IReadOnlyList<AiAnalysisResult> ParseStructuredResults(string content)
    {
        return ParseResultsCore(content, requirePurposePair: true);
    }

    /// <summary>
    /// Same rules as ParseStructuredResults, but the caller's requested count and callback flow
    /// into the diagnostics.
    /// </summary>
    public static IReadOnlyList<AiAnalysisResult> ParseStructuredResultsWithDiagnostics(
        string content,
        int requestedItems,
        Action<AiResponseDiagnostics>? reportDiagnostics)
    {
        return ParseResultsCore(content, requirePurposePair: true, requestedItems, reportDiagnostics);
    }

    private static IReadOnlyList<AiAnalysisResult> ParseResultsCore(
        string content,
        bool requirePurposePair,
        int requestedItems = 0,
        Action<AiResponseDiagnostics>? reportDiagnostics = null)
    {
        // Counts per issue kind. The catch block checks whether this is empty to decide if a
        // failure already has a specific cause.
        var issues = new Dictionary<AiResponseIssue, int>();
        var receivedItems = 0;
        var parsedItems = new List<AiAnalysisResult>();

        void AddIssue(AiResponseIssue issue) => issues[issue] = issues.GetValueOrDefault(issue) + 1;

        try
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                AddIssue(AiResponseIssue.EmptyContent);
                throw new JsonException("AI 返回为空。");
            }

            // For the reply Sure: {"a":"}"} done, this yields {"a":"}"}, because the brace inside
            // the string is not counted.
            var json = ExtractFirstJsonObject(content);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("AI 返回必须是 JSON 对象。");
            }

            // A missing items key and a non-array items value are recorded as the same issue.
            if (!TryGetPropertyIgnoreCase(document.RootElement, "items", out var itemsElement) ||
                itemsElement.ValueKind != JsonValueKind.Array)
            {
                AddIssue(AiResponseIssue.MissingItemsArray);
                throw new JsonException("AI 返回中缺少 items 数组。");
            }

            // Counts every array entry, including entries skipped later, so received minus parsed
            // is the number of rejected items.
            receivedItems = itemsElement.GetArrayLength();
            foreach (var item in itemsElement.EnumerateArray())
            {
                // Each rejected item adds exactly one issue and then continues, so one bad item
                // never fails the whole reply.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    AddIssue(AiResponseIssue.NonObjectItem);
                    continue;
                }

                var path = GetStringProperty(item, "path");
                if (string.IsNullOrWhiteSpace(path))
                {
                    AddIssue(AiResponseIssue.MissingPath);
                    continue;
                }

                var riskLevel = ParseRiskLevel(GetStringProperty(item, "riskLevel"));
                var suggestedAction = ParseSuggestedAction(GetStringProperty(item, "suggestedAction"));
                // Null when reason is absent or not a JSON string. Otherwise it is trimmed before
                // the blank check below.
                var reason = GetStringProperty(item, "reason")?.Trim();
                var shortPurpose = GetStringProperty(item, "shortPurpose")?.Trim() ?? string.Empty;
                var shortPurposeEn = GetStringProperty(item, "shortPurposeEn")?.Trim() ?? string.Empty;
                var reasonEn = GetStringProperty(item, "reasonEn")?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(reason))
                {
                    // Reading the raw property again separates an absent or non-string reason
                    // (null) from one that is present but blank.
                    AddIssue(GetStringProperty(item, "reason") is null
                        ? AiResponseIssue.MissingReason
                        : AiResponseIssue.EmptyReason);
                    continue;
                }

                if (requirePurposePair)
                {
                    // Null here means absent or non-string. A present but blank value passes this
                    // check and is caught by the empty-field check next.
                    if (new[] { "shortPurpose", "shortPurposeEn", "reasonEn" }
                        .Any(name => GetStringProperty(item, name) is null))
                    {
                        AddIssue(AiResponseIssue.MissingPurposeField);
                        continue;
                    }

                    if (new[] { shortPurpose, reason, shortPurposeEn, reasonEn }.Any(string.IsNullOrWhiteSpace))
                    {
                        AddIssue(AiResponseIssue.EmptyPurposeField);
                        continue;
                    }

                    // Lengths are counted in Unicode scalar values, so a character stored as a
                    // surrogate pair counts as one toward each maximum.
                    if (shortPurpose.EnumerateRunes().Count() > AiPurposeTextContract.MaximumShortPurposeLength
                        || reason.EnumerateRunes().Count() > AiPurposeTextContract.MaximumReasonLength
                        || shortPurposeEn.EnumerateRunes().Count() > AiPurposeTextContract.MaximumShortPurposeEnLength
                        || reasonEn.EnumerateRunes().Count() > AiPurposeTextContract.MaximumReasonEnLength)
                    {
                        AddIssue(AiResponseIssue.PurposeTextTooLong);
                        continue;
                    }

                    // The checks run in a fixed order and the first one that fails decides the
                    // single issue recorded for the item.
                    if (!AiPurposeTextContract.IsValidShortPurpose(shortPurpose)
                        || !AiPurposeTextContract.IsValidReason(reason))
                    {
                        AddIssue(AiResponseIssue.InvalidPurposeText);
                        continue;
                    }

                    if (!AiPurposeTextContract.IsValidShortPurposeEn(shortPurposeEn)
                        || !AiPurposeTextContract.IsValidReasonEn(reasonEn))
                    {
                        AddIssue(AiResponseIssue.InvalidEnglishText);
                        continue;
                    }
                }

                // Missing, non-numeric or unparsable confidence becomes 0.
                // HasExplicitNumericConfidence is set whenever a confidence property exists,
                // whatever its JSON kind.
                var confidence = ClampConfidence(GetDoubleProperty(item, "confidence"));
                parsedItems.Add(new AiAnalysisResult(path, riskLevel, suggestedAction, reason, confidence)
                {
                    ShortPurpose = shortPurpose,
                    ShortPurposeEn = shortPurposeEn,
                    ReasonEn = reasonEn,
                    ConfidenceLevel = ParseConfidenceLevel(GetStringProperty(item, "confidenceLevel")),
                    PurposeCategory = AiPurposeCategory.Normalize(GetStringProperty(item, "purposeCategory")),
                    HasExplicitNumericConfidence = TryGetPropertyIgnoreCase(item, "confidence", out _)
                });
            }

            // An empty items array records no issues, so MissingResult is added. If items were
            // skipped, their specific issues stand on their own.
            if (parsedItems.Count == 0)
            {
                if (issues.Count == 0)
                {
                    AddIssue(AiResponseIssue.MissingResult);
                }

                throw new JsonException("AI 返回中没有可用的结果项。");
            }

            return parsedItems;
        }
        catch (JsonException)
        {
            // Failures without a recorded issue are labelled MalformedJson, such as text
            // JsonDocument cannot parse or a root that is not an object. The bare throw keeps the
            // original exception and stack.
            if (issues.Count == 0)
            {
                AddIssue(AiResponseIssue.MalformedJson);
            }
            throw;
        }
        finally
        {
            // A negative requested count is floored at 0. Issues are ordered by enum value so the
            // array comes out in the same order every time.
            reportDiagnostics?.Invoke(new AiResponseDiagnostics(
                Math.Max(0, requestedItems),
                receivedItems,
                parsedItems.Count,
                issues
                    .OrderBy(static item => item.Key)
                    .Select(static item => new AiResponseIssueCount(item.Key, item.Value))
                    .ToArray()));
        }
    }

    /// <summary>
    /// Matches case-insensitively after trimming, and also accepts single-character equivalents.
    /// Null or anything else gives Unknown.
    /// </summary>
    private static AiConfidenceLevel ParseConfidenceLevel(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "low" => AiConfidenceLevel.Low,
            "低" => AiConfidenceLevel.Low,
            "medium" => AiConfidenceLevel.Medium,
            "中" => AiConfidenceLevel.Medium,
            "high" => AiConfidenceLevel.High,
            "高" => AiConfidenceLevel.High,
            _ => AiConfidenceLevel.Unknown
        };

    /// <summary>
    /// Punctuation and spacing are ignored, so do-not-delete maps to DoNotDelete. Unknown or
    /// missing values fall back to Review rather than rejecting the item.
    /// </summary>
    private static SuggestedAction ParseSuggestedAction(string? value)
        => NormalizeToken(value) switch
        {
            "recyclecandidate" => SuggestedAction.RecycleCandidate,
            "keep" => SuggestedAction.Keep,
            "donotdelete" => SuggestedAction.DoNotDelete,
            _ => SuggestedAction.Review
        };

    /// <summary>
    /// Unknown or missing risk values fall back to Review, the same default as for actions.
    /// </summary>
    private static RiskLevel ParseRiskLevel(string? value)
        => NormalizeToken(value) switch
        {
            "low" => RiskLevel.Low,
            "high" => RiskLevel.High,
            "protected" => RiskLevel.Protected,
            _ => RiskLevel.Review
        };

    /// <summary>
    /// Scans for the first '{' and tracks nesting depth until it returns to zero, ignoring braces
    /// inside string literals. This lets prose or code fences around the JSON be dropped.
    /// </summary>
    private static string ExtractFirstJsonObject(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new JsonException("AI 返回为空。");
        }

        var trimmed = content.Trim();
        // Indices below refer to content, which is the trimmed text only when it starts with a
        // brace.
        if (trimmed.StartsWith('{'))
        {
            content = trimmed;
        }

        var start = -1;
        var depth = 0;
        var inString = false;
        var escaped = false;

        for (var i = 0; i < content.Length; i++)
        {
            var ch = content[i];
            if (start < 0)
            {
                if (ch == '{')
                {
                    start = i;
                    depth = 1;
                }

                continue;
            }

            // Inside a string, a backslash makes the next character inert, so an escaped quote
            // does not end the string.
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (ch == '"')
            {
                inString = true;
                continue;
            }

            if (ch == '{')
            {
                depth++;
                continue;
            }

            if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return content[start..(i + 1)];
                }
            }
        }

        // No object was opened, or it never closed. The trimmed text is returned and
        // JsonDocument.Parse decides whether it is usable.
        return trimmed;
    }

    private static string? GetStringProperty(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return null;
        }

        // A value that is not a string counts as absent, so a numeric path is treated like a
        // missing one.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static double GetDoubleProperty(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return 0;
        }

        // Accepts JSON numbers and numeric strings parsed with the invariant culture, so "0.8"
        // yields 0.8 on any locale.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String
               && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// A linear scan returns the first name that matches ignoring case, so with both path and Path
    /// present the earlier one wins. The element must be an object, because EnumerateObject throws
    /// otherwise.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// For example, 1.7 becomes 1, -0.2 becomes 0, and NaN or infinity becomes 0.
    /// </summary>
    private static double ClampConfidence(double value)
        => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>
    /// Keeps only letters, lowercased. For example, Recycle_Candidate becomes recyclecandidate, and
    /// null or whitespace becomes an empty string.
    /// </summary>
    private static string NormalizeToken(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value
                .Where(char.IsLetter)
                .Select(char.ToLowerInvariant)
                .ToArray());
}
