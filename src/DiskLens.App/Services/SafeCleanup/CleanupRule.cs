/*
 * Defines the cleanup rules and decides, for each rule, which files and subfolders under a given
 * directory qualify. AllowsFile and AllowsSubfolder take a directory and a candidate path, check
 * where the path sits relative to the directory, and then switch on Category to a strict file-name
 * pattern check. All of the pattern checks share IsHex. The records at the end tie a rule to a
 * directory (CleanupLocation) and carry each matched file with its stamp (CleanupFile).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DiskLens.App.Services.SafeCleanup;

internal sealed record CleanupRule(
    CleanupCategory Category,
    string Title,
    string Impact,
    string UpstreamId,
    int RetentionDays = 0,
    CleanupGroupKind Kind = CleanupGroupKind.Cache)
{
    /// <summary>
    /// Four rules in total. The temp and crash-dump rules set retention days and are Recommended;
    /// the browser and GPU rules keep the defaults of 0 days and the Cache kind.
    /// </summary>
    internal static IReadOnlyList<CleanupRule> All { get; } =
    [
        new(CleanupCategory.Temp, "过期临时文件",
            "仅处理至少 7 天未更新、名称符合自动生成规则的临时文件。", "temp",
            7, CleanupGroupKind.Recommended),
        new(CleanupCategory.CrashDumps, "崩溃转储与错误报告",
            "保留最近 14 天的转储和错误报告。正在排查崩溃时，建议取消勾选。",
            "crash-reports", 14, CleanupGroupKind.Recommended),
        new(CleanupCategory.EdgeCache, "浏览器缓存",
            "关闭浏览器后重新检查即可选择网页缓存。离线网页数据、账号、历史记录和下载成品保留。",
            "browser-cache"),
        new(CleanupCategory.DirectXCache, "显卡着色器缓存",
            "游戏或图形应用会重建缓存，首次启动可能较慢。", "gpu-cache")
    ];

    /// <summary>
    /// A rule left at the default Cache kind is neither Recommended nor ReviewOnly.
    /// </summary>
    public bool Recommended => Kind == CleanupGroupKind.Recommended;
    public bool ReviewOnly => Kind == CleanupGroupKind.Review;

    /// <summary>
    /// Unknown categories return false, so a new category matches nothing until a case is added for
    /// it.
    /// </summary>
    internal bool AllowsFile(string directory, string path)
    {
        // 路径必须位于目录之下、已是规范化的完整路径，且盘符之后不含冒号（排除备用数据流）。
        if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(path), path, StringComparison.Ordinal) ||
            path.AsSpan(2).Contains(':'))
        {
            return false;
        }

        // This is an ordinal comparison, unlike the case-insensitive prefix check above, so temp
        // and dump files count only when their parent path matches exactly, with no nesting.
        var directly = Path.GetDirectoryName(path) == directory;
        var name = Path.GetFileName(path);
        return Category switch
        {
            CleanupCategory.Temp => directly && IsGeneratedTempName(name),
            CleanupCategory.CrashDumps => directly && IsCrashDumpName(name),
            CleanupCategory.EdgeCache => IsEdgeCacheFile(directory, path, name),
            CleanupCategory.DirectXCache => IsShaderCacheName(directory, path),
            _ => false
        };
    }

    // 只接受「<程序名>.exe.<进程 ID>.dmp」这种由 Windows 写出的名字：
    // 「.exe.」与「.dmp」的位置必须在进程 ID 两侧都正确，不能只看首尾。
    private static bool IsCrashDumpName(string name)
    {
        var marker = name.LastIndexOf(".exe.", StringComparison.OrdinalIgnoreCase);
        // marker < 1 requires a non-empty program name, and marker + 9 >= Length rejects names
        // with no digits between the two markers. For "app.exe.1234.dmp" (length 16, marker 3),
        // the ID slice starts at 8 and has length 16 - 3 - 9 = 4, which gives "1234".
        if (marker < 1 || marker + 9 >= name.Length ||
            !name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // NumberStyles.None accepts digits only, with no sign or whitespace. Zero is rejected.
        return uint.TryParse(name.AsSpan(marker + 5, name.Length - marker - 9),
                   NumberStyles.None, null, out var processId) && processId > 0;
    }

    // 接受两种格式（后缀「.tmp」大小写不限）：GUID（N 或 D 格式），
    // 以及「tmp」后跟 4~8 位十六进制字符的名字。
    internal static bool IsGeneratedTempName(string name)
    {
        if (!name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return false;
        var stem = name.AsSpan(0, name.Length - 4);
        if (Guid.TryParseExact(stem, "N", out _) || Guid.TryParseExact(stem, "D", out _)) return true;
        // A stem of length 7–11 leaves 4–8 hex characters after "tmp". For example, "tmpA1B2"
        // gives "A1B2".
        if (stem.Length is >= 7 and <= 11 && stem.StartsWith("tmp", StringComparison.OrdinalIgnoreCase))
            return IsHex(stem[3..]);
        return false;
    }

    /// <summary>
    /// Only direct children qualify. Temp and crash-dump rules never allow any subfolder.
    /// </summary>
    internal bool AllowsSubfolder(string directory, string path)
    {
        if (Path.GetDirectoryName(path) != directory) return false;
        return Category switch
        {
            CleanupCategory.EdgeCache => Path.GetFileName(path) == "index-dir",
            CleanupCategory.DirectXCache => Path.GetFileName(path) is { Length: >= 8 and <= 16 } id && IsHex(id),
            _ => false
        };
    }

    internal static bool IsEdgeCacheFile(string directory, string path, string name)
    {
        // Inside index-dir, the only accepted name is the-real-index.
        if (Path.GetDirectoryName(path) == Path.Combine(directory, "index-dir"))
            return name == "the-real-index";
        if (Path.GetDirectoryName(path) != directory) return false;
        if (name is "index" or "data_0" or "data_1" or "data_2" or "data_3") return true;
        // Chromium 条目文件名为 16 位十六进制哈希加 _0/_1/_s 后缀。
        if (name.Length == 8 && name.StartsWith("f_", StringComparison.Ordinal))
            return IsHex(name.AsSpan(2));
        if (name.Length == 18 && name[16] == '_' && name[17] is '0' or '1' or 's')
            return IsHex(name.AsSpan(0, 16));
        return false;
    }

    private static bool IsShaderCacheName(string directory, string path)
    {
        var bucket = Path.GetDirectoryName(path)!;
        var id = Path.GetFileName(bucket);
        // The file must sit one level deeper than the directory, inside a bucket folder whose name
        // is 8–16 hex characters, which matches what AllowsSubfolder accepts.
        if (Path.GetDirectoryName(bucket) != directory || id.Length is < 8 or > 16 || !IsHex(id)) return false;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".val" or ".idx")) return false;
        var isSharedKeyCache = false;
        // 文件名为「<GUID>」或「<GUID>_VEN_…」。
        var stem = Path.GetFileNameWithoutExtension(path);
        // The stem's first 36 characters must form a GUID in D format. Anything after them must
        // begin with "_VEN_".
        if (stem.Length >= 36 && Guid.TryParseExact(stem.AsSpan(0, 36), "D", out _))
            isSharedKeyCache = stem.Length == 36 ||
                               stem[36..].StartsWith("_VEN_", StringComparison.OrdinalIgnoreCase);
        return isSharedKeyCache;
    }

    private static bool IsHex(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f') || (c is >= 'A' and <= 'F'))) return false;
        // An empty span is rejected, so callers do not need a separate length check.
        return text.Length > 0;
    }
}

internal sealed record CleanupFile(string Path, CleanupFileStamp Stamp, CleanupLocation Location)
{
    /// <summary>
    /// Bytes is read from the stamp, so the size is whatever the stamp recorded.
    /// </summary>
    public long Bytes => Stamp.Bytes;
}

internal sealed record CleanupRoots(string Profile, string Local, string Roaming, string Volume);

internal sealed record CleanupLocation(
    CleanupRule Rule,
    string Directory,
    CleanupFileKind FileKind,
    bool ReviewOnly = false,
    string[]? Applications = null);
