/*
 * Exercises the cleanup feature from catalog to recycle bin: which locations the catalog offers,
 * which files and folders each location kind admits, retention days, how a plan merges custom
 * entries with category groups, what a scan reports when nothing is scannable, how the custom list
 * loads, how worker arguments survive a round trip, and how the recycle-bin service tracks busy
 * paths and maps exit codes. Each test runs in its own fresh temporary folder, made in the
 * constructor and deleted in Dispose. The small helpers build locations and files from the real
 * catalog rules, so every rule under test is the shipped one.
 */
using System.IO;
using System.Text.Json;
using DiskLens.App.Services;
using DiskLens.App.Services.SafeCleanup;
using Xunit;

namespace DiskLens.Tests;

public sealed class SafeCleanupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named folder
    /// and no two tests share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "disklens-cleanup-" + Guid.NewGuid().ToString("N"));

    public SafeCleanupTests() => Directory.CreateDirectory(_root);

    /// <summary>
    /// The delete is recursive, so anything a test writes under the folder is removed with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Single throws when the catalog has no rule, or more than one, for the category, so this
    /// helper also checks that each rule is unique.
    /// </summary>
    private static CleanupRule RuleOf(CleanupCategory category) => CleanupCatalog.Rules.Single(rule => rule.Category == category);

    private static CleanupLocation At(CleanupCategory category, CleanupFileKind kind, string directory) =>
        new(RuleOf(category), directory, kind);

    /// <summary>
    /// Only the third stamp value, the byte count, feeds the plan totals below; the other stamp
    /// values are fixed and play no part here.
    /// </summary>
    private static CleanupFile File(string path, long bytes, CleanupLocation location) =>
        new(path, new CleanupFileStamp(1, 2, bytes, FileAttributes.Normal, 0, 0, 0), location);

    [Fact]
    public void Catalog_has_one_rule_per_category_in_display_order()
    {
        // Enum.GetValues returns the values in ascending numeric order, so the catalog must list
        // exactly one rule per value, in that order.
        Assert.Equal(Enum.GetValues<CleanupCategory>(), CleanupCatalog.Rules.Select(rule => rule.Category));
        // Profile caches are handed to their own tools: measured, never offered.
        var profileOnly = CleanupCatalog.Discover(new CleanupRoots(_root, null!, null!, "/"), CancellationToken.None);
        Assert.Equal(5, profileOnly.Count);
        Assert.All(profileOnly, location => Assert.True(location.Rule.ReviewOnly));
    }

    [Fact]
    public void File_rules_dispatch_by_kind_and_keep_to_the_location()
    {
        var temp = At(CleanupCategory.Temp, CleanupFileKind.Original, Path.Combine(_root, "Temp"));
        // Allowed: a direct child of the Temp folder whose name has the tmp-prefix pattern.
        Assert.True(CleanupFileRules.AllowsFile(temp, Path.Combine(temp.Directory, "tmpA1B2.tmp")));
        // Refused: the same name one folder deeper, a plain name that only shares the extension, a
        // sibling folder whose name merely starts with "Temp", and a path with a ".." segment,
        // even though that path resolves back into the folder.
        Assert.False(CleanupFileRules.AllowsFile(temp, Path.Combine(temp.Directory, "sub", "tmpA1B2.tmp")));
        Assert.False(CleanupFileRules.AllowsFile(temp, Path.Combine(temp.Directory, "notes.tmp")));
        Assert.False(CleanupFileRules.AllowsFile(temp, Path.Combine(_root, "Temp2", "tmpA1B2.tmp")));
        Assert.False(CleanupFileRules.AllowsFile(temp, temp.Directory + "/x/../tmpA1B2.tmp"));

        var dumps = At(CleanupCategory.CrashDumps, CleanupFileKind.Original, Path.Combine(_root, "CrashDumps"));
        // The number between the process name and ".dmp" is checked: 12 passes and 0 is refused.
        Assert.True(CleanupFileRules.AllowsFile(dumps, Path.Combine(dumps.Directory, "a.exe.12.dmp")));
        Assert.False(CleanupFileRules.AllowsFile(dumps, Path.Combine(dumps.Directory, "a.exe.0.dmp")));

        // One category, two layouts: the D3D shader buckets and a driver's own cache.
        var d3d = At(CleanupCategory.DirectXCache, CleanupFileKind.Original, Path.Combine(_root, "D3DSCache"));
        var driver = At(CleanupCategory.DirectXCache, CleanupFileKind.Gpu, Path.Combine(_root, "DXCache"));
        // Original-kind locations admit the hex-named bucket folders and the files inside them,
        // but refuse shader.toc, which the Gpu kind in the same category accepts, so admission is
        // chosen by kind, not by category.
        Assert.True(CleanupFileRules.AllowsChildDirectory(d3d, Path.Combine(d3d.Directory, "0a1b2c3d")));
        Assert.True(CleanupFileRules.AllowsFile(d3d, Path.Combine(d3d.Directory, "0a1b2c3d", Guid.Empty + ".idx")));
        Assert.False(CleanupFileRules.AllowsFile(d3d, Path.Combine(d3d.Directory, "shader.toc")));
        Assert.True(CleanupFileRules.AllowsFile(driver, Path.Combine(driver.Directory, "shader.toc")));

        var chromium = At(CleanupCategory.EdgeCache, CleanupFileKind.Chromium, Path.Combine(_root, "Cache"));
        var data = Path.Combine(chromium.Directory, "Cache_Data");
        // Only the Cache_Data folder and its index-dir are entered; a nested second Cache_Data and
        // the sibling Network folder are refused.
        Assert.True(CleanupFileRules.AllowsChildDirectory(chromium, data));
        Assert.True(CleanupFileRules.AllowsChildDirectory(chromium, Path.Combine(data, "index-dir")));
        Assert.False(CleanupFileRules.AllowsChildDirectory(chromium, Path.Combine(data, "Cache_Data")));
        Assert.False(CleanupFileRules.AllowsChildDirectory(chromium, Path.Combine(chromium.Directory, "Network")));
        // A review-only location is measured in full, e.g. the per-origin folders of CacheStorage.
        Assert.True(CleanupFileRules.AllowsChildDirectory(chromium with { ReviewOnly = true }, Path.Combine(chromium.Directory, "0a1b2c")));
        // Data and index files are admitted, while a Cookies file inside the same cache folder is
        // not.
        Assert.True(CleanupFileRules.AllowsFile(chromium, Path.Combine(data, "data_1")));
        Assert.True(CleanupFileRules.AllowsFile(chromium, Path.Combine(data, "index-dir", "the-real-index")));
        Assert.False(CleanupFileRules.AllowsFile(chromium, Path.Combine(data, "Cookies")));

        var updater = At(CleanupCategory.Updaters, CleanupFileKind.UpdatePackage, Path.Combine(_root, "app-updater"));
        // An installer in a subfolder of the updater location is admitted, but the updater's
        // metadata file is not.
        Assert.True(CleanupFileRules.AllowsFile(updater, Path.Combine(updater.Directory, "pending", "Setup 2.0.exe")));
        Assert.False(CleanupFileRules.AllowsFile(updater, Path.Combine(updater.Directory, "update-info.json")));
    }

    [Fact]
    public void Retention_is_at_least_the_rules_own()
    {
        // Retention in days per rule and kind: 7 for Temp and the TeamViewerLogs logs, 14 for
        // dumps and update packages, and 0 for a Cache-kind location such as the npm cache.
        Assert.Equal(7, CleanupFileRules.RetentionDays(At(CleanupCategory.Temp, CleanupFileKind.Original, _root)));
        Assert.Equal(14, CleanupFileRules.RetentionDays(At(CleanupCategory.CrashDumps, CleanupFileKind.Original, _root)));
        Assert.Equal(14, CleanupFileRules.RetentionDays(At(CleanupCategory.Updaters, CleanupFileKind.UpdatePackage, _root)));
        Assert.Equal(7, CleanupFileRules.RetentionDays(At(CleanupCategory.TeamViewerLogs, CleanupFileKind.Logs, _root)));
        Assert.Equal(0, CleanupFileRules.RetentionDays(At(CleanupCategory.NpmCache, CleanupFileKind.Cache, _root)));
    }

    [Fact]
    public void Plan_counts_each_file_once_with_custom_folders_nested_over_groups()
    {
        var tempAt = At(CleanupCategory.Temp, CleanupFileKind.Original, @"C:\T");
        var dumpAt = At(CleanupCategory.CrashDumps, CleanupFileKind.Original, @"C:\D");
        var gradleAt = At(CleanupCategory.GradleCache, CleanupFileKind.Cache, @"C:\G");
        // Totals by group: Temp holds 10 + 20 = 30 bytes, dumps 5 + 7 = 12, Gradle 1000. The
        // second dump file sits under C:\T2, outside both C:\T and C:\D.
        var temp = new CleanupGroup(tempAt.Rule, [tempAt], [File(@"C:\T\a.tmp", 10, tempAt), File(@"C:\T\b.tmp", 20, tempAt)], true);
        var dumps = new CleanupGroup(dumpAt.Rule, [dumpAt], [File(@"C:\D\a.exe.1.dmp", 5, dumpAt), File(@"C:\T2\a.exe.2.dmp", 7, dumpAt)], true);
        var gradle = new CleanupGroup(gradleAt.Rule, [gradleAt], [File(@"C:\G\x", 1000, gradleAt)], true);
        var scan = new CleanupScan(@"C:\", [temp, dumps, gradle], 0)
        {
            CustomItems =
            [
                new(new CustomCleanupEntry(@"C:\T\a.tmp", false), CustomCleanupStatus.Ready, Bytes: 10),
                new(new CustomCleanupEntry(@"C:\T", true), CustomCleanupStatus.Ready, Bytes: 30),
                new(new CustomCleanupEntry(@"C:\Gone", false), CustomCleanupStatus.Missing)
            ]
        };
        var categories = new HashSet<CleanupCategory> { CleanupCategory.Temp, CleanupCategory.CrashDumps, CleanupCategory.GradleCache };

        // The third argument lists the selected custom paths; C:\Gone is selected but its status
        // is Missing.
        var plan = CleanupPlan.Create(scan, categories, new HashSet<string> { @"C:\T", @"C:\T\a.tmp", @"C:\Gone" });

        // The folder absorbs its nested entry and the whole Temp group; C:\T2 is not inside C:\T.
        Assert.Equal([@"C:\T"], plan.CustomItems.Select(item => item.Path));
        Assert.Equal([CleanupCategory.CrashDumps], plan.Groups.Select(group => group.Rule.Category));
        Assert.Equal(3, plan.Count);
        Assert.Equal(42, plan.Bytes);

        // With no custom selection, the Temp group returns instead: 2 temp files + 2 dumps = 4
        // files, and 30 + 12 still gives 42 bytes.
        var withoutCustom = CleanupPlan.Create(scan, categories, null);
        Assert.Empty(withoutCustom.CustomItems);
        Assert.Equal(4, withoutCustom.Count);
        Assert.Equal(42, withoutCustom.Bytes);
    }

    [Fact]
    public async Task Scan_reports_an_unsupported_volume_the_recycle_bin_and_an_unreadable_list()
    {
        // Truncated JSON makes the custom list unreadable, which the scan reports through
        // CustomListReadFailed.
        await System.IO.File.WriteAllTextAsync(Path.Combine(_root, "custom-cleanup.json"), "[{\"Path\":");
        // The location scanner throws if it is ever called, so the test also proves that no
        // location was scanned. The recycle-bin callback returns a fixed summary that must come
        // back unchanged.
        var service = new SafeCleanupService(_root, Path.Combine(_root, "AppData", "Local"), TimeProvider.System,
            Path.Combine(_root, "AppData", "Roaming"), () => new CleanupRecycleBinSummary(3, 300),
            _ => throw new InvalidOperationException("no location is scanned"), new CustomCleanupStore(_root));

        var scan = await service.ScanAsync(CancellationToken.None);

        // Only a drive-letter NTFS profile is scanned; anything else gives no volume and no groups.
        Assert.Null(scan.Volume);
        Assert.Empty(scan.Groups);
        Assert.Equal(new CleanupRecycleBinSummary(3, 300), scan.RecycleBin);
        Assert.True(scan.CustomListReadFailed);
        // A token that is already cancelled makes the scan fail with a cancellation exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.ScanAsync(new CancellationToken(true)));
        // A bad mode is refused before the worker thread starts.
        Assert.Throws<ArgumentOutOfRangeException>(() => { _ = service.ExecuteAsync(scan, new HashSet<CleanupCategory>(), (CleanupMode)7, null, default); });
    }

    [Fact]
    public void Custom_list_load_treats_a_missing_file_as_empty_and_rejects_malformed_json()
    {
        var store = new CustomCleanupStore(Path.Combine(_root, "absent"));
        // A store pointed at a folder that does not exist loads as an empty list instead of
        // failing.
        Assert.Empty(store.Load());

        // A literal JSON null is refused with JsonException, just like truncated JSON; it is not
        // read as an empty list.
        System.IO.File.WriteAllText(Path.Combine(_root, "custom-cleanup.json"), "null");
        Assert.Throws<JsonException>(() => new CustomCleanupStore(_root).Load());
        System.IO.File.WriteAllText(Path.Combine(_root, "custom-cleanup.json"), "{");
        Assert.Throws<JsonException>(() => new CustomCleanupStore(_root).Load());
    }

    [Fact]
    public async Task Worker_arguments_round_trip_and_bad_ones_exit_without_work()
    {
        // The path holds a leading dash, spaces and quotes, and the window handle is set, so the
        // round trip must preserve quoting and every field.
        var request = new FileOperationRequest(Path.Combine(_root, "-a \"b\" c"), true) { OwnerWindowHandle = 0x1F2E };
        var arguments = FileOperationWorker.CreateArguments(request);

        Assert.True(FileOperationWorker.IsWorkerInvocation(arguments));
        // A bare path is not a worker invocation; the marker arguments from CreateArguments are
        // required.
        Assert.False(FileOperationWorker.IsWorkerInvocation([request.Path]));
        Assert.Equal(request, FileOperationWorker.ParseArguments(arguments));
        // Replacing the argument after the first four with a relative path, or putting "link" in
        // the third position, makes parsing return null.
        Assert.Null(FileOperationWorker.ParseArguments([.. arguments[..4], "relative"]));
        Assert.Null(FileOperationWorker.ParseArguments([.. arguments[..2], "link", .. arguments[3..]]));
        // Truncated arguments give InvalidArgumentsExitCode from RunAsync, without running any
        // file operation.
        Assert.Equal(FileOperationWorker.InvalidArgumentsExitCode, await FileOperationWorker.RunAsync(arguments[..4]));
    }

    [Fact]
    public async Task Recycle_service_marks_the_path_busy_while_the_worker_runs()
    {
        var folder = Path.Combine(_root, "foo");
        var worker = new TaskCompletionSource<int>();
        IReadOnlyList<string>? started = null;
        // The launcher records the arguments and returns a task the test finishes later, so the
        // service stays mid-operation; the second callback supplies the owner window handle 42.
        var service = new RecycleBinService(arguments => { started = arguments; return worker.Task; }, () => 42);
        var changes = 0;
        service.StateChanged += (_, _) => changes++;

        var recycling = service.RecycleAsync(folder + Path.DirectorySeparatorChar, true);

        // The request the worker receives keeps the trailing separator and carries handle 42 from
        // the callback.
        Assert.Equal(new FileOperationRequest(folder + Path.DirectorySeparatorChar, true) { OwnerWindowHandle = 42 },
            FileOperationWorker.ParseArguments(started!));
        // A busy path also covers its descendants and its ancestors such as _root, but not a
        // sibling "foobar" that only shares the "foo" prefix.
        Assert.True(service.IsPathBusy(folder));
        Assert.True(service.IsPathBusy(Path.Combine(folder, "child")));
        Assert.True(service.IsPathBusy(_root));
        Assert.False(service.IsPathBusy(folder + "bar"));
        // StateChanged fires once when the worker starts and once more when it finishes.
        Assert.Equal(1, changes);

        worker.SetResult(FileOperationWorker.DoneExitCode);
        await recycling;
        Assert.False(service.IsPathBusy(folder));
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task Recycle_service_maps_exit_codes_and_frees_the_path_on_failure()
    {
        var path = Path.Combine(_root, "a.txt");
        // Each run builds a new service whose launcher calls the given worker function.
        Task Run(Func<Task<int>> worker) => new RecycleBinService(_ => worker()).RecycleAsync(path, false);

        // CancelledExitCode becomes OperationCanceledException; FailedExitCode and an unknown code
        // such as -1 both become IOException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => Run(() => Task.FromResult(FileOperationWorker.CancelledExitCode)));
        await Assert.ThrowsAsync<IOException>(() => Run(() => Task.FromResult(FileOperationWorker.FailedExitCode)));
        await Assert.ThrowsAsync<IOException>(() => Run(() => Task.FromResult(-1)));

        // When the launcher itself throws, the Win32Exception reaches the caller unchanged and the
        // path is no longer marked busy.
        var service = new RecycleBinService(_ => throw new System.ComponentModel.Win32Exception(2));
        await Assert.ThrowsAsync<System.ComponentModel.Win32Exception>(() => service.RecycleAsync(path, false));
        Assert.False(service.IsPathBusy(path));
    }
}
