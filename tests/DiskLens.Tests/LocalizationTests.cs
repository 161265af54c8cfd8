/*
 * Two checks on the process-wide localizer L. The first switches to English and back, showing that
 * plain texts, interpolated texts passed to L.F, and Chinese text built in Core all translate, and
 * that translated English maps back to Chinese. The second scans the App's C# sources for L.T and
 * L.F calls, turns each argument into the key the localizer looks up, and fails on any Chinese key
 * missing from the embedded English dictionary. The small parser below it reads string literals,
 * char literals, escapes and interpolation holes only as far as building those keys needs.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DiskLens.App.Localization;
using DiskLens.Core.Ai;
using Xunit;

namespace DiskLens.Tests;

/// <summary>
/// Tests that change the language share this collection, and DisableParallelization keeps it from
/// running alongside other collections, because the language is global.
/// </summary>
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public sealed class LocalizationCollection;

/// <summary>
/// L holds one language for the whole process, so these tests run alone.
/// </summary>
[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests
{
    [Fact]
    public void EnglishModeTranslatesLiteralFormattedAndTemplateTextsAndSwitchesBack()
    {
        // All four culture settings are captured so the finally block can restore them, whatever
        // the language switches did to them.
        var cultures = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture,
            CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        try
        {
            var processed = 1200;
            // Core builds this Chinese text; the App shows it through L.T.
            var summary = new AiAnalysisSummary(3, 2, 1, 0, 4).FormatStatusMessage(false);
            var readIssue = "无法读取分配大小（错误 5）";

            L.SetLanguage("en");
            Assert.True(L.IsEnglish);
            Assert.Equal("Ready", L.T("准备就绪"));
            Assert.Equal("Move to Recycle Bin", L.Current["移到回收站"]);
            // The interpolated argument lets the lookup use the template with numbered holes
            // instead of the filled-in text; N0 puts the group separator into 1,200.
            Assert.Equal("Processed 7 / 1,200 items", L.F($"已处理 {7:N0} / {processed:N0} 项"));
            var english = L.T(summary);
            Assert.Equal("AI analysis of this scan complete: 3 analyzed by AI, 2 reused from cache, "
                + "1 locally protected, 0 unfinished, 4 from shared knowledge.", english);
            // The error code inside this text is carried over, so lookup goes beyond exact matches
            // of whole strings.
            Assert.Equal("Could not read the allocation size (error 5)", L.T(readIssue));

            L.SetLanguage("zh");
            Assert.False(L.IsEnglish);
            Assert.Equal("准备就绪", L.T("准备就绪"));
            // In Chinese mode, English input is mapped back and text already in Chinese passes
            // through unchanged.
            Assert.Equal("准备就绪", L.T("Ready"));
            Assert.Equal("已处理 7 / 1,200 项", L.F($"已处理 {7:N0} / {processed:N0} 项"));
            Assert.Equal("已处理 7 / 1,200 项", L.T("Processed 7 / 1,200 items"));
            Assert.Equal(summary, L.T(english));
            Assert.Equal(readIssue, L.T(readIssue));
        }
        finally
        {
            // Resets to Chinese even when the test fails, since the other tests in the collection
            // expect that language.
            L.SetLanguage("zh");
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture,
                CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = cultures;
        }
    }

    [Fact]
    public void EveryChineseTextPassedToTOrFInTheAppHasAnEnglishEntry()
    {
        // The resource name must match the embedded en.json exactly; a null stream fails the test
        // here instead of in the deserializer.
        using var stream = typeof(L).Assembly.GetManifestResourceStream("DiskLens.App.Localization.en.json");
        Assert.NotNull(stream);
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;

        // Walks up from the test output folder to the folder holding DiskLens.sln; if none is
        // found, root ends as null and the assertion fails.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "DiskLens.sln"))) root = root.Parent;
        Assert.NotNull(root);
        var sources = Path.Combine(root!.FullName, "src", "DiskLens.App");

        var keys = new List<string>();
        foreach (var file in Directory.EnumerateFiles(sources, "*.cs", SearchOption.AllDirectories))
        {
            // Generated files under obj are skipped.
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
            var text = File.ReadAllText(file);
            // The pattern also consumes any whitespace after the parenthesis, so the argument
            // starts at Index + Length; group 1 tells T from F.
            foreach (Match call in Regex.Matches(text, @"\bL\.([TF])\(\s*"))
            {
                // The text between the previous newline and the call; a line starting with // or *
                // is a comment, so calls mentioned in comments are not counted.
                var line = text[(text.LastIndexOf('\n', call.Index) + 1)..call.Index].TrimStart();
                if (line.StartsWith("//") || line.StartsWith('*')) continue;
                var start = call.Index + call.Length;
                if (call.Groups[1].Value == "F")
                {
                    // For L.F only an interpolated first argument is read, converted to the
                    // composite format the localizer keys on: $"已处理 {7:N0} / {processed:N0} 项"
                    // gives the key "已处理 {0:N0} / {1:N0} 项".
                    if (text[start] == '$' && text[start + 1] == '"') keys.Add(CompositeFormat(text, start + 2));
                }
                else
                {
                    // For L.T every plain literal in the argument counts, such as both branches of
                    // a conditional.
                    keys.AddRange(LiteralsInArgument(text, start));
                }
            }
        }

        // Guards against a scan that finds almost nothing, which would let the missing-entry check
        // pass trivially.
        Assert.True(keys.Count > 300, $"Only {keys.Count} texts were found under {sources}.");
        // Only keys with a character in the CJK Unified Ideographs range U+4E00 to U+9FFF need an
        // English entry; each missing key is reported once.
        var missing = keys.Where(k => k.Any(c => c >= 0x4e00 && c <= 0x9fff) && !english.ContainsKey(k))
            .Distinct().ToList();
        Assert.True(missing.Count == 0, "No English entry for:\n" + string.Join("\n", missing));
    }

    /// <summary>
    /// The string literals inside one call's argument, up to its closing parenthesis.
    /// </summary>
    private static IEnumerable<string> LiteralsInArgument(string text, int i)
    {
        // Depth counts parentheses opened inside the argument; a closing parenthesis at depth 0
        // ends the call.
        var literals = new List<string>();
        for (var depth = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Char literals are skipped whole, so a quote or parenthesis inside one cannot change
            // depth or start a string. ReadString leaves i at the closing quote, and the loop's
            // increment steps past it.
            if (c == '(') depth++;
            else if (c == ')' && depth-- == 0) break;
            else if (c == '\'') i = SkipChar(text, i);
            else if (c == '"' || (c == '$' && text[i + 1] == '"'))
            {
                var interpolated = c == '$';
                var value = ReadString(text, interpolated ? i + 2 : i + 1, out i, interpolated);
                // Interpolated strings are read only to move past them; their text is not taken as
                // an L.T key.
                if (!interpolated) literals.Add(value);
            }
        }
        return literals;
    }

    /// <summary>
    /// The composite format string the compiler gives an interpolated string: holes numbered from
    /// 0 in order, with alignment and format kept and escaped braces left doubled.
    /// </summary>
    private static string CompositeFormat(string text, int i) => ReadString(text, i, out _, true);

    /// <summary>
    /// Reads from the first character after the opening quote up to the closing quote, whose index
    /// goes to end. Escapes are decoded. In interpolated mode, doubled braces stay doubled and each
    /// hole becomes {n}, numbered from 0 in order of appearance.
    /// </summary>
    private static string ReadString(string text, int i, out int end, bool interpolated)
    {
        var result = new StringBuilder();
        var hole = 0;
        for (; text[i] != '"'; i++)
        {
            if (text[i] == '\\') { result.Append(Escape(text, ref i)); continue; }
            if (interpolated && (text[i] == '{' || text[i] == '}'))
            {
                // A doubled brace is copied as two characters, matching how composite formats
                // escape braces.
                if (text[i + 1] == text[i]) { result.Append(text[i]).Append(text[i]); i++; continue; }
                result.Append('{').Append(hole++);
                // ReadHole returns the index of the hole's closing brace, which the loop's
                // increment then passes.
                i = ReadHole(text, i + 1, result);
                result.Append('}');
                continue;
            }
            result.Append(text[i]);
        }
        end = i;
        return result.ToString();
    }

    /// <summary>
    /// Skips the hole's expression and copies its top-level ",alignment" and ":format" parts.
    /// Returns the index of the closing brace.
    /// </summary>
    private static int ReadHole(string text, int i, StringBuilder result)
    {
        // Depth counts brackets opened inside the expression, so commas, colons and braces within
        // calls, indexers or nested blocks are not taken as the hole's own.
        var depth = 0;
        for (; ; i++)
        {
            var c = text[i];
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']') depth--;
            else if (c == '}' && depth-- == 0) return i;
            else if (c == '\'') i = SkipChar(text, i);
            else if (c == '"' || (c == '$' && text[i + 1] == '"'))
                ReadString(text, c == '$' ? i + 2 : i + 1, out i, c == '$');
            else if (depth == 0 && c == ',')
            {
                // An alignment runs up to the format colon or the closing brace and is copied
                // without spaces, so {x, 5} becomes {0,5}.
                var start = i;
                while (text[i + 1] is not (':' or '}')) i++;
                result.Append(text[start..(i + 1)].Replace(" ", ""));
            }
            else if (depth == 0 && c == ':')
            {
                result.Append(':');
                // The format part runs to the closing brace and ends the hole; escapes inside it
                // are decoded.
                for (i++; text[i] != '}'; i++) result.Append(text[i] == '\\' ? Escape(text, ref i) : text[i]);
                return i;
            }
        }
    }

    private static int SkipChar(string text, int i)
    {
        // A backslash skips the character after it, so an escaped quote does not end the char
        // literal early; returns the index of the closing quote.
        for (i++; text[i] != '\''; i++) if (text[i] == '\\') i++;
        return i;
    }

    private static string Escape(string text, ref int i)
    {
        i++;
        switch (text[i])
        {
            case 'n': return "\n";
            case 'r': return "\r";
            case 't': return "\t";
            case '0': return "\0";
            case 'u':
                var code = text.Substring(i + 1, 4);
                i += 4;
                return ((char)Convert.ToInt32(code, 16)).ToString();
            // Any other escaped character stands for itself, which covers an escaped quote,
            // backslash or apostrophe.
            default: return text[i].ToString();
        }
    }
}
