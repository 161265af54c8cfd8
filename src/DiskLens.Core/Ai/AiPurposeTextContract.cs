/*
 * Holds the length limits and character rules that AI purpose text must meet. Chinese fields need
 * non-blank text with no control characters, within a rune count. English fields must also stay
 * within printable ASCII plus a small set of typography characters. The file also normalises
 * typographic spaces and dashes for sensitive-word screening.
 */
using System.Linq;

namespace DiskLens.Core.Ai;

// 用途识别结果会进入真实 JSON 字段和空间用途目录，因此这里维护唯一的纯文本契约。
// 用解码后的 Unicode 标量计数：
// .NET 的 string.Length 统计 UTF-16 code unit，会把单个表情或部分生僻汉字按两个单位计入。
public static class AiPurposeTextContract
{
    public const int MaximumShortPurposeLength = 12;
    public const int MaximumReasonLength = 30;
    public const int MaximumShortPurposeEnLength = 80;
    public const int MaximumReasonEnLength = 240;

    public static bool IsValidShortPurpose(string value)
    {
        return IsPlainTextWithin(value, MaximumShortPurposeLength);
    }

    public static bool IsValidReason(string value)
    {
        return IsPlainTextWithin(value, MaximumReasonLength);
    }

    // 英文文本另允许常见英文版式中的智能引号/长破折号/省略号等 typography。
    public static bool IsValidShortPurposeEn(string value)
    {
        return IsEnglishTextWithin(value, MaximumShortPurposeEnLength);
    }

    public static bool IsValidReasonEn(string value)
    {
        return IsEnglishTextWithin(value, MaximumReasonEnLength);
    }

    // 英文字段只收 ASCII + 常见英文版式标点，避免中文全角标点被当作英文混入。
    private static bool IsEnglishTextWithin(string value, int maximumLength)
    {
        // The plain-text check runs first, so a null value returns false before All is reached.
        // "Café" fails here because é is neither printable ASCII nor one of the allowed typography
        // characters.
        return IsPlainTextWithin(value, maximumLength)
            && value.All(character => (character is >= (char)0x20 and <= (char)0x7E)
                || IsEnglishTypography(character));
    }

    internal static bool IsEnglishTypography(char character)
    {
        // NBSP/窄空格在敏感词校验时视为普通空白，避免用排版空格绕过英文敏感词。
        return character is (>= '\u2018' and <= '\u201f') or '\u2026' or '\u00a0' or '\u202f' or (>= '\u2010' and <= '\u2015');
    }

    internal static string CreateSensitiveScreeningText(string text)
    {
        // Each character maps to exactly one character, so the screening text keeps the input's
        // length.
        return new string(text.Select(character => character is '\u00a0' or '\u202f'
            ? ' '
            : character is >= '\u2010' and <= '\u2015' ? '-' : character).ToArray());
    }

    private static bool IsPlainTextWithin(string value, int maximumLength)
    {
        // char.IsControl looks at each UTF-16 unit, while the limit counts runes. For example,
        // eleven CJK characters plus one emoji have a Length of 13 but count as 12 runes, so they
        // pass the short-purpose limit.
        return !string.IsNullOrWhiteSpace(value)
            && !value.Any(char.IsControl)
            && value.EnumerateRunes().Count() <= maximumLength;
    }
}
