using DiskLens.Core.Models;

namespace DiskLens.Core.Scanning;

/// <summary>
/// A PreservedUnreadableCount of 1 with the unchanged root means the root itself was not present.
/// </summary>
public sealed record DirectoryRefreshResult(
    FileSystemNode Root,
    int PreservedUnreadableCount,
    ScanResult? RefreshedScan = null,
    int ConfirmedRemovedCount = 0)
{
    /// <summary>
    /// Change is detected by reference. An unchanged result must hand back the same root instance.
    /// </summary>
    public bool HasChangesFrom(FileSystemNode previousRoot) => !ReferenceEquals(Root, previousRoot);
}

/// <summary>使用与完整扫描一致的结果模型，刷新一个明确的目录节点。</summary>
public sealed class DirectoryRefreshService(
    DirectoryScanner scanner,
    Func<string, FileSystemEntryPresence>? entryProbe = null)
{
    public const int MaximumVerifiedEntries = 50;
    private readonly Func<string, FileSystemEntryPresence> _probe = entryProbe ?? ProbeEntry;

    public async Task<DirectoryRefreshResult> RefreshEntriesAsync(
        FileSystemNode root,
        FileSystemNodeIndex index,
        IEnumerable<DirectoryEntryChange> changes,
        ScanSessionOptions options,
        CancellationToken cancellationToken = default)
    {
        var replacements = new List<FileSystemNode>();
        var removed = new HashSet<string>(StringComparer.Ordinal);
        int unreadable = 0;

        // If the root is missing or unreadable, nothing is applied. Returning the original tree
        // means a vanished root is never pruned here.
        var rootPresence = await Task.Run(() => _probe(root.Path), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (rootPresence != FileSystemEntryPresence.Present)
        {
            return new DirectoryRefreshResult(root, 1);
        }

        var merged = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var change in changes)
        {
            // Duplicate paths are merged, and a subtree read wins if any copy asked for one.
            merged[change.Path] = (merged.TryGetValue(change.Path, out bool pendingSubtree) && pendingSubtree) ||
                change.ReadSubtree;
        }

        // Paths are visited shortest first, so a directory comes before what it holds. A path
        // inside a directory already rescanned in this pass is skipped.
        var ordered = merged.OrderBy(static pair => pair.Key.Length);
        var scannedDirectories = new List<string>();

        foreach (var pair in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = pair.Key;
            if (scannedDirectories.Any(parent => WithinRoot(path, parent)))
            {
                continue;
            }

            FileSystemEntryPresence presence;
            try
            {
                presence = await Task.Run(() => _probe(path), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
            {
                unreadable++;
                continue;
            }

            if (presence == FileSystemEntryPresence.Missing && path != root.Path)
            {
                removed.Add(path);
                continue;
            }

            if (presence == FileSystemEntryPresence.Unreadable)
            {
                unreadable++;
                continue;
            }

            var existing = index.FindNode(path);
            // A directory already in the index is left as is. Paths not yet indexed, or indexed as
            // files, are read again and merged in place.
            if (existing?.IsDirectory == true)
            {
                continue;
            }

            FileAttributes attributes;
            try
            {
                attributes = await Task.Run(() => File.GetAttributes(path), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
            {
                unreadable++;
                continue;
            }

            // Files and directories both produce replacements, scanned without intermediate
            // snapshots; an unchanged file keeps its node in the merge.
            try
            {
                var scanned = await scanner.ScanAsync(options with
                {
                    RootPath = path,
                    IncludeIntermediateTreeSnapshots = false
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
                replacements.Add(scanned.Root);
                scannedDirectories.Add(path);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
            {
                removed.Add(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
            {
                unreadable++;
            }
        }

        return await Task.Run(() =>
        {
            var applied = RefreshTreeMerger.ApplyEntries(root, replacements, removed);
            cancellationToken.ThrowIfCancellationRequested();
            // Probe and scan failures are added to any unreadable entries the merge kept.
            return new DirectoryRefreshResult(applied.Root, unreadable + applied.PreservedUnreadableCount,
                null, removed.Count);
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<DirectoryEntryChange>> ReadCurrentDirectoryEntriesAsync(
        FileSystemNode target,
        CancellationToken cancellationToken = default)
    {
        // The result lists the target, its known children and what is on disk now, all without
        // subtree reads. Entries that vanished are then probed, and new ones are picked up. TryAdd
        // keeps the first occurrence of a path.
        return Task.Run<IReadOnlyList<DirectoryEntryChange>>(() =>
        {
            var paths = new Dictionary<string, bool>(StringComparer.Ordinal);
            paths.TryAdd(target.Path, false);
            foreach (var child in target.Children) paths.TryAdd(child.Path, false);
            try
            {
                foreach (var path in Directory.EnumerateFileSystemEntries(target.Path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    paths.TryAdd(path, false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // 保留已经确认的条目。
            }
            cancellationToken.ThrowIfCancellationRequested();
            return paths.Select(pair => new DirectoryEntryChange(pair.Key, pair.Value)).ToArray();
        }, cancellationToken);
    }

    private static bool WithinRoot(string path, string root)
    {
        // Comparison here is ordinal and case-sensitive.
        return path == root || path.StartsWith(
            root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.Ordinal);
    }

    public async Task<DirectoryRefreshResult> RefreshAsync(
        FileSystemNode root,
        FileSystemNode target,
        ScanSessionOptions options,
        IProgress<ScanProgressSnapshot>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!target.IsDirectory)
        {
            throw new ArgumentException("请选择目录进行刷新。", nameof(target));
        }

        var presence = await Task.Run(() => _probe(target.Path), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // An unreadable target throws and keeps the tree; only a confirmed missing target is
        // removed.
        if (presence == FileSystemEntryPresence.Unreadable)
        {
            throw new IOException("当前目录暂时无法读取，原扫描结果已保留。请检查访问权限或磁盘连接。");
        }
        if (presence == FileSystemEntryPresence.Missing)
        {
            return RemoveMissingTarget(root, target);
        }

        ScanResult result;
        try
        {
            result = await scanner.ScanAsync(options with
            {
                RootPath = target.Path,
                IncludeIntermediateTreeSnapshots = false
            }, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            // 只有在二次探测确认目标消失后才删除；权限/IO 状态不能被误判成“断开连接”。
            if (_probe(target.Path) != FileSystemEntryPresence.Missing) throw;
            cancellationToken.ThrowIfCancellationRequested();
            return RemoveMissingTarget(root, target);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return await Task.Run(() =>
        {
            var replaced = RefreshTreeMerger.Replace(root, target.Path, result.Root);
            cancellationToken.ThrowIfCancellationRequested();
            return new DirectoryRefreshResult(replaced.Root, replaced.PreservedUnreadableCount,
                result, 0);
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<DirectoryRefreshResult> VerifyMissingAsync(
        FileSystemNode root,
        IEnumerable<string> visiblePaths,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var removed = new HashSet<string>(StringComparer.Ordinal);
            int unreadable = 0;
            cancellationToken.ThrowIfCancellationRequested();
            // The root probe is one of the MaximumVerifiedEntries. With 50, at most 49 other paths
            // are probed, and paths past that are ignored.
            var rootPresence = _probe(root.Path);
            cancellationToken.ThrowIfCancellationRequested();
            if (rootPresence != FileSystemEntryPresence.Present)
            {
                return new DirectoryRefreshResult(root, 1);
            }

            foreach (var path in visiblePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Where(path => path != root.Path)
                .Distinct(StringComparer.Ordinal)
                .Take(MaximumVerifiedEntries - 1))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var presence = _probe(path);
                if (presence == FileSystemEntryPresence.Missing && path != root.Path)
                {
                    removed.Add(path);
                }
                else if (presence == FileSystemEntryPresence.Unreadable)
                {
                    unreadable++;
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // With nothing removed the same root instance is returned, so HasChangesFrom reports
            // no change.
            var pruned = removed.Count == 0 ? root : RefreshTreeMerger.Remove(root, removed);
            cancellationToken.ThrowIfCancellationRequested();
            return new DirectoryRefreshResult(pruned, unreadable, null, removed.Count);
        }, cancellationToken);
    }

    /// <summary>
    /// Not found maps to Missing. Access, IO and path errors map to Unreadable, so these never
    /// cause a removal.
    /// </summary>
    public static FileSystemEntryPresence ProbeEntry(string path)
    {
        try
        {
            File.GetAttributes(path);
            return FileSystemEntryPresence.Present;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return FileSystemEntryPresence.Missing;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return FileSystemEntryPresence.Unreadable;
        }
    }

    private static DirectoryRefreshResult RemoveMissingTarget(
        FileSystemNode root,
        FileSystemNode target)
    {
        // A missing scan root throws instead of removing the whole tree. Any other target is
        // removed and counted once.
        return target.Path == root.Path
            ? throw new DirectoryNotFoundException("扫描根目录已不存在或磁盘已断开。原结果已保留，请选择其他扫描位置。")
            : new DirectoryRefreshResult(RefreshTreeMerger.Remove(
                root,
                new HashSet<string>(StringComparer.Ordinal) { target.Path }), 0, null, 1);
    }
}
