/*
 * Checks short purpose and reason text before it is shared, and tests whether that text echoes a
 * local path. IsValidPair and IsValidEnglishPair send each field through IsValid, which bounds
 * rune length, limits the characters and rejects sensitive keywords. ContainsPrivatePathContext
 * screens the path and the text with AiPurposeTextContract.CreateSensitiveScreeningText before it
 * compares them. It ignores public folder names and public English words.
 */
namespace DiskLens.Core.SharedKnowledge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DiskLens.Core.Ai;

public static class SharedPurposeText
{
    /// <summary>
    /// IsValid counts these limits in Unicode runes, not UTF-16 chars, so a character outside the
    /// BMP counts once.
    /// </summary>
    public const int MaximumShortPurposeLength = 12, MaximumReasonLength = 30;
    public const int MaximumShortPurposeEnLength = 80, MaximumReasonEnLength = 240;
    /// <summary>
    /// Lookups ignore case. Names that contain spaces are added separately because the main list is
    /// split on spaces.
    /// </summary>
    private static readonly HashSet<string> PublicPathNames = new("volume user-downloads user-documents user-desktop user-pictures user-videos user-music user-local user-roaming user-temp root mask cache caches temp tmp logs log crash crashes crashdumps reports backup backups downloads download updates update packages package data userdata user-data profiles profile config configuration settings preferences storage localstorage databases database db history cookies sessions session bin bin64 lib lib64 libexec runtime runtimes resources assets plugins extensions drivers include licenses license qemu emulator platform-tools build-tools platforms system-images tools cmdline-tools sdk ndk gradle build builds dist target obj node_modules vendor site-packages models weights checkpoints media music videos pictures documents projects project workspace workspaces src source tests test output outputs results".Split(' ').Concat(["Users", "AppData", "Local", "Roaming",
        "LocalLow", "Windows", "Microsoft", "ProgramData", "Program Files", "Program Files (x86)",
        "Documents and Settings", "Public", "Default", "All Users", "Default User"]), StringComparer.OrdinalIgnoreCase);
    public static bool IsKnownPublicPathName(string value) => PublicPathNames.Contains(value) || SharedPublicPurposeTerms.IsPublicPathName(value);
    /// <summary>
    /// Two empty fields are accepted as no text at all. A single empty field fails because IsValid
    /// rejects blank values, and null in either field fails outright. For example, ("", "") is true
    /// and ("", "x") is false.
    /// </summary>
    public static bool IsValidPair(string? shortPurpose, string? reason) => shortPurpose is not null && reason is not null
        && (shortPurpose.Length == 0 && reason.Length == 0 || IsValid(shortPurpose, MaximumShortPurposeLength)
        && IsValid(reason, MaximumReasonLength));
    public static bool IsValidEnglishPair(string? shortPurposeEn, string? reasonEn) => shortPurposeEn is not null
        && reasonEn is not null && (shortPurposeEn.Length == 0 && reasonEn.Length == 0 || IsValid(shortPurposeEn,
        MaximumShortPurposeEnLength, true) && IsValid(reasonEn, MaximumReasonEnLength, true));
    public static bool ContainsPrivatePathContext(string shortPurpose, string reason, string localPath)
    {
        // Forward slashes become backslashes so either separator splits the path, and the empty
        // entries left by doubled or leading separators are dropped.
        string[] segments = AiPurposeTextContract.CreateSensitiveScreeningText(
            localPath).Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        string material = AiPurposeTextContract.CreateSensitiveScreeningText(shortPurpose + " " + reason);
        // The loop stops one short of the end so that segments[i + 1], the account folder after
        // Users, always exists.
        for (int i = 0; i < segments.Length - 1; i++) {
            if (!segments[i].Equals("Users", StringComparison.OrdinalIgnoreCase)
                && !segments[i].Equals("Documents and Settings", StringComparison.OrdinalIgnoreCase)) continue;
            string account = segments[i + 1];
            // Shared profile folders are not personal accounts. One-character names are skipped
            // because they would match almost any text.
            bool generic = account is "Public" or "Default" or "All Users" or "Default User";
            if (!generic && account.Length >= 2 && material.Contains(account, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        foreach (string segment in segments) {
            // Drive segments such as C: and public names are skipped.
            if (segment.Length < 2 || segment.EndsWith(':') || IsKnownPublicPathName(segment)) continue;
            if (ContainsNonPublicOccurrence(material, segment)) return true;
            // A file name is also checked without its extension, for example report.xlsx as
            // report. This is skipped if the stem is short, unchanged or public.
            string stem = System.IO.Path.GetFileNameWithoutExtension(segment);
            if (stem.Length >= 2 && stem != segment && !IsKnownPublicPathName(stem)
                && ContainsNonPublicOccurrence(material, stem)) return true;
        }
        return false;
    }
    // Unbounded leading/trailing letter runs are tokenized so a stored segment cannot
    // reappear as a substring of a longer private unknown Latin word.
    private static bool ContainsNonPublicOccurrence(string text, string segment)
    {
        static bool IsAsciiLetter(char character) => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
        for (int i = 0; i <= text.Length - segment.Length; ) {
            int index = text.IndexOf(segment, i, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return false;
            int end = index + segment.Length;
            // A segment with any non-letter, such as digits, dots or CJK, counts as leaked on any
            // occurrence.
            if (!segment.All(IsAsciiLetter)) return true;
            // Widens the match to the whole run of ASCII letters around it.
            int start = index; while (start > 0 && IsAsciiLetter(text[start - 1])) start--;
            int wordEnd = end; while (wordEnd < text.Length && IsAsciiLetter(text[wordEnd])) wordEnd++;
            // An exact word match counts as a leak. A match inside a longer word also counts,
            // unless that word is a public English purpose word. In that case the search resumes
            // after the match.
            if (wordEnd - start == segment.Length
                || !SharedPublicPurposeTerms.IsPublicEnglishPurposeWord(text[start..wordEnd])) return true;
            i = end;
        }
        return false;
    }
    private static bool IsValid(string value, int max, bool english = false)
    { if (string.IsNullOrWhiteSpace(value) || value.EnumerateRunes().Count() > max
        || value != value.Trim()) return false; var regex = english
        ? @"^[A-Za-z0-9 (),.;:+&'\-\u00A0\u202F\u2010-\u2015\u2018-\u201F\u2026]+$"
        : @"^[\p{IsCJKUnifiedIdeographs}A-Za-z0-9 ()（），。、；：+\-]+$";
        if (!Regex.IsMatch(value, regex)) return false;
        // English text is matched after screening, and Chinese text is matched as written.
        string screened = english ? AiPurposeTextContract.CreateSensitiveScreeningText(value) : value;
        // The first word list applies only to English. The second applies to both and covers key
        // and password markers, URL schemes, runs of seven or more digits and several Chinese
        // terms.
        return (!english || !Regex.IsMatch(screened, @"(?i)\b(?:username|email|phone|credential)s?\b"))
            && !Regex.IsMatch(screened, @"(?i)(?:api[ -]*key|sk[-_]|bearer|password|https?|[a-z]盘|\d{7,}|密码|密钥|用户名|邮箱|电话|身份证|个人姓名)"); }
}
