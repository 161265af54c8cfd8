/*
 * Holds the JSON schema that describes the expected reply. It can produce a copy whose path field
 * is limited to a given set of paths, and it decides from the endpoint host and model name whether
 * strict schema output applies. It also recognizes error bodies that reject the requested response
 * format.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiskLens.Core.Ai;

internal static class AiResponseSchema
{
    /// <summary>
    /// Clone detaches the root element from the parsed document, so the static field stays valid on
    /// its own.
    /// </summary>
    private static readonly JsonElement Schema = JsonDocument.Parse("""
        {
          "type": "object",
          "properties": {
            "items": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "path": { "type": "string" },
                  "riskLevel": { "type": "string", "enum": ["Low", "Review", "High", "Protected"] },
                  "suggestedAction": { "type": "string", "enum": ["RecycleCandidate", "DoNotDelete"] },
                  "shortPurpose": { "type": "string", "minLength": 1, "maxLength": 12 },
                  "reason": { "type": "string", "minLength": 1, "maxLength": 30 },
                  "shortPurposeEn": { "type": "string", "minLength": 1, "maxLength": 80 },
                  "reasonEn": { "type": "string", "minLength": 1, "maxLength": 240 },
                  "confidence": { "type": "number" },
                  "confidenceLevel": { "type": "string", "enum": ["High", "Medium", "Low"] },
                  "purposeCategory": { "type": "string", "enum": ["cache", "runtime", "application", "configuration", "logs", "downloads", "user-data", "unknown"] }
                },
                "required": ["path", "riskLevel", "suggestedAction", "shortPurpose", "reason", "shortPurposeEn", "reasonEn", "confidence", "confidenceLevel", "purposeCategory"],
                "additionalProperties": false
              }
            }
          },
          "required": ["items"],
          "additionalProperties": false
        }
        """).RootElement.Clone();

    public static JsonElement GetSchema() => Schema;

    /// <summary>
    /// Paths are deduplicated ordinally. An empty set returns the shared schema unchanged.
    /// Otherwise a JsonNode copy gets an enum on path, so the paths a, a, b give an enum of a and
    /// b, while the shared element stays untouched.
    /// </summary>
    public static JsonElement GetSchemaForPaths(IEnumerable<string> paths)
    {
        var pathList = paths.Distinct(StringComparer.Ordinal).ToArray();
        if (pathList.Length == 0)
        {
            return Schema;
        }

        var schema = JsonNode.Parse(Schema.GetRawText())!;
        var pathProperty = schema["properties"]!["items"]!["items"]!["properties"]!["path"]!;
        pathProperty["enum"] = new JsonArray(pathList.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray());
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// Only the OpenAI API host qualifies. The model name is trimmed and lowercased, then checked
    /// against an exclusion list before the prefix allowlist.
    /// </summary>
    public static bool SupportsOpenAiStrictSchema(Uri endpoint, string model)
    {
        if (!string.Equals(endpoint.Host, "api.openai.com", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var normalized = model.Trim().ToLowerInvariant();
        // These exclusions must run first, because their names would otherwise match the broader
        // prefixes below.
        if (normalized is "gpt-4o-2024-05-13" or "o1-preview" or "o1-mini"
            || normalized.StartsWith("o1-preview-", StringComparison.Ordinal)
            || normalized.StartsWith("o1-mini-", StringComparison.Ordinal))
        {
            return false;
        }

        return normalized.StartsWith("gpt-4o", StringComparison.Ordinal)
            || normalized.StartsWith("gpt-4.1", StringComparison.Ordinal)
            || normalized.StartsWith("gpt-5", StringComparison.Ordinal)
            || normalized.StartsWith("o1", StringComparison.Ordinal)
            || normalized.StartsWith("o3", StringComparison.Ordinal)
            || normalized.StartsWith("o4", StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs a mention of format or schema plus one failure marker. For example, "response_format
    /// is not supported" matches on format and "not support".
    /// </summary>
    public static bool IsFormatUnsupported(string errorBody)
        => (errorBody.Contains("format", StringComparison.OrdinalIgnoreCase)
            || errorBody.Contains("schema", StringComparison.OrdinalIgnoreCase))
           && new[]
           {
               "not support", "unsupported", "cannot unmarshal object",
               "expected a string", "must be a string"
           }.Any(marker => errorBody.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
