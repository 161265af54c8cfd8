/*
 * Builds a size tree for one file or one directory tree and returns it as an immutable
 * FileSystemNode inside a ScanResult, with counters, read issues and timing. ScanAsync runs
 * ScanInternal on the thread pool. ScanInternal picks a file-root or directory-root path. For a
 * directory, ScanDirectory recurses either through a native backup-read listing
 * (TryScanNativeDirectory) or through managed enumeration (ScanSubDirectories then ScanFiles). All
 * levels share one ScanState for counters, visited canonical paths, hard-link identities, issues
 * and throttled progress reports. MutableNode holds the tree during the scan, pushes file sizes up
 * to its ancestors and caches immutable snapshots until a change invalidates them.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using DiskLens.Core.Models;
using DiskLens.Core.Policies;

namespace DiskLens.Core.Scanning;

public sealed class DirectoryScanner
{
    /// <summary>
    /// Lower bound on the time between two throttled progress reports, measured by ScanState's
    /// stopwatch; it applies even when the per-update interval is already reached.
    /// </summary>
    private const int MinimumProgressReportIntervalMilliseconds = 100;
    /// <summary>
    /// Decides the protected-location flag and the starting risk tags for each node; it is called
    /// once per node created, except for skipped directories and error nodes.
    /// </summary>
    private readonly ILocationPolicy _locationPolicy;
    /// <summary>
    /// Supplies allocated size, logical size, an optional identity and estimation info for each
    /// file; the identity drives the hard-link accounting in CreateFileNode.
    /// </summary>
    private readonly IFileStorageReader _fileStorageReader;

    /// <summary>
    /// Uses WindowsLocationPolicy, and through the other constructor's null default, a
    /// WindowsFileStorageReader.
    /// </summary>
    public DirectoryScanner()
        : this(new WindowsLocationPolicy())
    {
    }

    /// <summary>
    /// A null storage reader is replaced by a WindowsFileStorageReader, so _fileStorageReader is
    /// never null after construction.
    /// </summary>
    public DirectoryScanner(ILocationPolicy locationPolicy, IFileStorageReader? fileStorageReader = null)
    {
        _locationPolicy = locationPolicy;
        _fileStorageReader = fileStorageReader ?? new WindowsFileStorageReader();
    }

    /// <summary>
    /// The returned task runs the whole scan on the thread pool and completes with the final tree.
    /// Intermediate results only arrive through progress.
    /// </summary>
    public Task<ScanResult> ScanAsync(
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checking before Task.Run makes an already-cancelled token throw straight from this call
        // rather than only through the returned task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => ScanInternal(options, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Either scans a single file root and returns early, or scans a directory root. Each branch
    /// ends by reporting a final snapshot, checking cancellation once more, and copying ScanState
    /// counters into the result.
    /// </summary>
    private ScanResult ScanInternal(
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The scope lives until the method returns, so every read below, including the recursive
        // ones, runs inside it. Its IsEnabled and FailureCode are copied into both result shapes.
        using var backupPrivilegeScope = WindowsBackupPrivilegeScope.TryEnable();

        WindowsBackupDirectoryEntry? backupMetadata = null;
        var backupMetadataErrorCode = 0;
        // The root's metadata is read through the backup reader only on Windows and only when
        // reparse points are not followed. Otherwise backupMetadata stays null and the managed
        // FileInfo/DirectoryInfo calls decide everything below.
        if (OperatingSystem.IsWindows() && !options.FollowReparsePoints)
        {
            _ = new WindowsBackupDirectoryReader().TryReadMetadata(
                options.RootPath,
                out backupMetadata,
                out backupMetadataErrorCode,
                cancellationToken);
        }

        // The root is treated as a file when metadata exists without the Directory flag. When
        // there is no metadata, File.Exists decides. A null metadata makes the first comparison
        // null == false, which is false, so the second clause applies.
        if (backupMetadata?.Attributes.HasFlag(FileAttributes.Directory) == false
            || (backupMetadata is null && File.Exists(options.RootPath)))
        {
            // The file-root branch times itself separately, since it returns before the directory
            // stopwatch starts.
            var stopwatch = Stopwatch.StartNew();
            var fileInfo = new FileInfo(options.RootPath);
            // A file root is skipped only when reparse points are not followed, it carries the
            // ReparsePoint attribute, and the classifier agrees. The classifier looks at the
            // FileInfo when there is no metadata and at the reparse tag when there is.
            var skippedFile = !options.FollowReparsePoints
                && (backupMetadata?.Attributes ?? fileInfo.Attributes).HasFlag(FileAttributes.ReparsePoint)
                && (backupMetadata is null
                    ? WindowsReparsePointClassifier.ShouldSkipFile(fileInfo)
                    : WindowsReparsePointClassifier.ShouldSkipReparseTag(backupMetadata.ReparseTag));
            // Four shapes: with or without backup metadata, each skipped or read. A read file gets
            // a fresh identity set because a lone file cannot share a hard link with anything else
            // in this scan.
            var root = backupMetadata is null
                ? skippedFile
                    ? CreateSkippedFileNode(fileInfo, null)
                    : CreateFileNode(fileInfo, null, new HashSet<string>(StringComparer.Ordinal))
                : skippedFile
                    ? CreateSkippedFileNode(fileInfo.FullName, backupMetadata, null)
                    : CreateFileNode(
                        fileInfo.FullName,
                        backupMetadata.Name,
                        fileInfo.Extension,
                        backupMetadata.Attributes,
                        _fileStorageReader.Read(
                            fileInfo.FullName,
                            backupMetadata.LogicalSizeBytes,
                            backupMetadata.Attributes,
                            backupMetadata.ReparseTag),
                        backupMetadata.CreatedAt,
                        backupMetadata.ModifiedAt,
                        null,
                        new HashSet<string>(StringComparer.Ordinal));
            // ScanState is created only after the root node exists because it keeps the root for
            // snapshots.
            var state = new ScanState(
                options.ProgressReportInterval,
                options.TreeSnapshotIntervalMilliseconds,
                options.IncludeIntermediateTreeSnapshots,
                root);

            if (!skippedFile)
            {
                // A read file root counts as one file, and its sizes become the totals. A skipped
                // root counts only as a skipped reparse point, so FilesScanned stays 0.
                state.FilesScanned = 1;
                state.BytesDiscovered = root.SizeBytes;
                state.LogicalBytesDiscovered = root.LogicalSizeBytes;
                state.EstimatedStorageItemCount = (root.StorageInfo?.IsEstimated ?? false) ? 1 : 0;
            }
            else
            {
                state.SkippedReparsePointCount++;
            }

            // CurrentPath must be set before CreateSnapshot, which passes it on with a
            // null-forgiving operator.
            state.CurrentPath = fileInfo.FullName;
            if (progress is not null)
            {
                // The first report carries the live root snapshot. The second one, below, is the
                // final report with the same immutable root attached through a with-expression,
                // which avoids building it twice.
                progress.Report(state.CreateSnapshot(includeRoot: true));
            }

            var immutableRoot = root.ToImmutable();
            stopwatch.Stop();

            if (progress is not null)
            {
                progress.Report(state.CreateSnapshot(includeRoot: false) with { Root = immutableRoot });
            }

            // The check runs after the work, so a cancellation that arrives during the scan still
            // throws instead of returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();
            return new ScanResult(
                immutableRoot,
                state.FilesScanned,
                state.DirectoriesScanned,
                state.BytesDiscovered,
                stopwatch.Elapsed)
            {
                SkippedReparsePointCount = state.SkippedReparsePointCount,
                LogicalBytesDiscovered = state.LogicalBytesDiscovered,
                EstimatedStorageItemCount = state.EstimatedStorageItemCount,
                BackupReadEnabled = backupPrivilegeScope.IsEnabled,
                BackupReadFailureCode = backupPrivilegeScope.FailureCode
            };
        }

        // With no metadata and no directory on disk, the root is reported as missing. The
        // exception is an UnauthorizedAccessException instead when the earlier metadata read
        // failed with either of the two error codes tested next.
        if (backupMetadata is null && !Directory.Exists(options.RootPath))
        {
            var authorizationFailure = backupMetadataErrorCode is 5 or 1314;
            if (authorizationFailure)
            {
                throw new UnauthorizedAccessException(
                    $"Access to scan root was denied (Windows error {backupMetadataErrorCode}): {options.RootPath}");
            }

            throw new DirectoryNotFoundException($"Could not find scan root: {options.RootPath}");
        }

        // The root directory node starts at size 0 and grows as AddSize pushes file sizes up from
        // below.
        var rootDirectory = new DirectoryInfo(options.RootPath);
        var rootNode = backupMetadata is null
            ? CreateDirectoryNode(rootDirectory, null)
            : CreateDirectoryNode(rootDirectory.FullName, backupMetadata, null);
        var scanState = new ScanState(
            options.ProgressReportInterval,
            options.TreeSnapshotIntervalMilliseconds,
            options.IncludeIntermediateTreeSnapshots,
            rootNode);

        // The directory stopwatch starts after the root node is built, so the reported elapsed
        // time covers the walk and the final snapshot.
        var directoryStopwatch = Stopwatch.StartNew();
        if (progress is not null)
        {
            progress.Report(scanState.CreateSnapshot(includeRoot: true));
        }

        // A root that is itself a reparse point is tagged and left unscanned unless
        // FollowReparsePoints is set. It then stays an empty node with DirectoriesScanned at 0.
        var rootAttributes = backupMetadata?.Attributes ?? rootDirectory.Attributes;
        if (!options.FollowReparsePoints && rootAttributes.HasFlag(FileAttributes.ReparsePoint))
        {
            rootNode.AddRiskTag("reparse-point");
            rootNode.AddRiskTag("skipped");
            scanState.SkippedReparsePointCount++;
        }
        else
        {
            var isRootReparsePoint = rootAttributes.HasFlag(FileAttributes.ReparsePoint);
            // A null parent canonical path makes the root's canonical path its own full path, or
            // its resolved final target when it is a followed link.
            var rootCanonicalPath = GetCanonicalDirectoryPath(rootDirectory, isRootReparsePoint, parentCanonicalPath: null);
            // The ancestor set is created here once and shared by the whole recursion.
            // ScanDirectory adds and removes entries, so the set always holds just the current
            // directory chain.
            ScanDirectory(
                rootDirectory,
                rootNode,
                rootCanonicalPath,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                scanState,
                options,
                progress,
                cancellationToken);
        }

        // Building the immutable tree fills every node's cached snapshot, so the final report and
        // the result share one tree.
        var immutableRootNode = rootNode.ToImmutable();
        directoryStopwatch.Stop();
        // Resetting CurrentPath to the root makes the final snapshot point at the scan root rather
        // than the last item visited.
        scanState.CurrentPath = options.RootPath;

        if (progress is not null)
        {
            progress.Report(scanState.CreateSnapshot(includeRoot: false) with { Root = immutableRootNode });
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new ScanResult(
            immutableRootNode,
            scanState.FilesScanned,
            scanState.DirectoriesScanned,
            scanState.BytesDiscovered,
            directoryStopwatch.Elapsed)
        {
            ScanIssueCount = scanState.ScanIssueCount,
            Issues = scanState.Issues,
            SkippedReparsePointCount = scanState.SkippedReparsePointCount,
            LogicalBytesDiscovered = scanState.LogicalBytesDiscovered,
            EstimatedStorageItemCount = scanState.EstimatedStorageItemCount,
            SkippedDuplicateTargetCount = scanState.SkippedDuplicateTargetCount,
            BackupReadEnabled = backupPrivilegeScope.IsEnabled,
            BackupReadFailureCode = backupPrivilegeScope.FailureCode
        };
    }

    /// <summary>
    /// Marks the directory in both path sets, counts it, then tries the native listing and falls
    /// back to managed enumeration when that listing cannot be read. The finally block removes the
    /// path from the ancestor set even on exceptions, so the set stays an exact ancestor chain
    /// during the recursion.
    /// </summary>
    private void ScanDirectory(
        DirectoryInfo directoryInfo,
        MutableNode current,
        string canonicalPath,
        HashSet<string> ancestorCanonicalPaths,
        ScanState state,
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Example: entering C:\a adds "C:\a" to both sets. After C:\a returns, the ancestor set no
        // longer has it, but the visited set keeps it for the rest of the scan, and that is what
        // separates cycles from duplicate targets.
        ancestorCanonicalPaths.Add(canonicalPath);
        state.VisitedCanonicalDirectoryPaths.Add(canonicalPath);

        try
        {
            state.DirectoriesScanned++;
            state.CurrentPath = directoryInfo.FullName;
            // Each directory counts as one progress update toward ScanState's report interval.
            state.ReportIfNeeded(progress);

            // The native listing is used only under the same conditions as the root metadata read.
            // A false return means it could not read this directory, and control falls through to
            // the managed path.
            if (!options.FollowReparsePoints && OperatingSystem.IsWindows())
            {
                if (TryScanNativeDirectory(
                        directoryInfo,
                        current,
                        canonicalPath,
                        ancestorCanonicalPaths,
                        state,
                        options,
                        progress,
                        cancellationToken))
                {
                    return;
                }
            }

            ScanSubDirectories(directoryInfo, current, canonicalPath, ancestorCanonicalPaths, state, options, progress, cancellationToken);
            ScanFiles(directoryInfo, current, state, options, progress, cancellationToken);
        }
        finally
        {
            ancestorCanonicalPaths.Remove(canonicalPath);
        }
    }

    /// <summary>
    /// Returns true when the directory was handled, either by listing it natively or by tagging it
    /// as a reparse point. Returns false only when the backup read fails with any other error code,
    /// so the caller can retry with managed enumeration. All directory entries are processed in a
    /// first pass and all file entries in a second. Child order does not matter because ToImmutable
    /// sorts children.
    /// </summary>
    private bool TryScanNativeDirectory(
        DirectoryInfo directoryInfo,
        MutableNode current,
        string canonicalPath,
        HashSet<string> ancestorCanonicalPaths,
        ScanState state,
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress,
        CancellationToken cancellationToken)
    {
        var backupReader = new WindowsBackupDirectoryReader();
        if (!backupReader.TryRead(directoryInfo.FullName, out var entries, out var errorCode, cancellationToken))
        {
            // The directory turned out to be a reparse point, so it is tagged and counted as
            // skipped. The increment ScanDirectory already made to DirectoriesScanned is undone.
            if (errorCode == WindowsBackupDirectoryReader.DirectoryIsReparsePointErrorCode)
            {
                current.AddRiskTag("reparse-point");
                current.AddRiskTag("skipped");
                state.SkippedReparsePointCount++;
                state.DirectoriesScanned--;
                return true;
            }

            return false;
        }

        // First pass: directories only. Each one becomes a node before any recursion, so a failure
        // while creating a child becomes an error node and does not stop its siblings.
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((entry.Attributes & FileAttributes.Directory) == 0)
            {
                continue;
            }

            var path = Path.Combine(directoryInfo.FullName, entry.Name);
            var isReparsePoint = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
            MutableNode child;
            try
            {
                child = CreateDirectoryNode(path, entry, current);
            }
            catch (Exception exception) when (IsRecoverableScanException(exception))
            {
                RecordEntryFailure(path, isDirectory: true, current, state, progress, exception);
                continue;
            }

            current.AddChild(child);
            // In this path a directory reparse point is always skipped without a classifier check
            // or target resolution, so it gets no canonical path and is never recorded as visited.
            if (isReparsePoint)
            {
                child.AddRiskTag("reparse-point");
                child.AddRiskTag("skipped");
                state.SkippedReparsePointCount++;
                state.CurrentPath = path;
                state.ReportIfNeeded(progress);
            }
            else
            {
                // A non-reparse child's canonical path is the parent's canonical path plus the
                // entry name, with no call to the file system.
                var childCanonicalPath = Path.Combine(canonicalPath, entry.Name);
                // A canonical path seen anywhere earlier in the scan is not walked again. It is
                // tagged as a duplicate target and left empty, which keeps the same target's bytes
                // from being counted twice.
                if (state.VisitedCanonicalDirectoryPaths.Contains(childCanonicalPath))
                {
                    child.AddRiskTag("skipped");
                    child.AddRiskTag("duplicate-target");
                    state.SkippedDuplicateTargetCount++;
                }
                else
                {
                    ScanDirectory(new DirectoryInfo(path), child, childCanonicalPath, ancestorCanonicalPaths, state, options, progress, cancellationToken);
                }
            }
        }

        // Second pass: files only, over the same entries. Reparse-point files are dropped without
        // a node when the classifier says to skip their tag. Other files are counted like ordinary
        // files.
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((entry.Attributes & FileAttributes.Directory) != 0)
            {
                continue;
            }

            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0
                && WindowsReparsePointClassifier.ShouldSkipReparseTag(entry.ReparseTag))
            {
                state.SkippedReparsePointCount++;
                state.ReportIfNeeded(progress);
                continue;
            }

            var path = Path.Combine(directoryInfo.FullName, entry.Name);
            MutableNode file;
            try
            {
                // The storage read sits inside the try, so an I/O or access failure on one file
                // becomes an error child instead of ending the directory.
                var storageInfo = _fileStorageReader.Read(path, entry.LogicalSizeBytes, entry.Attributes, entry.ReparseTag);
                file = CreateFileNode(
                path,
                entry.Name,
                Path.GetExtension(entry.Name),
                entry.Attributes,
                storageInfo,
                entry.CreatedAt,
                entry.ModifiedAt,
                current,
                state.AccountedFileIdentities);
            }
            catch (Exception exception) when (IsRecoverableScanException(exception))
            {
                RecordEntryFailure(path, isDirectory: false, current, state, progress, exception);
                continue;
            }

            current.AddChild(file);
            // AddSize adds the file's size to this directory and every ancestor up to the root.
            // Example: a 4096-byte file in root\a\b raises b, a and the root by 4096 each.
            current.AddSize(file.SizeBytes, file.LogicalSizeBytes);
            state.FilesScanned++;
            state.BytesDiscovered += file.SizeBytes;
            state.LogicalBytesDiscovered += file.LogicalSizeBytes;
            if (file.StorageInfo?.IsEstimated ?? false)
            {
                state.EstimatedStorageItemCount++;
            }
            state.CurrentPath = path;
            state.ReportIfNeeded(progress);
        }

        return true;
    }

    /// <summary>
    /// Managed listing of subdirectories. Creating the enumerable, getting the enumerator and each
    /// MoveNext are guarded separately because each step can throw. A failure at any of them
    /// records an enumeration issue on this directory and stops listing it, while children added so
    /// far are kept. The finally block disposes the enumerator in every case.
    /// </summary>
    private void ScanSubDirectories(
        DirectoryInfo directoryInfo,
        MutableNode current,
        string canonicalPath,
        HashSet<string> ancestorCanonicalPaths,
        ScanState state,
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress,
        CancellationToken cancellationToken)
    {
        IEnumerable<DirectoryInfo> subDirectories;
        try
        {
            subDirectories = directoryInfo.EnumerateDirectories();
        }
        catch (Exception exception) when (IsRecoverableScanException(exception))
        {
            RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
            return;
        }
        IEnumerator<DirectoryInfo> iterator;
        try
        {
            iterator = subDirectories.GetEnumerator();
        }
        catch (Exception exception) when (IsRecoverableScanException(exception))
        {
            RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
            return;
        }

        try
        {
            while (true)
            {
                DirectoryInfo subDirectory;
                bool hasSubDirectory;
                try
                {
                    // The cancellation check sits inside the try, but OperationCanceledException
                    // is not one of the recoverable types, so it passes the filter and ends the
                    // scan.
                    cancellationToken.ThrowIfCancellationRequested();
                    hasSubDirectory = iterator.MoveNext();
                    if (!hasSubDirectory)
                    {
                        break;
                    }

                    subDirectory = iterator.Current;
                }
                catch (Exception exception) when (IsRecoverableScanException(exception))
                {
                    RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
                    break;
                }

                bool isChildReparsePoint;
                bool canScan;
                string? childCanonicalPath;
                bool isCycle;
                bool isDuplicateTarget;
                MutableNode node;
                try
                {
                    // Example with FollowReparsePoints on and a junction root\a\link pointing to
                    // root\a: the link resolves to root\a's canonical path. That path is in the
                    // ancestor set, so isCycle is true. It is also in the visited set, so
                    // isDuplicateTarget is true as well, and the skipped node gets both tags.
                    isChildReparsePoint = subDirectory.Attributes.HasFlag(FileAttributes.ReparsePoint);
                    canScan = options.FollowReparsePoints || !isChildReparsePoint;
                    // Children that will not be scanned get no canonical path, so neither cycle
                    // nor duplicate checks run for them.
                    childCanonicalPath = canScan
                        ? GetCanonicalDirectoryPath(subDirectory, isChildReparsePoint, canonicalPath)
                        : null;
                    isCycle = canScan && isChildReparsePoint && childCanonicalPath is not null
                        && ancestorCanonicalPaths.Contains(childCanonicalPath);
                    isDuplicateTarget = canScan && childCanonicalPath is not null
                        && state.VisitedCanonicalDirectoryPaths.Contains(childCanonicalPath);
                    // Any child that is not walked gets a skipped node with no location-policy
                    // assessment. Scanned children get a normal directory node.
                    node = canScan && !isCycle && !isDuplicateTarget
                        ? CreateDirectoryNode(subDirectory, current)
                        : CreateSkippedDirectoryNode(subDirectory, current, isCycle, isDuplicateTarget, isChildReparsePoint);
                }
                catch (Exception exception) when (IsRecoverableScanException(exception))
                {
                    RecordEntryFailure(subDirectory.FullName, isDirectory: true, current, state, progress, exception);
                    continue;
                }

                current.AddChild(node);
                if (!canScan || isCycle || isDuplicateTarget)
                {
                    // A cycle or an unscannable child always counts as a skipped reparse point. A
                    // duplicate target counts as one only when the node itself carries the
                    // ReparsePoint attribute.
                    if (!canScan || isCycle || node.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        state.SkippedReparsePointCount++;
                    }
                    // Cycles are also duplicates, because ancestors are always in the visited set.
                    // Excluding them here keeps each skipped child in one counter only.
                    if (isDuplicateTarget && !isCycle)
                    {
                        state.SkippedDuplicateTargetCount++;
                    }

                    state.CurrentPath = subDirectory.FullName;
                    state.ReportIfNeeded(progress);
                }
                else
                {
                    // Reporting before the recursion lets the progress count include this child
                    // even if its subtree is large.
                    state.ReportIfNeeded(progress);
                    ScanDirectory(subDirectory, node, childCanonicalPath!, ancestorCanonicalPaths, state, options, progress, cancellationToken);
                }
            }
        }
        finally
        {
            // An exception from Dispose is recorded like any other enumeration failure rather than
            // replacing an exception already leaving the try block.
            try
            {
                iterator.Dispose();
            }
            catch (Exception exception) when (IsRecoverableScanException(exception))
            {
                RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
            }
        }
    }

    /// <summary>
    /// Managed listing of files, with the same guarded stages as ScanSubDirectories. Each file is
    /// either dropped as a skipped reparse point, turned into a node whose size goes up to all
    /// ancestors, or turned into an error child when reading its information fails.
    /// </summary>
    private void ScanFiles(
        DirectoryInfo directoryInfo,
        MutableNode current,
        ScanState state,
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress,
        CancellationToken cancellationToken)
    {
        IEnumerable<FileInfo> files;
        try
        {
            files = directoryInfo.EnumerateFiles();
        }
        catch (Exception exception) when (IsRecoverableScanException(exception))
        {
            RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
            return;
        }
        IEnumerator<FileInfo> iterator;
        try
        {
            iterator = files.GetEnumerator();
        }
        catch (Exception exception) when (IsRecoverableScanException(exception))
        {
            RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
            return;
        }

        try
        {
            while (true)
            {
                FileInfo file;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!iterator.MoveNext())
                    {
                        break;
                    }

                    file = iterator.Current;
                }
                catch (Exception exception) when (IsRecoverableScanException(exception))
                {
                    RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
                    break;
                }

                MutableNode fileNode;
                try
                {
                    // Reading file.Attributes is inside the try because it can hit the file
                    // system, and a failure becomes an error node for that file.
                    if (!options.FollowReparsePoints
                        && file.Attributes.HasFlag(FileAttributes.ReparsePoint)
                        && WindowsReparsePointClassifier.ShouldSkipFile(file))
                    {
                        state.SkippedReparsePointCount++;
                        state.ReportIfNeeded(progress);
                        continue;
                    }

                    // The shared identity set from ScanState is passed in, so hard links are
                    // detected across the whole scan and not only within one directory.
                    fileNode = CreateFileNode(file, current, state.AccountedFileIdentities);
                }
                catch (Exception exception) when (IsRecoverableScanException(exception))
                {
                    RecordEntryFailure(file.FullName, isDirectory: false, current, state, progress, exception);
                    continue;
                }
                current.AddChild(fileNode);
                current.AddSize(fileNode.SizeBytes, fileNode.LogicalSizeBytes);
                state.FilesScanned++;
                state.BytesDiscovered += fileNode.SizeBytes;
                state.LogicalBytesDiscovered += fileNode.LogicalSizeBytes;
                if (fileNode.StorageInfo?.IsEstimated ?? false)
                {
                    state.EstimatedStorageItemCount++;
                }
                state.CurrentPath = file.FullName;
                state.ReportIfNeeded(progress);
            }
        }
        finally
        {
            try
            {
                iterator.Dispose();
            }
            catch (Exception exception) when (IsRecoverableScanException(exception))
            {
                RecordEnumerationFailure(directoryInfo, current, state, progress, exception);
            }
        }
    }

    /// <summary>
    /// Records a failure to list a directory on that directory's own node rather than adding a
    /// child. The generic scan-error tag is added once, while each distinct message adds its own
    /// tag. Only the first issue per path is kept by RecordIssue.
    /// </summary>
    private static void RecordEnumerationFailure(
        DirectoryInfo directoryInfo,
        MutableNode current,
        ScanState state,
        IProgress<ScanProgressSnapshot>? progress,
        Exception exception)
    {
        current.AddRiskTag("scan-error");
        current.AddRiskTag("enumeration-error: " + exception.Message);
        state.RecordIssue(directoryInfo.FullName, isDirectory: true, operation: "枚举目录", exception);
        state.CurrentPath = directoryInfo.FullName;
        state.ReportIfNeeded(progress);
    }

    /// <summary>
    /// Adds an error child for an entry that could not be read, so the entry still appears in the
    /// tree with size 0.
    /// </summary>
    private static void RecordEntryFailure(
        string path,
        bool isDirectory,
        MutableNode current,
        ScanState state,
        IProgress<ScanProgressSnapshot>? progress,
        Exception exception) => RecordUnreadItem(path, isDirectory, current, state, progress, exception);

    private static void RecordUnreadItem(
        string path,
        bool isDirectory,
        MutableNode current,
        ScanState state,
        IProgress<ScanProgressSnapshot>? progress,
        Exception exception)
    {
        current.AddChild(CreateErrorNode(path, exception.Message, isDirectory, current));
        // The operation label differs for directories and files. The issue is keyed by path, so
        // repeated failures on one path produce one issue.
        state.RecordIssue(path, isDirectory, isDirectory ? "读取目录信息" : "读取文件信息", exception);
        state.CurrentPath = path;
        state.ReportIfNeeded(progress);
    }

    /// <summary>
    /// Directory nodes start at size 0. Their sizes come only from AddSize calls made as files
    /// below them are counted. The times are read only when the directory exists and stay null
    /// otherwise.
    /// </summary>
    private MutableNode CreateDirectoryNode(DirectoryInfo directoryInfo, MutableNode? parent)
    {
        var assessment = _locationPolicy.AssessPath(directoryInfo.FullName, isDirectory: true, attributes: directoryInfo.Attributes);
        return new MutableNode(
            parent,
            directoryInfo.FullName,
            GetDisplayName(directoryInfo),
            extension: string.Empty,
            sizeBytes: 0,
            attributes: directoryInfo.Attributes,
            createdAt: directoryInfo.Exists ? new DateTimeOffset(directoryInfo.CreationTimeUtc) : null,
            modifiedAt: directoryInfo.Exists ? new DateTimeOffset(directoryInfo.LastWriteTimeUtc) : null,
            isDirectory: true,
            isProtectedLocation: assessment.IsProtectedLocation,
            riskTags: assessment.RiskTags.ToList());
    }

    /// <summary>
    /// Same as the DirectoryInfo overload, but all values come from a backup-read entry, so no
    /// extra file-system calls are made.
    /// </summary>
    private MutableNode CreateDirectoryNode(string path, WindowsBackupDirectoryEntry entry, MutableNode? parent)
    {
        var assessment = _locationPolicy.AssessPath(path, isDirectory: true, attributes: entry.Attributes);
        return new MutableNode(
            parent,
            path,
            entry.Name,
            extension: string.Empty,
            sizeBytes: 0,
            attributes: entry.Attributes,
            createdAt: entry.CreatedAt,
            modifiedAt: entry.ModifiedAt,
            isDirectory: true,
            isProtectedLocation: assessment.IsProtectedLocation,
            riskTags: assessment.RiskTags.ToList());
    }

    /// <summary>
    /// Reads storage, attributes and UTC times through FileInfo, then builds the node through the
    /// shared overload.
    /// </summary>
    private MutableNode CreateFileNode(FileInfo fileInfo, MutableNode? parent, HashSet<string> accountedFileIdentities)
    {
        var attributes = fileInfo.Attributes;
        var storageInfo = _fileStorageReader.Read(fileInfo);
        var createdAt = new DateTimeOffset(fileInfo.CreationTimeUtc);
        var modifiedAt = new DateTimeOffset(fileInfo.LastWriteTimeUtc);
        return CreateFileNode(
            fileInfo.FullName,
            fileInfo.Name,
            fileInfo.Extension,
            attributes,
            storageInfo,
            createdAt,
            modifiedAt,
            parent,
            accountedFileIdentities);
    }

    /// <summary>
    /// Applies the location policy and hard-link accounting, then adds estimation tags. The node's
    /// allocated size is 0 for every repeat of an identity, while its logical size is always kept.
    /// </summary>
    private MutableNode CreateFileNode(
        string path,
        string name,
        string extension,
        FileAttributes attributes,
        FileStorageInfo storageInfo,
        DateTimeOffset? createdAt,
        DateTimeOffset? modifiedAt,
        MutableNode? parent,
        HashSet<string> accountedFileIdentities)
    {
        var assessment = _locationPolicy.AssessPath(path, isDirectory: false, attributes: attributes);
        // Example: two hard links to one file with 4096 allocated bytes. The first adds its
        // identity and keeps 4096. The second finds the identity already present and gets size 0
        // plus the hard-link-shared tag, so the directory totals count the bytes once. A null
        // identity never counts as a duplicate.
        var isDuplicateIdentity = storageInfo.Identity is not null && !accountedFileIdentities.Add(storageInfo.Identity);
        var riskTags = assessment.RiskTags.ToList();
        if (isDuplicateIdentity)
        {
            riskTags.Add("hard-link-shared");
        }
        // The reason tag is added only when the reader gives a non-blank reason.
        if (storageInfo.IsEstimated)
        {
            riskTags.Add("storage-size-estimated");
            if (!string.IsNullOrWhiteSpace(storageInfo.EstimationReason))
            {
                riskTags.Add("storage-estimate: " + storageInfo.EstimationReason);
            }
        }

        return new MutableNode(
            parent,
            path,
            name,
            extension: extension,
            sizeBytes: isDuplicateIdentity ? 0 : storageInfo.AllocatedBytes,
            attributes: attributes,
            createdAt: createdAt,
            modifiedAt: modifiedAt,
            isDirectory: false,
            isProtectedLocation: assessment.IsProtectedLocation,
            riskTags: riskTags,
            logicalSizeBytes: storageInfo.LogicalSizeBytes,
            storageInfo: storageInfo);
    }

    /// <summary>
    /// Builds an empty directory node for a child that will not be walked. The skipped tag is
    /// always present, and the other tags follow the flags. No policy is applied, so the node is
    /// never marked as a protected location.
    /// </summary>
    private static MutableNode CreateSkippedDirectoryNode(
        DirectoryInfo directoryInfo,
        MutableNode? parent,
        bool isReparseCycle = false,
        bool isDuplicateTarget = false,
        bool isReparsePoint = true)
    {
        var riskTags = new List<string> { "skipped" };
        if (isReparsePoint)
        {
            riskTags.Add("reparse-point");
        }
        if (isReparseCycle)
        {
            riskTags.Add("reparse-cycle");
        }
        if (isDuplicateTarget)
        {
            riskTags.Add("duplicate-target");
        }

        return new MutableNode(
            parent,
            directoryInfo.FullName,
            GetDisplayName(directoryInfo),
            extension: string.Empty,
            sizeBytes: 0,
            attributes: directoryInfo.Attributes,
            createdAt: directoryInfo.Exists ? new DateTimeOffset(directoryInfo.CreationTimeUtc) : null,
            modifiedAt: directoryInfo.Exists ? new DateTimeOffset(directoryInfo.LastWriteTimeUtc) : null,
            isDirectory: true,
            isProtectedLocation: false,
            riskTags: riskTags);
    }

    private MutableNode CreateSkippedFileNode(FileInfo fileInfo, MutableNode? parent)
    {
        var assessment = _locationPolicy.AssessPath(fileInfo.FullName, isDirectory: false, attributes: fileInfo.Attributes);
        // Distinct drops a reparse-point or skipped tag the policy already returned, ignoring
        // case.
        var riskTags = assessment.RiskTags.Concat(["reparse-point", "skipped"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return new MutableNode(
            parent,
            fileInfo.FullName,
            fileInfo.Name,
            fileInfo.Extension,
            sizeBytes: 0,
            attributes: fileInfo.Attributes,
            createdAt: null,
            modifiedAt: null,
            isDirectory: false,
            isProtectedLocation: assessment.IsProtectedLocation,
            riskTags: riskTags);
    }

    /// <summary>
    /// Counterpart for a file root known from backup metadata. It takes its attributes and
    /// extension from the entry, and its times stay null like the other skipped-file overload.
    /// </summary>
    private MutableNode CreateSkippedFileNode(string path, WindowsBackupDirectoryEntry entry, MutableNode? parent)
    {
        var assessment = _locationPolicy.AssessPath(path, isDirectory: false, attributes: entry.Attributes);
        return new MutableNode(
            parent,
            path,
            entry.Name,
            Path.GetExtension(entry.Name),
            sizeBytes: 0,
            attributes: entry.Attributes,
            createdAt: null,
            modifiedAt: null,
            isDirectory: false,
            isProtectedLocation: assessment.IsProtectedLocation,
            riskTags: assessment.RiskTags.Concat(["reparse-point", "skipped"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// Error nodes have size 0, Normal attributes, no times, and tags made of the word error
    /// followed by the exception message.
    /// </summary>
    private static MutableNode CreateErrorNode(string path, string errorMessage, bool isDirectory, MutableNode? parent)
    {
        // Trailing separators are trimmed so a directory path yields its last segment. When the
        // name is still blank, as for a bare drive root, the trimmed path itself becomes the name.
        var normalizedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(normalizedPath);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = normalizedPath;
        }

        return new MutableNode(
            parent,
            path,
            name,
            extension: isDirectory ? string.Empty : Path.GetExtension(path),
            sizeBytes: 0,
            attributes: FileAttributes.Normal,
            createdAt: null,
            modifiedAt: null,
            isDirectory: isDirectory,
            isProtectedLocation: false,
            riskTags: ["error", errorMessage]);
    }

    /// <summary>
    /// Gives the path used for cycle and duplicate checks. A reparse point uses its final link
    /// target, and an ordinary directory extends its parent's canonical path. That way, everything
    /// under a followed link is keyed by where it really lives. Example: with link D:\l pointing to
    /// E:\t, the child D:\l\sub becomes E:\t\sub.
    /// </summary>
    private static string GetCanonicalDirectoryPath(
        DirectoryInfo directoryInfo,
        bool isReparsePoint,
        string? parentCanonicalPath)
    {
        string targetPath;
        if (isReparsePoint)
        {
            // When ResolveLinkTarget returns null, the directory's own full path is used instead.
            targetPath = directoryInfo.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? directoryInfo.FullName;
        }
        else
        {
            targetPath = parentCanonicalPath is null
                ? directoryInfo.FullName
                : Path.Combine(parentCanonicalPath, directoryInfo.Name);
        }

        var fullPath = Path.GetFullPath(targetPath);
        var root = Path.GetPathRoot(fullPath);
        // Trailing separators are trimmed except on a bare root. "C:\" has the same length as its
        // root and stays as it is, while "C:\a\" becomes "C:\a". This keeps set lookups
        // consistent.
        return root is null || fullPath.Length <= root.Length
            ? fullPath
            : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Only these three exception types are turned into issues or error nodes. Anything else,
    /// including OperationCanceledException, ends the scan.
    /// </summary>
    private static bool IsRecoverableScanException(Exception exception) =>
        exception is UnauthorizedAccessException or IOException or System.Security.SecurityException;

    /// <summary>
    /// Uses the directory's own name, and falls back to the root's full path when the name is
    /// blank.
    /// </summary>
    private static string GetDisplayName(DirectoryInfo directoryInfo)
    {
        if (!string.IsNullOrWhiteSpace(directoryInfo.Name))
        {
            return directoryInfo.Name;
        }

        return directoryInfo.Root.FullName;
    }

    /// <summary>
    /// Mutable state shared by every level of one scan: counters, the two deduplication sets, the
    /// issue map, and the progress throttle with its stopwatch.
    /// </summary>
    private sealed class ScanState
    {
        /// <summary>
        /// The constructor clamps these: the update interval is at least 1 and the tree snapshot
        /// interval is at least 0.
        /// </summary>
        private readonly int _progressReportInterval;
        private readonly int _treeSnapshotIntervalMilliseconds;
        private readonly bool _includeIntermediateTreeSnapshots;
        private readonly Stopwatch _snapshotStopwatch;
        private int _pendingUpdates;
        /// <summary>
        /// A value of -1 means no progress report or root snapshot has been made yet, so the first
        /// time check always passes.
        /// </summary>
        private long _lastProgressReportAtMilliseconds = -1;
        private long _lastRootSnapshotAtMilliseconds = -1;
        /// <summary>
        /// Issues are keyed by path, ignoring case, and TryAdd keeps only the first issue recorded
        /// for a path.
        /// </summary>
        private readonly Dictionary<string, ScanReadIssue> _issues = new(StringComparer.OrdinalIgnoreCase);

        public ScanState(
            int progressReportInterval,
            int treeSnapshotIntervalMilliseconds,
            bool includeIntermediateTreeSnapshots,
            MutableNode root)
        {
            _progressReportInterval = Math.Max(1, progressReportInterval);
            _treeSnapshotIntervalMilliseconds = Math.Max(0, treeSnapshotIntervalMilliseconds);
            _includeIntermediateTreeSnapshots = includeIntermediateTreeSnapshots;
            _snapshotStopwatch = Stopwatch.StartNew();
            Root = root;
        }

        public int FilesScanned { get; set; }
        public int DirectoriesScanned { get; set; }
        public long BytesDiscovered { get; set; }
        public long LogicalBytesDiscovered { get; set; }
        public int EstimatedStorageItemCount { get; set; }
        public int ScanIssueCount => _issues.Count;
        /// <summary>
        /// Each read builds a new array from the current issues.
        /// </summary>
        public IReadOnlyList<ScanReadIssue> Issues => _issues.Values.ToArray();
        public void RecordIssue(string path, bool isDirectory, string operation, Exception exception)
        {
            // Masking keeps the low 16 bits of HResult. For example, 0x80070020 & 0xffff is 0x20,
            // or 32.
            _issues.TryAdd(path, new ScanReadIssue(
                path,
                isDirectory,
                operation,
                exception.HResult & 0xffff,
                exception.Message));
        }
        /// <summary>
        /// Canonical directory paths compare without case, while file identities from the storage
        /// reader compare exactly.
        /// </summary>
        public HashSet<string> VisitedCanonicalDirectoryPaths { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AccountedFileIdentities { get; } = new(StringComparer.Ordinal);
        public int SkippedReparsePointCount { get; set; }
        public int SkippedDuplicateTargetCount { get; set; }
        public string? CurrentPath { get; set; }
        public MutableNode Root { get; }

        /// <summary>
        /// Counts one update and reports only when both gates pass: at least the configured number
        /// of updates, and at least the minimum time since the last report. Example with an
        /// interval of 50: calls 1 to 49 return early. Call 50 at 30 ms after the last report also
        /// returns and keeps its count. The next call after 100 ms reports and resets the count.
        /// </summary>
        public void ReportIfNeeded(IProgress<ScanProgressSnapshot>? progress)
        {
            _pendingUpdates++;
            if (_pendingUpdates < _progressReportInterval || progress is null)
            {
                return;
            }

            var now = _snapshotStopwatch.ElapsedMilliseconds;
            if (_lastProgressReportAtMilliseconds >= 0
                && now - _lastProgressReportAtMilliseconds < MinimumProgressReportIntervalMilliseconds)
            {
                return;
            }

            _pendingUpdates = 0;
            _lastProgressReportAtMilliseconds = now;
            // When intermediate snapshots are off, && skips ShouldIncludeRootSnapshot, so its
            // timer is left untouched.
            progress.Report(CreateSnapshot(_includeIntermediateTreeSnapshots && ShouldIncludeRootSnapshot()));
        }

        /// <summary>
        /// Building the root snapshot reuses cached subtrees, so only branches changed since the
        /// last snapshot are rebuilt.
        /// </summary>
        public ScanProgressSnapshot CreateSnapshot(bool includeRoot)
        {
            return new ScanProgressSnapshot(
                FilesScanned,
                DirectoriesScanned,
                BytesDiscovered,
                CurrentPath!,
                includeRoot ? Root.ToImmutable() : null)
            {
                LogicalBytesDiscovered = LogicalBytesDiscovered,
                EstimatedStorageItemCount = EstimatedStorageItemCount,
                SkippedDuplicateTargetCount = SkippedDuplicateTargetCount
            };
        }

        /// <summary>
        /// Limits how often the full tree goes into a progress report. A base interval of 0 or less
        /// allows it on every report. Otherwise, the interval from ScanProgressTuning, based on the
        /// base value and the number of entries visited, must have passed since the last included
        /// tree.
        /// </summary>
        private bool ShouldIncludeRootSnapshot()
        {
            if (_treeSnapshotIntervalMilliseconds <= 0)
            {
                return true;
            }

            var visitedEntryCount = FilesScanned + DirectoriesScanned;
            var interval = ScanProgressTuning.GetAdaptiveTreeSnapshotInterval(
                _treeSnapshotIntervalMilliseconds,
                visitedEntryCount);
            var now = _snapshotStopwatch.ElapsedMilliseconds;
            if (_lastRootSnapshotAtMilliseconds < 0 || now - _lastRootSnapshotAtMilliseconds >= interval)
            {
                _lastRootSnapshotAtMilliseconds = now;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Tree node used during the scan. Sizes can grow after creation through AddSize, which walks
    /// parents up to the root. ToImmutable caches its result, and any child, tag or size change
    /// clears the cache on this node and its cached ancestors.
    /// </summary>
    private sealed class MutableNode
    {
        private readonly List<string> _riskTags;
        private readonly List<MutableNode> _children = new();
        private FileSystemNode? _cachedSnapshot;

        /// <summary>
        /// The risk tag list is kept as given, so callers hand over a list the node alone will
        /// modify.
        /// </summary>
        public MutableNode(
            MutableNode? parent,
            string path,
            string name,
            string extension,
            long sizeBytes,
            FileAttributes attributes,
            DateTimeOffset? createdAt,
            DateTimeOffset? modifiedAt,
            bool isDirectory,
            bool isProtectedLocation,
            List<string> riskTags,
            long logicalSizeBytes = 0,
            FileStorageInfo? storageInfo = null)
        {
            Parent = parent;
            Path = path;
            Name = name;
            Extension = extension;
            SizeBytes = sizeBytes;
            LogicalSizeBytes = logicalSizeBytes;
            StorageInfo = storageInfo;
            Attributes = attributes;
            CreatedAt = createdAt;
            ModifiedAt = modifiedAt;
            IsDirectory = isDirectory;
            IsProtectedLocation = isProtectedLocation;
            _riskTags = riskTags;
        }

        public MutableNode? Parent { get; }
        public string Path { get; }
        public string Name { get; }
        public string Extension { get; }
        public long SizeBytes { get; private set; }
        public long LogicalSizeBytes { get; private set; }
        public FileStorageInfo? StorageInfo { get; }
        public FileAttributes Attributes { get; }
        public DateTimeOffset? CreatedAt { get; }
        public DateTimeOffset? ModifiedAt { get; }
        public bool IsDirectory { get; }
        public bool IsProtectedLocation { get; }
        /// <summary>
        /// Adding a child invalidates the snapshot here and upward. The child itself may not have a
        /// snapshot yet.
        /// </summary>
        public void AddChild(MutableNode child)
        {
            _children.Add(child);
            InvalidateSnapshot();
        }

        /// <summary>
        /// Duplicate tags are ignored by ordinal comparison, and only a real addition clears the
        /// snapshot.
        /// </summary>
        public void AddRiskTag(string riskTag)
        {
            if (_riskTags.Contains(riskTag, StringComparer.Ordinal))
            {
                return;
            }

            _riskTags.Add(riskTag);
            InvalidateSnapshot();
        }

        /// <summary>
        /// A zero change returns early so caches are not cleared for nothing. Otherwise the same
        /// change is applied to every ancestor through the recursive call.
        /// </summary>
        public void AddSize(long delta, long logicalDelta)
        {
            if (delta == 0 && logicalDelta == 0)
            {
                return;
            }

            SizeBytes += delta;
            LogicalSizeBytes += logicalDelta;
            InvalidateSnapshot();
            Parent?.AddSize(delta, logicalDelta);
        }

        public FileSystemNode ToImmutable()
        {
            if (_cachedSnapshot is not null)
            {
                return _cachedSnapshot;
            }

            // Children are ordered by size, largest first, then by name ignoring case. Each
            // child's cached snapshot is reused when it is still valid.
            var children = _children.Count == 0
                ? []
                : _children
                    .OrderByDescending(child => child.SizeBytes)
                    .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(child => child.ToImmutable())
                    .ToArray();

            // A file counts as one file. A directory counts itself plus its descendants. Example:
            // a directory with two files and one empty subdirectory gives 2 files and 2
            // directories. Error nodes count according to their isDirectory flag.
            var descendantFileCount = IsDirectory ? children.Sum(child => child.DescendantFileCount) : 1;
            var descendantDirectoryCount = IsDirectory ? 1 + children.Sum(child => child.DescendantDirectoryCount) : 0;

            _cachedSnapshot = new FileSystemNode(
                Path,
                Name,
                Extension,
                SizeBytes,
                Attributes,
                CreatedAt,
                ModifiedAt,
                IsDirectory,
                IsProtectedLocation,
                _riskTags.ToArray(),
                children,
                descendantFileCount,
                descendantDirectoryCount)
            {
                LogicalSizeBytes = LogicalSizeBytes,
                StorageInfo = StorageInfo
            };

            return _cachedSnapshot;
        }

        /// <summary>
        /// The walk stops at the first node without a cache. A cached parent always has cached
        /// children, because building the parent builds its children first. So once a node's cache
        /// is null, all caches above it are already null too.
        /// </summary>
        private void InvalidateSnapshot()
        {
            MutableNode? node = this;
            while (node is not null && node._cachedSnapshot is not null)
            {
                node._cachedSnapshot = null;
                node = node.Parent;
            }
        }
    }
}
