/*
 * Builds the list of per-user directories that cleanup can offer, each paired with the rule that
 * describes it. The rule table joins CleanupRule.All with the rules declared here, and ByCategory
 * indexes it by category. Discover works from three optional roots (local app data, roaming app
 * data, the user profile). It adds fixed relative paths, then folders found by scanning:
 * name-prefix matches, folders that look like Chromium caches, and old versions checked against
 * the registry. Every scan goes through Children, which reads directories lazily and honours
 * cancellation, and the combined list is deduplicated before it is returned.
 */
using System.IO;
using Microsoft.Win32;

namespace DiskLens.App.Services.SafeCleanup;

internal static class CleanupCatalog
{
    /// <summary>
    /// Static initializers run in textual order, so this array must stay above Rules; if it moved
    /// below, the spread in Rules would read null. Entries that pass CleanupGroupKind.Review go to
    /// the review group, and every other entry takes the Cache default from Rule.
    /// </summary>
    private static readonly CleanupRule[] ImportedRules =
    [
        Rule(CleanupCategory.NpmCache, "npm-cache", "npm 缓存", "再次安装依赖时，npm 可能需要重新下载。"),
        Rule(CleanupCategory.PipCache, "pip-cache", "pip 缓存", "再次安装依赖时，pip 可能需要重新下载。"),
        Rule(CleanupCategory.Updaters, "updaters", "软件更新包残留", "检查超过 14 天的更新安装包。更新前请确认软件未在等待安装。"),
        Rule(CleanupCategory.WpsOldVersions, "wps-old-versions", "WPS 旧版本残留", "按注册表确认当前安装版本。请先核对旧版本是否仍用于回滚。", CleanupGroupKind.Review),
        Rule(CleanupCategory.JetBrainsCache, "jetbrains-cache", "JetBrains IDE 索引缓存", "索引和缓存可按需清理。其余 JetBrains 数据仅供查看。"),
        Rule(CleanupCategory.JianyingCache, "jianying-cache", "剪映缓存", "再次使用云端素材或打开旧项目时，可能需要重新下载素材。"),
        Rule(CleanupCategory.PlaywrightBrowsers, "playwright-browsers", "Playwright 测试浏览器内核", "请用 Playwright 的卸载命令管理浏览器内核，以便同步更新安装记录。", CleanupGroupKind.Review),
        Rule(CleanupCategory.DingtalkCache, "dingtalk-cache", "钉钉网页缓存", "下次打开钉钉网页时会重新加载缓存。"),
        Rule(CleanupCategory.UvCache, "uv-cache", "uv 缓存", "使用 uv 的缓存管理功能可避免影响链接到缓存的 Python 环境。", CleanupGroupKind.Review),
        Rule(CleanupCategory.ForzaCache, "forza-cef-cache", "极限竞速：地平线 4 网页缓存", "游戏商店和活动网页会重新加载。"),
        Rule(CleanupCategory.AndroidStudioLogs, "androidstudio-logs", "Android Studio 日志与临时文件", "旧日志用于排查问题。项目与 SDK 保留。"),
        Rule(CleanupCategory.SynologyLogs, "synology-logs", "Synology Drive 日志与临时文件", "保留同步文件。清理旧日志前请确认无需排查同步故障。"),
        Rule(CleanupCategory.OneDriveLogs, "onedrive-logs", "OneDrive 日志", "保留同步文件。客户端会继续生成新日志。"),
        Rule(CleanupCategory.SogouPdfLogs, "sogoupdf-logs", "搜狗 PDF 日志", "旧运行日志会被清理，PDF 文档保留。"),
        Rule(CleanupCategory.MeituCache, "meitu-cache", "美图秀秀缓存", "下次使用时会重新生成缓存。"),
        Rule(CleanupCategory.WondershareLogs, "wondershare-logs", "万兴 PDF 日志与临时文件", "旧日志和临时文件会被清理，编辑的文档保留。"),
        Rule(CleanupCategory.JsPackageCache, "js-pkg-cache", "Yarn／pnpm 缓存", "请用 Yarn 或 pnpm 自带的命令清理包缓存。", CleanupGroupKind.Review),
        Rule(CleanupCategory.DoubaoShaders, "doubao-shadercache", "豆包着色器缓存", "下次启动会重建图形缓存。"),
        Rule(CleanupCategory.MiktexCache, "miktex-cache", "MiKTeX 字体与包缓存", "再次编译文档时可能重建缓存。"),
        Rule(CleanupCategory.OriginLabTemp, "originlab-temp", "Origin 数据分析临时文件", "旧临时文件会被清理。请先关闭 Origin 并保存项目。"),
        Rule(CleanupCategory.TeamViewerLogs, "teamviewer-logs", "TeamViewer 运行日志", "旧日志用于排查连接问题。"),
        Rule(CleanupCategory.OfficePlusTemp, "officeplus-temp", "OfficePLUS 模板插件临时文件", "临时产物会被清理，已保存的演示文稿保留。"),
        Rule(CleanupCategory.GradleCache, "gradle-cache", "Gradle 构建缓存", "由 Gradle 管理缓存及其索引。清理后可能需要重新下载依赖或编译。", CleanupGroupKind.Review),
        Rule(CleanupCategory.NuGetCache, "nuget-cache", "NuGet 包缓存", "请用 NuGet 的缓存管理命令清理，以便完整移除包和还原记录。", CleanupGroupKind.Review),
        Rule(CleanupCategory.MavenCache, "maven-cache", "Maven 本地仓库", "本地仓库可能含手动安装的包。请在确认来源后，用 Maven 或资源管理器处理。", CleanupGroupKind.Review),
        Rule(CleanupCategory.HuggingFaceCache, "hf-cache", "Hugging Face 模型缓存", "模型需要重新下载。建议用 Hugging Face 的缓存管理命令按模型处理。", CleanupGroupKind.Review),
        Rule(CleanupCategory.CargoCache, "cargo-cache", "Cargo 注册表缓存", "请按 Cargo 工具链清理缓存。构建 Rust 项目时可能重新下载依赖。", CleanupGroupKind.Review),
        Rule(CleanupCategory.IdmDownloads, "idm-dwnldata", "IDM 未完成下载分块", "此位置包含续传任务。请在 IDM 中取消并删除不再需要的任务。", CleanupGroupKind.Review),
        Rule(CleanupCategory.NeatDownloads, "neatdm-cache", "NeatDM 下载数据", "目录可能包含记录、配置和未完成任务。请在 NeatDM 中删除相应的任务。", CleanupGroupKind.Review),
        Rule(CleanupCategory.VsCodeCache, "vscode-cache", "VS Code 缓存", "下次启动会重建界面与代码缓存。"),
        Rule(CleanupCategory.AdobeMediaCache, "adobe-media-cache", "Adobe 媒体缓存", "打开旧项目时可能重新生成音频和预览缓存。"),
        Rule(CleanupCategory.AdobeCameraRawCache, "adobe-cameraraw-cache", "Adobe Camera Raw 缓存", "再次打开 RAW 文件时需重新生成预览。"),
        Rule(CleanupCategory.AdobeAppCache, "adobe-app-cache", "Adobe 应用缓存", "Photoshop 和 Lightroom 会重建缓存。"),
        Rule(CleanupCategory.WpsCache, "wps-cache", "WPS 缓存", "下次使用时可能重建缓存。文档和云同步目录保留。"),
        Rule(CleanupCategory.ISlideLogs, "islide-logs", "iSlide PPT 插件日志", "下次使用插件时会继续写入日志。"),
        Rule(CleanupCategory.GameLogs, "game-logs", "游戏运行日志与缓存", "只检查列出的日志、转储和缓存目录。游戏存档保留。"),
        Rule(CleanupCategory.ElectronCache, "electron-cache", "网页型应用缓存（Electron）", "已识别的 Chromium 缓存会重建。账号和应用数据保留。")
    ];

    /// <summary>
    /// Built-in rules come first and these rules follow. A category that appears in both lists
    /// makes the ToDictionary below throw, which breaks the type's initializer, so each category
    /// may appear only once across the two lists.
    /// </summary>
    internal static IReadOnlyList<CleanupRule> Rules { get; } =
        [.. CleanupRule.All, .. ImportedRules];

    /// <summary>
    /// Discover reads this with the indexer, so any category it uses without a matching rule in
    /// Rules throws KeyNotFoundException during discovery.
    /// </summary>
    private static readonly Dictionary<CleanupCategory, CleanupRule> ByCategory = Rules.ToDictionary(rule => rule.Category);

    /// <summary>
    /// These are matched as case-insensitive prefixes by IsJetBrainsProduct, so a folder whose name
    /// is an entry followed by a version suffix still matches.
    /// </summary>
    private static readonly string[] JetBrainsProducts =
    [
        "IntelliJIdea", "IdeaIC", "PyCharm", "WebStorm", "GoLand", "Rider",
        "CLion", "PhpStorm", "DataGrip", "DataSpell", "RubyMine", "RustRover",
        "Aqua", "AndroidStudio"
    ];

    /// <summary>
    /// Exact, case-insensitive folder names that ScanElectron skips; IsExcludedElectronApp adds the
    /// prefix and substring cases. Several of these, such as Code, JianyingPro and SynologyDrive,
    /// are folders Discover already lists under their own category. Deduplication keys on category
    /// as well as path, so this exclusion is what stops them appearing a second time as
    /// ElectronCache.
    /// </summary>
    private static readonly HashSet<string> ElectronExclusions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Google", "360Chrome", "360ChromeX", "360SE6", "Code",
        "JianyingPro", "Meitu", "Temp", "Packages", "Tencent", "Quark",
        "CentBrowser", "NeatDM", "com.diskbutler.app", "DiskLens", "OneDrive",
        "Mozilla", "SynologyDrive"
    };

    /// <summary>
    /// InstalledWpsVersions reads both the native and the WOW6432Node uninstall paths under each
    /// hive and view, so entries written by 32-bit and 64-bit installers are both found.
    /// </summary>
    private static readonly string[] WpsUninstallPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    /// <summary>
    /// Fixed paths are added whether or not they exist; only the scanned branches touch the disk.
    /// The result keeps insertion order, and deduplication keeps the first entry for each
    /// (category, directory) pair.
    /// </summary>
    internal static IReadOnlyList<CleanupLocation> Discover(CleanupRoots roots, CancellationToken token)
    {
        // Any root may be null, and every helper below then adds nothing for that root instead of
        // failing.
        string? local = roots.Local, roaming = roots.Roaming, profile = roots.Profile;
        List<CleanupLocation> locations = [];

        // Adds one location per relative path under root. An empty relative path yields root
        // itself, because Path.Combine(root, "") returns root; the updater scan depends on this.
        void AddLocations(string? root, CleanupCategory category, CleanupFileKind kind, params string[] relativePaths)
        {
            if (root is null) return;
            foreach (string relative in relativePaths)
                locations.Add(new(ByCategory[category], Path.Combine(root, relative), kind));
        }
        // Adds a single Cache location with true in the position where Edge passes its review-only
        // flag.
        void AddReviewOnlyCache(string? root, CleanupCategory category, string relative)
        {
            if (root is not null) locations.Add(new(ByCategory[category], Path.Combine(root, relative), CleanupFileKind.Cache, true));
        }
        // All five subfolders are filed under EdgeCache whichever browser profile is passed, and
        // the applications array is passed unchanged to each location.
        void Edge(string? root, string relative, string[] applications)
        {
            if (root is null) return;
            // Only Service Worker\CacheStorage is added with the review-only flag set.
            foreach ((string path, CleanupFileKind kind, bool reviewOnly) in new[]
            {
                ("Cache", CleanupFileKind.Chromium, false),
                ("Code Cache", CleanupFileKind.Chromium, false),
                ("GPUCache", CleanupFileKind.Gpu, false),
                (@"Service Worker\CacheStorage", CleanupFileKind.Chromium, true),
                (@"Service Worker\ScriptCache", CleanupFileKind.Chromium, false)
            })
                locations.Add(new(ByCategory[CleanupCategory.EdgeCache], Path.Combine(root, relative, path), kind, reviewOnly, applications));
        }
        // Lists the direct children of root\parent and applies subs to each child whose name
        // passes match. An empty parent makes this scan root itself, which the DingTalk call
        // relies on.
        void ForChildren(string? root, string parent, Predicate<string> match, CleanupCategory category,
            CleanupFileKind kind, params string[] subs)
        {
            foreach (string path in Children(Combine(root, parent), token))
                if (match(Name(path))) AddLocations(path, category, kind, subs);
        }
        // Searches two levels deep: a first-level folder and each of its children are tested. An
        // excluded first-level folder is skipped together with everything under it. A child is
        // skipped only if its own name is excluded.
        void ScanElectron(string? root)
        {
            foreach (string firstLevel in Children(root, token))
            {
                if (IsExcludedElectronApp(Name(firstLevel))) continue;
                Candidate(firstLevel);
                foreach (string second in Children(firstLevel, token))
                    if (!IsExcludedElectronApp(Name(second))) Candidate(second);
            }
        }
        // Children yields only plain directories, so files or other entries named Cache do not
        // count here. A folder must hold Cache and at least one of Code Cache or GPUCache.
        // Example: Cache, GPUCache and ShaderCache give three locations, while GPUCache alone
        // gives none.
        void Candidate(string path)
        {
            HashSet<string> names = Children(path, token).Select(Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!names.Contains("Cache") || !(names.Contains("Code Cache") || names.Contains("GPUCache"))) return;
            foreach ((string part, CleanupFileKind kind) in new[] { ("Cache", CleanupFileKind.Chromium),
                ("Code Cache", CleanupFileKind.Chromium), ("GPUCache", CleanupFileKind.Gpu), ("DawnCache", CleanupFileKind.Gpu), ("ShaderCache", CleanupFileKind.Gpu) })
                if (names.Contains(part)) AddLocations(path, CleanupCategory.ElectronCache, kind, part);
        }

        // The order of the calls below matters only for ties. On a duplicate (category, directory)
        // pair, the first entry added is the one kept.
        AddLocations(local, CleanupCategory.Temp, CleanupFileKind.Original, "Temp");
        AddLocations(local, CleanupCategory.CrashDumps, CleanupFileKind.Original, "CrashDumps");
        AddLocations(local, CleanupCategory.CrashDumps, CleanupFileKind.ErrorReport,
            @"Microsoft\Windows\WER\ReportArchive", @"Microsoft\Windows\WER\ReportQueue", @"Microsoft\Windows\WER\Temp");
        // The WER folder itself is added as a review-only entry in addition to its three
        // subfolders above, so the two differ in directory and both survive deduplication.
        AddReviewOnlyCache(local, CleanupCategory.CrashDumps, @"Microsoft\Windows\WER");
        AddLocations(local, CleanupCategory.NpmCache, CleanupFileKind.Cache, "npm-cache");
        AddLocations(local, CleanupCategory.PipCache, CleanupFileKind.Cache, @"pip\cache");
        AddLocations(local, CleanupCategory.UvCache, CleanupFileKind.Cache, @"uv\cache");
        AddLocations(local, CleanupCategory.JsPackageCache, CleanupFileKind.Cache, @"Yarn\Cache", @"pnpm\store", "pnpm-cache");
        AddLocations(profile, CleanupCategory.GradleCache, CleanupFileKind.Cache, @".gradle\caches");
        AddLocations(profile, CleanupCategory.NuGetCache, CleanupFileKind.Cache, @".nuget\packages");
        AddLocations(profile, CleanupCategory.MavenCache, CleanupFileKind.Cache, @".m2\repository");
        AddLocations(profile, CleanupCategory.HuggingFaceCache, CleanupFileKind.Cache, @".cache\huggingface");
        AddLocations(profile, CleanupCategory.CargoCache, CleanupFileKind.Cache, @".cargo\registry");
        // Each local child whose name ends in -updater becomes a location in its own right, via
        // the empty relative path.
        foreach (string path in Children(local, token).Where(path => Name(path).EndsWith("-updater", StringComparison.OrdinalIgnoreCase)))
            AddLocations(path, CleanupCategory.Updaters, CleanupFileKind.UpdatePackage, string.Empty);
        AddLocations(local, CleanupCategory.PlaywrightBrowsers, CleanupFileKind.Cache, "ms-playwright", "ms-playwright-go", "ms-playwright-mcp");
        // Only index and caches under each matching product folder can be cleaned; the JetBrains
        // parent is then added as a review-only entry.
        ForChildren(local, "JetBrains", IsJetBrainsProduct, CleanupCategory.JetBrainsCache, CleanupFileKind.Cache, "index", "caches");
        AddReviewOnlyCache(local, CleanupCategory.JetBrainsCache, "JetBrains");
        AddLocations(local, CleanupCategory.JianyingCache, CleanupFileKind.Cache, @"JianyingPro\User Data\Cache");
        AddLocations(local, CleanupCategory.DirectXCache, CleanupFileKind.Original, "D3DSCache");
        AddLocations(local, CleanupCategory.DirectXCache, CleanupFileKind.Gpu, @"NVIDIA\DXCache", @"NVIDIA\GLCache", @"AMD\DxCache",
            @"AMD\DxcCache", @"AMD\GLCache", @"AMD\Radeonsoftware\cache", @"AMD\AMDRSSrcExt\cache", @"AMD\PPC\temp", @"Steam\htmlcache\ShaderCache");
        AddLocations(local, CleanupCategory.ForzaCache, CleanupFileKind.Chromium, @"ForzaHorizon4\cef\cache");
        AddLocations(local, CleanupCategory.DoubaoShaders, CleanupFileKind.Gpu, @"Doubao\User Data\ShaderCache");
        // Browser profiles share the Edge helper, so each passes only its Default profile path and
        // its own applications list.
        Edge(local, @"Microsoft\Edge\User Data\Default", ["msedge"]);
        Edge(local, @"Google\Chrome\User Data\Default", ["chrome"]);
        Edge(local, @"360Chrome\Chrome\User Data\Default", ["360chrome"]);
        Edge(local, @"360ChromeX\Chrome\User Data\Default", ["360chromex", "360chrome"]);
        Edge(local, @"CentBrowser\User Data\Default", ["chrome", "centbrowser"]);
        Edge(local, @"Quark\User Data\Default", ["Quark", "quark-browser"]);
        Edge(roaming, @"360se6\User Data\Default", ["360se"]);
        // The scan runs over the local root itself, so every top-level folder starting with
        // DingTalk contributes its Default cache folders.
        ForChildren(local, string.Empty, name => name.StartsWith("DingTalk", StringComparison.OrdinalIgnoreCase),
            CleanupCategory.DingtalkCache, CleanupFileKind.Chromium, @"Default\Cache", @"Default\Code Cache", @"Default\GPUCache");
        AddLocations(roaming, CleanupCategory.VsCodeCache, CleanupFileKind.Chromium, @"Code\Cache", @"Code\Code Cache");
        AddLocations(roaming, CleanupCategory.VsCodeCache, CleanupFileKind.Gpu, @"Code\GPUCache");
        AddLocations(roaming, CleanupCategory.VsCodeCache, CleanupFileKind.Cache, @"Code\CachedData");
        // Logs and tmp need different file kinds, so the Google folder is enumerated twice, once
        // for each kind.
        ForChildren(local, "Google", name => name.StartsWith("AndroidStudio", StringComparison.OrdinalIgnoreCase),
            CleanupCategory.AndroidStudioLogs, CleanupFileKind.Logs, "log");
        ForChildren(local, "Google", name => name.StartsWith("AndroidStudio", StringComparison.OrdinalIgnoreCase),
            CleanupCategory.AndroidStudioLogs, CleanupFileKind.Temp, "tmp");
        AddLocations(local, CleanupCategory.SynologyLogs, CleanupFileKind.Logs, @"SynologyDrive\log");
        AddLocations(local, CleanupCategory.SynologyLogs, CleanupFileKind.Temp, @"SynologyDrive\temp", @"SynologyDrive\data\tmp");
        AddLocations(local, CleanupCategory.OneDriveLogs, CleanupFileKind.Logs, @"Microsoft\OneDrive\logs");
        AddLocations(local, CleanupCategory.SogouPdfLogs, CleanupFileKind.Logs, @"sogoupdf\log");
        AddLocations(local, CleanupCategory.MeituCache, CleanupFileKind.Cache, @"Meitu\MTXXAgent\Cache", @"Meitu\MTXXPCL\Cache", @"Meitu\XiuXiu\Cache");
        AddLocations(local, CleanupCategory.MeituCache, CleanupFileKind.Temp, @"Meitu\XiuXiu\Temp");
        ForChildren(roaming, "Wondershare", IsWondershareProduct, CleanupCategory.WondershareLogs, CleanupFileKind.Logs, "Log");
        ForChildren(roaming, "Wondershare", IsWondershareProduct, CleanupCategory.WondershareLogs, CleanupFileKind.Temp, "Temp");
        AddLocations(local, CleanupCategory.MiktexCache, CleanupFileKind.Cache, @"MiKTeX\fontconfig\cache", @"MiKTeX\miktex\cache");
        AddLocations(local, CleanupCategory.MiktexCache, CleanupFileKind.Logs, @"MiKTeX\miktex\log");
        // Every child of OriginLab is accepted, so each one contributes its TMP folder.
        ForChildren(local, "OriginLab", _ => true, CleanupCategory.OriginLabTemp, CleanupFileKind.Temp, "TMP");
        AddLocations(local, CleanupCategory.TeamViewerLogs, CleanupFileKind.Logs, @"TeamViewer\Logs");
        AddLocations(local, CleanupCategory.OfficePlusTemp, CleanupFileKind.Temp, @"OfficePLUS\Temp");
        AddLocations(roaming, CleanupCategory.ISlideLogs, CleanupFileKind.Logs, @"iSlide\iSlide Tools\Logs");
        AddLocations(roaming, CleanupCategory.IdmDownloads, CleanupFileKind.Cache, @"IDM\DwnlData");
        AddLocations(roaming, CleanupCategory.NeatDownloads, CleanupFileKind.Cache, "NeatDM");
        AddLocations(roaming, CleanupCategory.AdobeMediaCache, CleanupFileKind.Cache, @"Adobe\Common\Media Cache Files", @"Adobe\Common\Media Cache");
        AddLocations(local, CleanupCategory.AdobeCameraRawCache, CleanupFileKind.Cache, @"Adobe\CameraRaw\Cache2", @"Adobe\CameraRaw\Cache");
        AddLocations(local, CleanupCategory.AdobeAppCache, CleanupFileKind.Cache, @"Adobe\Lightroom\Caches");
        ForChildren(roaming, "Adobe", IsPhotoshop, CleanupCategory.AdobeAppCache, CleanupFileKind.Cache, "CT Font Cache");
        ForChildren(roaming, "Adobe", IsPhotoshop, CleanupCategory.AdobeAppCache, CleanupFileKind.Logs, "Logs");
        // Scans two levels: Photoshop folders, then their subfolders whose names end with "
        // Settings", each contributing web-cache-temp.
        foreach (string directory in Children(Combine(roaming, "Adobe"), token).Where(path => IsPhotoshop(Name(path))))
            foreach (string settings in Children(directory, token).Where(path => Name(path).EndsWith(" Settings", StringComparison.OrdinalIgnoreCase)))
                AddLocations(settings, CleanupCategory.AdobeAppCache, CleanupFileKind.Chromium, "web-cache-temp");
        AddLocations(roaming, CleanupCategory.WpsCache, CleanupFileKind.Cache, @"kingsoft\office6\cache", @"kingsoft\PDF\Cache", @"kingsoft\wpsphoto+\cache");
        AddLocations(roaming, CleanupCategory.WpsCache, CleanupFileKind.Logs, @"kingsoft\office6\log");
        AddLocations(local, CleanupCategory.WpsCache, CleanupFileKind.Cache, @"Kingsoft\kupdateUI\cache", @"Kingsoft\wpsoffice\cache");
        // Appends directly into the same list, so its entries take part in the final
        // deduplication.
        AddWpsOldVersions(local, locations, token);
        AddLocations(local, CleanupCategory.GameLogs, CleanupFileKind.Logs, @"Firaxis Games\Sid Meier's Civilization VI\Logs", @"Firaxis Games\Sid Meier's Civilization VI\dumps", @"Paradox Interactive\launcher-v2\logs");
        AddLocations(local, CleanupCategory.GameLogs, CleanupFileKind.Cache, @"Firaxis Games\Sid Meier's Civilization VI\Cache", @"Daedalic Entertainment GmbH\ShadowTacticsBladesoftheShogun\Cache");
        // Each listed game folder contributes <game>\Saved\Logs under the local root.
        foreach (string game in new[] { "SpiritCity", "Pal", "ManorLords", "TslGame", "NRC", "EpicGamesLauncher" })
            AddLocations(local, CleanupCategory.GameLogs, CleanupFileKind.Logs, Path.Combine(game, "Saved", "Logs"));
        AddLocations(roaming, CleanupCategory.GameLogs, CleanupFileKind.Logs, @"SlayTheSpire2\logs");
        AddLocations(roaming, CleanupCategory.GameLogs, CleanupFileKind.Cache, @"Paradox Interactive\launcher-v2\cache");
        // The Electron scans run last, so any directory already listed under the same category
        // keeps its earlier entry.
        ScanElectron(local);
        ScanElectron(roaming);
        // Paths are compared case-insensitively. The same directory under two different categories
        // stays twice, because the category is part of the key.
        return locations.DistinctBy(location => (location.Rule.Category, location.Directory), new LocationComparer()).ToArray();
    }

    /// <summary>
    /// Passes a missing root through as null, so Children can treat it as an empty listing.
    /// </summary>
    private static string? Combine(string? root, string relative) => root is null ? null : Path.Combine(root, relative);

    /// <summary>
    /// Lazy iterator: nothing is opened until enumeration starts. The lease stays open until
    /// enumeration finishes or the enumerator is disposed. An IO or access error ends the sequence
    /// quietly, keeping the children already yielded, whereas cancellation escapes as
    /// OperationCanceledException.
    /// </summary>
    private static IEnumerable<string> Children(string? path, CancellationToken token)
    {
        if (path is null) yield break;
        string? root = Path.GetPathRoot(path);
        // If no lease can be taken, the folder is treated as empty; the failure reason from
        // TryOpen is discarded.
        if (root is null) yield break;
        using CleanupDirectoryLease? lease = CleanupDirectoryLease.TryOpen(root, path, out _);
        if (lease is null) yield break;

        IEnumerator<string> entries;
        // C# forbids yield return inside a try block that has a catch clause. The enumerator is
        // therefore driven by hand, with MoveNext and Current inside the try and the yield outside
        // it.
        try { entries = Directory.EnumerateDirectories(path).GetEnumerator(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { yield break; }
        using (entries)
        {
            while (true)
            {
                // Checked before every entry, so a long listing stops at the next child once
                // cancellation is requested.
                token.ThrowIfCancellationRequested();
                string child;
                try
                {
                    if (!entries.MoveNext()) break;
                    child = entries.Current;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { yield break; }
                // Each child is opened only to test it, and its handle is released before the next
                // iteration. Children that IsPlainDirectory rejects are left out of every scan.
                using var directory = CleanupFileAccess.OpenDirectory(child, false);
                if (CleanupFileAccess.IsPlainDirectory(directory)) yield return child;
            }
        }
    }

    /// <summary>
    /// Trimming first makes a path with a trailing separator, such as C:\a\Foo\, give Foo rather
    /// than an empty name.
    /// </summary>
    private static string Name(string path) => Path.GetFileName(Path.TrimEndingDirectorySeparator(path));

    private static bool IsJetBrainsProduct(string name) => JetBrainsProducts.Any(product => name.StartsWith(product, StringComparison.OrdinalIgnoreCase));

    private static bool IsWondershareProduct(string name) =>
        name.StartsWith("PDFelement", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PDFThumbnail", StringComparison.OrdinalIgnoreCase);

    private static bool IsPhotoshop(string name) => name.StartsWith("Adobe Photoshop", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Besides the exact names in ElectronExclusions, this excludes names with three prefixes and
    /// any name containing Download anywhere, in any case.
    /// </summary>
    private static bool IsExcludedElectronApp(string name) => ElectronExclusions.Contains(name) ||
        name.StartsWith("DingTalk", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("WXWork", StringComparison.OrdinalIgnoreCase) || name.Contains("Download", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares case-insensitively, matching the path comparison used in deduplication. The hash
    /// combines the category with the case-insensitive hash of the path, so two equal keys always
    /// hash alike.
    /// </summary>
    private sealed class LocationComparer : IEqualityComparer<(CleanupCategory Category, string Directory)>
    {
        public bool Equals((CleanupCategory Category, string Directory) left, (CleanupCategory Category, string Directory) right) =>
            left.Category == right.Category && string.Equals(left.Directory, right.Directory, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((CleanupCategory Category, string Directory) value) =>
            HashCode.Combine(value.Category, StringComparer.OrdinalIgnoreCase.GetHashCode(value.Directory));
    }

    /// <summary>
    /// Reads 2 hives × 2 views × 2 uninstall paths, eight lookups in all. The same uninstall entry
    /// can be reached through more than one view; the set collapses those repeats. Versions are
    /// kept as trimmed strings only when Version.TryParse accepts them.
    /// </summary>
    private static HashSet<string> InstalledWpsVersions()
    {
        HashSet<string> versions = new(StringComparer.Ordinal);
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                foreach (string path in WpsUninstallPaths)
                using (RegistryKey? uninstall = root.OpenSubKey(path, false))
                {
                    if (uninstall is null) continue;
                    foreach (string child in uninstall.GetSubKeyNames())
                    using (RegistryKey? item = uninstall.OpenSubKey(child, false))
                    {
                        // Skips an entry that is missing, has a non-string DisplayName or
                        // DisplayVersion, lacks the product text in its name, or has a version
                        // that does not parse.
                        if (item?.GetValue("DisplayName") is not string displayName ||
                            !displayName.Contains("WPS Office", StringComparison.OrdinalIgnoreCase) ||
                            item.GetValue("DisplayVersion") is not string version ||
                            !Version.TryParse(version.Trim(), out _)) continue;
                        versions.Add(version.Trim());
                    }
                }
        return versions;
    }

    private static void AddWpsOldVersions(string? local, List<CleanupLocation> locations, CancellationToken token)
    {
        // The count includes every plain child folder, including ones whose names are not
        // versions.
        string[] directories = Children(Combine(local, @"Kingsoft\WPS Office"), token).ToArray();
        // With fewer than two folders there can be no older version next to the current one, so
        // the registry is not read at all.
        if (directories.Length < 2) return;
        HashSet<string> installed;
        try { installed = InstalledWpsVersions(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return; }
        // Zero or several installed versions give no single baseline, so nothing is offered.
        if (installed.Count != 1) return;
        string installedName = installed.Single();
        // The installed version must exist as a folder with exactly that name, compared ordinally.
        // Otherwise the folder layout is not trusted.
        if (!directories.Any(directory => Name(directory) == installedName)) return;
        // Parse cannot fail here because the same trimmed string passed TryParse in
        // InstalledWpsVersions.
        Version currentVersion = Version.Parse(installedName);
        foreach (string directory in directories)
            if (Version.TryParse(Name(directory), out Version? version) && version < currentVersion)
                locations.Add(new(ByCategory[CleanupCategory.WpsOldVersions], directory, CleanupFileKind.Cache));
    }

    /// <summary>
    /// The arguments are passed in a different order than they are taken: id goes fourth, after
    /// title and impact, followed by a fixed 0 and then kind.
    /// </summary>
    private static CleanupRule Rule(CleanupCategory category, string id, string title, string impact,
        CleanupGroupKind kind = CleanupGroupKind.Cache) => new(category, title, impact, id, 0, kind);
}
