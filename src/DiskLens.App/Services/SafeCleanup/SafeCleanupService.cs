/*
 * Finds old files in the user's AppData cache locations and in a user-kept custom list, then
 * removes a chosen subset either to the Recycle Bin or permanently. Scanning runs on the thread
 * pool. It loads and inspects the custom list, discovers catalog locations under roots resolved
 * from the profile directory, and walks each location under a directory lease. Execution runs on a
 * dedicated STA thread, because recycling goes through shell COM objects. Before touching a
 * built-in file it resolves the roots again, rediscovers the approved locations and rechecks the
 * file's stamp and age. Free space on the touched volumes is read before and after the run to
 * report the actual change.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DiskLens.App.Services.SafeCleanup
{
    /// <summary>
    /// Paths, clock, Recycle Bin query and process check are injected through the internal
    /// constructor, so scanning can be pointed at any profile; the public constructor uses the
    /// current user's folders.
    /// </summary>
    internal sealed class SafeCleanupService
    {
        /// <summary>
        /// Progress is reported every 24 handled items, on the last item and on cancellation; a run
        /// of 50 items reports at 24, 48 and 50.
        /// </summary>
        private const int FileCheckInterval = 24;

        private readonly string _profileDirectory;
        private readonly string _localDirectory;
        private readonly string _roamingDirectory;
        private readonly TimeProvider _clock;
        /// <summary>
        /// Yields null when the bin cannot be queried, and the scan carries that null unchanged.
        /// </summary>
        private readonly Func<CleanupRecycleBinSummary?> _readRecycleBin;
        /// <summary>
        /// Decides from an application name whether it is running; a location of a running
        /// application is treated as review-only.
        /// </summary>
        private readonly Func<string, bool> _isProcessRunning;

        internal CustomCleanupStore CustomList { get; }

        /// <summary>
        /// Passes null for the process check, so the Process-based IsProcessRunning below is used.
        /// </summary>
        public SafeCleanupService()
            : this(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                 Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 TimeProvider.System,
                 Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                 WindowsCleanupRecycler.QueryRecycleBin,
                 null,
                 new CustomCleanupStore(null))
        {
        }

        internal SafeCleanupService(string profileDirectory,
            string localDirectory,
            TimeProvider clock,
            string? roamingDirectory = null,
            Func<CleanupRecycleBinSummary?>? readRecycleBin = null,
            Func<string, bool>? isProcessRunning = null,
            CustomCleanupStore? customList = null)
        {
            _profileDirectory = profileDirectory;
            _localDirectory = localDirectory;
            // Without an explicit roaming path, profile\AppData\Roaming is assumed; ResolveRoots
            // still drops any path that differs from that canonical form.
            _roamingDirectory = roamingDirectory ?? Path.Combine(profileDirectory, "AppData", "Roaming");
            _clock = clock;
            // The default reader yields null, so no bin summary is reported.
            _readRecycleBin = readRecycleBin ?? (() => null);
            _isProcessRunning = isProcessRunning ?? IsProcessRunning;
            // The default store lives under profile\AppData\Roaming\DiskLens.
            CustomList = customList ?? new CustomCleanupStore(Path.Combine(profileDirectory, "AppData", "Roaming", "DiskLens"));
        }

        public Task<CleanupScan> ScanAsync(CancellationToken token)
        {
            // The token is also passed to Task.Run, so a token cancelled before the work starts
            // gives a cancelled task.
            return Task.Run(() => Scan(token), token);
        }

        public Task<CleanupResult> ExecuteAsync(CleanupScan scan,
            IReadOnlySet<CleanupCategory> categories,
            CleanupMode mode,
            IProgress<CleanupProgress>? progress,
            CancellationToken token,
            IReadOnlySet<string>? customPaths = null)
        {
            // Any mode other than these two throws synchronously, before a thread is created.
            if (mode is not (CleanupMode.RecycleBin or CleanupMode.Permanent))
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }

            // Continuations run asynchronously, so awaiting callers do not resume on the worker
            // thread.
            var completion = new TaskCompletionSource<CleanupResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var worker = new Thread(() =>
            {
                try
                {
                    // The plan is built inside the try, so its errors reach the caller through the
                    // task instead of ending the thread.
                    var plan = CleanupPlan.Create(scan, categories, customPaths);
                    completion.SetResult(Execute(scan, plan, mode, progress, token));
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            })
            {
                Name = "DiskLens safe cleanup"
            };

            // The apartment must be set before Start; the shell objects used for recycling are
            // created on this thread.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            return completion.Task;
        }

        private CleanupScan Scan(CancellationToken token)
        {
            IReadOnlyList<CustomCleanupEntry> customEntries = Array.Empty<CustomCleanupEntry>();
            var customReadFailed = false;
            try
            {
                // If the list cannot be read (I/O, access or malformed JSON), it stays empty and a
                // flag is set, so the built-in scan still runs.
                customEntries = CustomList.Load();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                customReadFailed = true;
            }

            var customItems = new List<CustomCleanupCheck>(customEntries.Count);
            foreach (var entry in customEntries)
            {
                // Cancellation is checked between entries, and each entry is inspected in list
                // order.
                token.ThrowIfCancellationRequested();
                customItems.Add(CustomCleanupTarget.Inspect(entry, token));
            }

            // The custom results are merged into the built-in scan with a with-expression.
            return ScanBuiltIn(token) with { CustomItems = customItems, CustomListReadFailed = customReadFailed };
        }

        private CleanupScan ScanBuiltIn(CancellationToken token)
        {
            var groups = new List<CleanupGroup>();
            var roots = ResolveRoots();
            if (roots is null)
            {
                // Without usable roots the scan has no volume, no groups and no skipped count, but
                // still reports the Recycle Bin.
                return new CleanupScan(null, groups, 0, _readRecycleBin());
            }

            var skippedLocations = 0;
            var now = _clock.GetUtcNow().UtcDateTime;
            var discovered = CleanupCatalog.Discover(roots, token);
            // Shared across all rule groups and compared case-insensitively, so a file reachable
            // from two locations is listed once, by the first location that claims it.
            var countedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Process names are queried once per scan, not once per location.
            var browserProcesses = RunningBrowserProcesses(discovered);

            // Locations are grouped per rule, and the groups are handled in category order.
            foreach (var ruleGroup in discovered.GroupBy(location => location.Rule).OrderBy(group => group.Key.Category))
            {
                var scannedLocations = new List<CleanupLocation>();
                var files = new List<CleanupFile>();
                var measuredBytes = 0L;
                // False sorts before true, so deletable locations are walked before review-only
                // ones and claim shared files first.
                foreach (var selectedLocation in ruleGroup.OrderBy(location => location.Rule.ReviewOnly || location.ReviewOnly))
                {
                    var location = selectedLocation;
                    if (IsApplicationRunning(location, browserProcesses))
                    {
                        // A location whose application is running is demoted to review-only: its
                        // bytes are measured but none of its files are selected.
                        location = location with { ReviewOnly = true };
                    }

                    token.ThrowIfCancellationRequested();
                    // The lease keeps the location directory open while it is walked. A null lease
                    // with outcome Changed means the directory moved or vanished, and it is not
                    // counted as skipped.
                    var lease = CleanupDirectoryLease.TryOpen(roots.Volume, location.Directory, out var outcome);
                    try
                    {
                        if (lease is null)
                        {
                            if (outcome != CleanupOutcome.Changed)
                            {
                                skippedLocations++;
                            }
                            continue;
                        }

                        // These snapshots let only locations that added files or bytes be recorded
                        // in the group.
                        var addedFiles = files.Count;
                        var addedBytes = measuredBytes;
                        var review = location.Rule.ReviewOnly || location.ReviewOnly;
                        ScanDirectory(location, location.Directory, now, review, files, countedPaths, ref measuredBytes, ref skippedLocations, token, 0);
                        if (files.Count != addedFiles || measuredBytes != addedBytes)
                        {
                            scannedLocations.Add(location);
                        }
                    }
                    finally
                    {
                        lease?.Dispose();
                    }
                }

                if (scannedLocations.Count != 0)
                {
                    // A group is added only if some location contributed, and its flag is set only
                    // when it holds at least one file.
                    var completeFiles = files.ToArray();
                    groups.Add(new CleanupGroup(ruleGroup.Key, scannedLocations.ToArray(), completeFiles,
                        completeFiles.Length > 0, measuredBytes));
                }
            }

            return new CleanupScan(roots.Volume, groups, skippedLocations, _readRecycleBin());
        }

        /// <summary>
        /// Walks one directory recursively, at most 64 levels below the location root. Reparse
        /// points and offline entries are skipped, so links are never followed.
        /// </summary>
        private static void ScanDirectory(CleanupLocation location, string current, DateTime now, bool review,
            List<CleanupFile> files, HashSet<string> countedPaths, ref long measuredBytes, ref int skippedLocations,
            CancellationToken token, int depth)
        {
            try
            {
                foreach (var path in Directory.EnumerateFileSystemEntries(current))
                {
                    token.ThrowIfCancellationRequested();
                    FileAttributes attributes;
                    try
                    {
                        attributes = File.GetAttributes(path);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // An entry whose attributes cannot be read is passed over without raising
                        // the skipped count.
                        continue;
                    }

                    if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
                    {
                        continue;
                    }

                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        if (depth >= 64 || !CleanupFileRules.AllowsChildDirectory(location, path))
                        {
                            continue;
                        }

                        // A child directory is opened read-only and entered only if it checks out
                        // as a plain directory; otherwise it counts as skipped.
                        using var descendant = CleanupFileAccess.OpenDirectory(path, writable: false);
                        if (CleanupFileAccess.IsPlainDirectory(descendant))
                        {
                            ScanDirectory(location, path, now, review, files, countedPaths, ref measuredBytes,
                                ref skippedLocations, token, depth + 1);
                        }
                        else
                        {
                            skippedLocations++;
                        }
                        continue;
                    }

                    // In review mode, file sizes are summed without rule, age or stamp checks, and
                    // no file is selected.
                    if (review)
                    {
                        if (!countedPaths.Contains(path))
                        {
                            try
                            {
                                measuredBytes += new FileInfo(path).Length;
                            }
                            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                            {
                            }
                        }
                        continue;
                    }

                    if (!CleanupFileRules.AllowsFile(location, path) || countedPaths.Contains(path))
                    {
                        continue;
                    }

                    // The stamp is read from the open handle; only a file with a readable stamp
                    // that is old enough is selected and claimed in countedPaths.
                    using var handle = CleanupFileAccess.OpenFile(path);
                    if (CleanupFileAccess.TryReadStamp(handle, out var file, requireEmpty: false) &&
                        IsOldEnough(location, file, now))
                    {
                        countedPaths.Add(path);
                        files.Add(new CleanupFile(path, file, location));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An entry that disappeared during enumeration is not counted. Any other I/O or
                // access error adds one skipped location and ends the walk of this directory.
                if (exception is not FileNotFoundException and not DirectoryNotFoundException)
                {
                    skippedLocations++;
                }
            }
        }

        /// <summary>
        /// Custom items are handled first, then the built-in groups. Both loops stop once the token
        /// is cancelled or an item comes back Cancelled.
        /// </summary>
        private CleanupResult Execute(CleanupScan scan, CleanupPlan plan, CleanupMode mode,
            IProgress<CleanupProgress>? progress, CancellationToken token)
        {
            var total = plan.Count;
            if (token.IsCancellationRequested)
            {
                // Cancelled before start: nothing is handled, and the whole plan is reported as
                // remaining.
                return CancelledBeforeStart();
            }

            var roots = ResolveRoots();
            var scannedVolume = scan.Volume ?? string.Empty;
            var approvedLocations = Array.Empty<CleanupLocation>();
            // Built-in locations are approved only when the profile still resolves to the volume
            // that was scanned. Otherwise approvedLocations stays empty and every built-in file
            // ends Unavailable.
            if (plan.Groups.Count > 0 && roots is not null && string.Equals(roots.Volume, scannedVolume, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Rediscovery means a planned location that no longer matches a rule cannot be
                    // acted on.
                    approvedLocations = CleanupCatalog.Discover(roots, token).ToArray();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return CancelledBeforeStart();
                }
            }

            var locationsByCategory = approvedLocations.ToLookup(location => location.Rule.Category);
            var browserProcesses = RunningBrowserProcesses(approvedLocations);
            // Free space is read up front for each custom item's volume and, when built-in
            // locations were approved, for the scanned volume; duplicate drives collapse
            // case-insensitively.
            var watchedDrives = plan.CustomItems.Select(item => item.Volume)
                .Concat(approvedLocations.Length != 0 ? new[] { scannedVolume } : Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(drive => drive, drive => ReadFreeSpace(drive), StringComparer.OrdinalIgnoreCase);

            CleanupResult CancelledBeforeStart() => new(mode, Array.Empty<string>(), Array.Empty<string>(),
                0, Array.Empty<CleanupVolumeChange>(), Array.Empty<CleanupIssue>(), total, true, plan.CustomItems.Count > 0);
            var processed = new List<string>();
            var affected = new List<string>();
            var issues = new List<CleanupIssue>();
            var processedBytes = 0L;
            var handled = 0;
            var cancelled = false;

            // Each handled item passes through here exactly once. Any outcome other than Processed
            // becomes an issue, and a Cancelled outcome sets the flag that stops both loops.
            void Record(string path, CleanupOutcome outcome, long bytes, bool changedDisk)
            {
                if (outcome == CleanupOutcome.Processed)
                {
                    processed.Add(path);
                }
                else
                {
                    issues.Add(new CleanupIssue(path, outcome));
                }

                if (changedDisk)
                {
                    affected.Add(path);
                }

                processedBytes += bytes;
                handled++;
                cancelled = outcome == CleanupOutcome.Cancelled;
                if (handled % FileCheckInterval == 0 || handled == total || cancelled)
                {
                    progress?.Report(new CleanupProgress(handled, total));
                }
            }

            // The recycler exists only in RecycleBin mode and lives for the whole run, so its
            // cached Recycle Bin item is reused across files.
            using var recycler = mode == CleanupMode.RecycleBin ? new WindowsCleanupRecycler() : null;
            foreach (var item in plan.CustomItems)
            {
                if (token.IsCancellationRequested || cancelled)
                {
                    break;
                }

                // A custom item is removed only if the store still accepts its path; otherwise it
                // is Unavailable with zero bytes.
                var removal = CustomList.CanSave(item.Path)
                    ? CustomCleanupTarget.Remove(item, mode, recycler, token)
                    : new CustomCleanupRemoval(CleanupOutcome.Unavailable, 0, false);
                Record(item.Path, removal.Outcome, removal.Bytes, removal.Affected);
            }

            foreach (var group in plan.Groups)
            {
                // Only non-review locations of the group's category are kept, keyed by directory;
                // a file whose directory is not among them stays Unavailable.
                var locations = locationsByCategory[group.Rule.Category]
                    .Where(location => !location.Rule.ReviewOnly && !location.ReviewOnly)
                    .ToDictionary(location => location.Directory, StringComparer.OrdinalIgnoreCase);
                foreach (var selected in group.Files)
                {
                    if (token.IsCancellationRequested || cancelled)
                    {
                        break;
                    }

                    var outcome = CleanupOutcome.Unavailable;
                    if (locations.TryGetValue(selected.Location.Directory, out var approved))
                    {
                        // Running applications are checked again at removal time, and a match
                        // gives InUse without opening the file.
                        outcome = IsApplicationRunning(approved, browserProcesses)
                            ? CleanupOutcome.InUse
                            : ProcessFile(scannedVolume, approved, selected, mode, recycler);
                    }

                    var changedDisk = outcome == CleanupOutcome.Processed;
                    // A built-in file adds its scanned size only when it was processed.
                    Record(selected.Path, outcome, changedDisk ? selected.Bytes : 0, changedDisk);
                }

                if (token.IsCancellationRequested || cancelled)
                {
                    break;
                }
            }

            var changes = new List<CleanupVolumeChange>();
            foreach (var (volume, before) in watchedDrives)
            {
                // Volumes whose free space could not be read before or after are left out. For
                // example, 10 GB free before and 12 GB after records +2 GB.
                if (before is null)
                {
                    continue;
                }

                var after = ReadFreeSpace(volume);
                if (after is { } freeBytes)
                {
                    changes.Add(new CleanupVolumeChange(volume, freeBytes - before.Value));
                }
            }

            // Items never reached count as remaining, and the result is marked incomplete when
            // cancelled or when any remain; for example, total 30 with 24 handled leaves 6.
            var remaining = total - handled;
            return new CleanupResult(mode, processed, affected, processedBytes, changes, issues,
                remaining, cancelled || remaining > 0, plan.CustomItems.Count > 0);
        }

        /// <summary>
        /// Rechecks every scan-time condition immediately before removing the file.
        /// </summary>
        private CleanupOutcome ProcessFile(string volume, CleanupLocation location, CleanupFile file,
            CleanupMode mode, WindowsCleanupRecycler? recycler)
        {
            if (!CleanupFileRules.AllowsFile(location, file.Path))
            {
                return CleanupOutcome.Unavailable;
            }

            // The parent directory is leased for the duration of the removal; if that fails, the
            // lease outcome is returned as is.
            using var directory = CleanupDirectoryLease.TryOpen(volume, Path.GetDirectoryName(file.Path), out var directoryOutcome);
            if (directory is null)
            {
                return directoryOutcome;
            }

            using var handle = CleanupFileAccess.OpenFile(file.Path, mode);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                // Win32 errors 2 and 3 (file or path not found) mean the file changed; 32 and 33
                // (sharing or lock violation) mean it is in use; anything else is Unavailable.
                return error is 2 or 3 ? CleanupOutcome.Changed : error is 32 or 33 ? CleanupOutcome.InUse : CleanupOutcome.Unavailable;
            }

            // The stamp must equal the scanned one exactly and still be old enough by the current
            // clock; otherwise the file counts as changed.
            if (!CleanupFileAccess.TryReadStamp(handle, out var fresh, requireEmpty: false) || fresh != file.Stamp ||
                !IsOldEnough(location, fresh, _clock.GetUtcNow().UtcDateTime))
            {
                return CleanupOutcome.Changed;
            }

            if (recycler is not null)
            {
                // The callback reopens the file and compares its stamp with the one just read, so
                // a file modified during the shell setup is left in place.
                return recycler.Recycle(file.Path, () =>
                {
                    using var current = CleanupFileAccess.OpenFile(file.Path);
                    return CleanupFileAccess.TryReadStamp(current, out var latest, requireEmpty: false) && latest == fresh;
                });
            }

            // Permanent mode marks the open handle delete-on-close; disposing it performs the
            // deletion, which is then verified by checking that the path is gone.
            if (!CleanupFileAccess.DeleteOnClose(handle))
            {
                return CleanupOutcome.Failed;
            }

            handle.Dispose();
            return CleanupFileAccess.IsMissing(file.Path) ? CleanupOutcome.Processed : CleanupOutcome.Changed;
        }

        /// <summary>
        /// Accepts only a fully qualified profile below a drive-letter root on a ready, fixed NTFS
        /// drive. Local and roaming become null unless they equal their canonical AppData paths.
        /// </summary>
        private CleanupRoots? ResolveRoots()
        {
            if (!Path.IsPathFullyQualified(_profileDirectory))
            {
                return null;
            }

            try
            {
                var profile = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_profileDirectory));
                var root = Path.GetPathRoot(profile);
                // For example, "C:\Users\a" has root "C:\" of length 3 and passes; a UNC root, or
                // a profile equal to its root, gives null.
                if (root is null || root.Length != 3 || root[1] != ':' || profile.Length <= root.Length)
                {
                    return null;
                }

                var drive = new DriveInfo(root);
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed ||
                    !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var local = StandardDirectory(profile, "Local", _localDirectory);
                var roaming = StandardDirectory(profile, "Roaming", _roamingDirectory);
                return new CleanupRoots(profile, local, roaming, root);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns profile\AppData\name only when the actual path resolves to it, compared
        /// case-insensitively; for example, Local redirected to D:\Data gives null.
        /// </summary>
        private static string? StandardDirectory(string profile, string name, string actual)
        {
            if (!Path.IsPathFullyQualified(actual))
            {
                return null;
            }

            var canonical = Path.Combine(profile, "AppData", name);
            return string.Equals(canonical, Path.TrimEndingDirectorySeparator(Path.GetFullPath(actual)), StringComparison.OrdinalIgnoreCase)
                ? canonical
                : null;
        }

        private HashSet<string> RunningBrowserProcesses(IEnumerable<CleanupLocation> locations)
        {
            // Application names from all locations are deduplicated case-insensitively, then
            // filtered through the injected process check.
            return locations.SelectMany(location => location.Applications ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(_isProcessRunning)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsProcessRunning(string name)
        {
            // Each Process object is disposed right away, because only the count of matches is
            // used.
            var processes = Process.GetProcessesByName(name);
            foreach (var process in processes)
            {
                process.Dispose();
            }

            return processes.Length > 0;
        }

        private static bool IsApplicationRunning(CleanupLocation location, HashSet<string> browserProcesses)
        {
            return location.Applications is { } applications && applications.Any(browserProcesses.Contains);
        }

        private static bool IsOldEnough(CleanupLocation location, CleanupFileStamp file, DateTime now)
        {
            var days = CleanupFileRules.RetentionDays(location);
            // A retention of zero accepts any age. Otherwise the later of creation and
            // modification time must be at least that many days old; with 7 days, a file modified
            // 6 days ago is kept even if it was created long before.
            return days == 0 || Math.Max(file.Created, file.Modified) <= now.AddDays(-days).ToFileTimeUtc();
        }

        private static long? ReadFreeSpace(string volume)
        {
            // An empty volume, as for a scan without roots, gives no reading.
            if (volume.Length == 0)
            {
                return null;
            }

            try
            {
                return new DriveInfo(volume).AvailableFreeSpace;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
