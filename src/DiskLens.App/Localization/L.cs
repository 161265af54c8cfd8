/*
 * Translates interface text between Chinese source strings and English using embedded JSON tables:
 * a key map, a Chinese-to-English table and a reverse English-to-Chinese table built from it. T
 * resolves a key, then checks a shared cache of recently formatted pairs, then does an exact
 * lookup, then tries regex templates built from table entries that contain placeholders. F formats
 * the Chinese and English versions together and caches the pair, so T can later flip that text to
 * either language. SetLanguage switches the singleton's language and the process cultures, then
 * raises notifications so bindings through the indexer refresh. Purpose and Reason choose analysis
 * text for the current language, with fallbacks.
 */
using DiskLens.Core.Models;
using DiskLens.Core.SharedKnowledge;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DiskLens.App.Localization;

public sealed class L : INotifyPropertyChanged
{
    public static L Current { get; } = new();
    private static readonly Dictionary<string, string> Keys = Load("keys");

    private static readonly Dictionary<string, string> English = Load("en");
    /// <summary>
    /// Keeps only English values produced by exactly one Chinese key, because a shared value could
    /// not be mapped back to a single source.
    /// </summary>
    private static readonly Dictionary<string, string> Reverse = English.GroupBy(p => p.Value)
        .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().Key);
    /// <summary>
    /// Longer keys are tried first because the captures are lazy and unanchored inside, so "{0} 项"
    /// would also match "其余 5 项" with v0 = "其余 5". Sorting by length lets "其余 {0} 项" win first.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(Regex Pattern, string Template)>> Templates =
        new(() => English.Where(p => Regex.IsMatch(p.Key, @"\{[0-9]+(?:[^{}]*)\}"))
            .OrderByDescending(p => p.Key.Length)
            .Select(p => (BuildTemplate(p.Key), p.Value)).ToArray());
    /// <summary>
    /// Each formatted text is stored under both its Chinese and its English form, so either one
    /// looks up the same pair. The dictionary is shared across threads and is always read and
    /// written under its own lock.
    /// </summary>
    private static readonly Dictionary<string, (string Zh, string En)> Recent = new(StringComparer.Ordinal);
    private string _language = "zh";
    public string Language => _language;
    public static bool IsEnglish => Current._language == "en";
    public event PropertyChangedEventHandler? PropertyChanged;
    public static event EventHandler? LanguageChanged;
    /// <summary>
    /// Bindings go through this indexer, which is why SetLanguage raises "Item[]".
    /// </summary>
    public string this[string source] => T(source);
    /// <summary>
    /// Any value starting with "en" in any case, such as "en-GB", becomes "en". Null and every
    /// other value become "zh".
    /// </summary>
    public static string Normalize(string? language) =>
        language?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? "en" : "zh";

    public static void SetLanguage(string? language)
    {
        var next = Normalize(language);
        var changed = Current._language != next;
        Current._language = next;
        // The cultures are applied even when the language is unchanged. The default-thread
        // cultures make threads created later use the same culture.
        var culture = CultureInfo.GetCultureInfo(next == "en" ? "en-US" : "zh-CN");
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        // Notifications fire only on an actual change, so repeated calls do not refresh the
        // bindings again.
        if (!changed) return;
        Current.PropertyChanged?.Invoke(Current, new PropertyChangedEventArgs(nameof(Language)));
        Current.PropertyChanged?.Invoke(Current, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(Current, EventArgs.Empty);
    }

    public static string T(string? source)
    {
        // Null becomes an empty string, and an empty string is returned as is.
        if (string.IsNullOrEmpty(source)) return source ?? "";
        source = Keys.GetValueOrDefault(source, source);
        // A cache hit returns the side for the current language, whichever side the source text
        // was.
        lock (Recent) if (Recent.TryGetValue(source, out var value)) return IsEnglish ? value.En : value.Zh;
        // In Chinese mode, English text is mapped back through Reverse. Any other text is returned
        // unchanged.
        if (!IsEnglish) return Reverse.TryGetValue(source, out var zh) ? zh : source;
        if (English.TryGetValue(source, out var exact)) return exact;
        // Template matching runs only for text that contains at least one CJK ideograph in
        // U+4E00–U+9FFF and is at most 12,000 characters long.
        if (!source.Any(c => c >= 0x4e00 && c <= 0x9fff) || source.Length > 12_000) return source;
        foreach (var (pattern, template) in Templates.Value)
        {
            var match = pattern.Match(source);
            if (!match.Success) continue;
            // Each {n...} in the English template is replaced by the text captured as v{n}. Any
            // format specifier inside the braces is dropped, and the captured text is inserted
            // verbatim.
            var result = Regex.Replace(template,
                @"\{([0-9]+)(?:[^{}]*)\}",
                m => match.Groups["v" + m.Groups[1].Value].Value);
            lock (Recent)
            {
                // Once the cache exceeds 8,192 entries it is emptied completely instead of
                // evicting single entries.
                if (Recent.Count > 8_192) Recent.Clear();
                Recent[source] = (source, result);
                Recent[result] = (source, result);
            }
            return result;
        }
        return source;
    }

    /// <summary>
    /// Turns a placeholder-bearing key into an anchored pattern: literal pieces are escaped and
    /// each {n} or {n:fmt} becomes a lazy group named v{n}. For example, "其余 {0:N0} 项" yields a
    /// pattern whose v0 captures "1,234" from "其余 1,234 项". Singleline lets captures span newlines.
    /// The timeout limits each match to 50 ms.
    /// </summary>
    private static Regex BuildTemplate(string source)
    {
        var pattern = new StringBuilder(@"\A");
        var previous = 0;
        foreach (Match match in Regex.Matches(source, @"\{([0-9]+)(?:[^{}]*)\}"))
        {
            pattern.Append(Regex.Escape(source[previous..match.Index]));
            pattern.Append("(?<v").Append(match.Groups[1].Value).Append(">.*?)");
            previous = match.Index + match.Length;
        }
        pattern.Append(Regex.Escape(source[previous..])).Append(@"\z");
        return new Regex(pattern.ToString(),
            RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(50));
    }
    public static string F(FormattableString source)
    {
        // Both versions use the same arguments and the current culture. The English table is
        // looked up by the exact composite format string, specifiers included, such as "其余 {0:N0}
        // 项", and the Chinese format is used when no entry exists.
        var zh = string.Format(CultureInfo.CurrentCulture, source.Format, source.GetArguments());
        var en = string.Format(CultureInfo.CurrentCulture, English.GetValueOrDefault(source.Format, source.Format), source.GetArguments());
        lock (Recent)
        {
            if (Recent.Count > 8_192) Recent.Clear();
            Recent[zh] = (zh, en);
            Recent[en] = (zh, en);
        }
        return IsEnglish ? en : zh;
    }

    /// <summary>
    /// Fallback order: the analysis' own text for the language, then the shared entry's display
    /// text, then a Chinese label for the purpose category translated through T. After that it
    /// returns an English notice, or an empty string in Chinese.
    /// </summary>
    public static string Purpose(AiAnalysisResult analysis)
    {
        var purpose = IsEnglish ? analysis.ShortPurposeEn : analysis.ShortPurpose;
        if (!string.IsNullOrWhiteSpace(purpose)) return purpose;
        if (analysis.Origin == AiAnalysisResultOrigin.SharedKnowledge &&
            analysis.SharedEntry is { } entry)
        {
            var localized = IsEnglish
                ? entry.DisplayTexts?.ShortPurposeEn
                : entry.DisplayTexts?.ShortPurpose;
            if (!string.IsNullOrWhiteSpace(localized)) return localized;

            var fallback = entry.Purpose switch
            {
                "cache" => "缓存或临时数据",
                "runtime" => "运行依赖",
                "application" => "应用组件",
                "configuration" => "配置数据",
                "logs" => "日志记录",
                "downloads" => "下载内容",
                "user-data" => "用户资料",
                "unknown" => "用途暂不明确",
                _ => string.Empty
            };
            // Unknown categories map to an empty string and fall through to the final return.
            if (fallback.Length > 0) return T(fallback);
        }
        return IsEnglish ? "English summary unavailable" : string.Empty;
    }

    public static string Reason(AiAnalysisResult analysis)
    {
        // Results that look like fallbacks carry fixed text, so they are translated through T in
        // either language.
        if (analysis.LooksLikeFallback()) return T(analysis.Reason);
        if (!IsEnglish) return analysis.Reason;
        if (!string.IsNullOrWhiteSpace(analysis.ReasonEn)) return analysis.ReasonEn!;
        if (analysis.Origin == AiAnalysisResultOrigin.SharedKnowledge &&
            analysis.SharedEntry is { } entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.DisplayTexts?.ReasonEn))
            {
                return entry.DisplayTexts!.ReasonEn!;
            }
            // A shared entry without its own ShortPurpose gets a T translation of its Reason. Any
            // other result without English text gets the reanalysis notice.
            if (string.IsNullOrWhiteSpace(analysis.ShortPurpose))
            {
                return T(analysis.Reason);
            }
        }
        return "English analysis is unavailable for this older result. Reanalyze to generate both languages.";
    }

    /// <summary>
    /// Overflow nodes are labelled with their child count through F. Ordinary node names are shown
    /// untranslated.
    /// </summary>
    public static string NodeName(FileSystemNode? node) =>
        node is null ? T("尚未选择项目") :
        DisplayNodeMetadata.IsOverflow(node) ? F($"其余 {node.Children.Count:N0} 项") :
        node.Name;

    private static Dictionary<string, string> Load(string name)
    {
        // A missing resource or null JSON gives an empty table, so every lookup then returns its
        // input unchanged.
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"DiskLens.App.Localization.{name}.json");
        return stream is null
            ? new()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}
