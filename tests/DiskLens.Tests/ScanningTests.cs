using DiskLens.App.Models;
using DiskLens.Core.Layout;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Core.Scanning.Filesystem;
using DiskLens.Core.Visualization;
using Xunit;

namespace DiskLens.Tests;

public sealed class ScanningTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "disklens-scan-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Write(string relativePath, int bytes)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private static DirectoryScanner Scanner(IFileStorageReader? reader = null) => new(new WindowsLocationPolicy(), reader);

    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private sealed class FailingReader(string failingName) : IFileStorageReader
    {
        public FileStorageInfo Read(FileInfo fileInfo) => fileInfo.Name == failingName
            ? throw new IOException("设备未就绪", unchecked((int)0x80070015))
            : new FileStorageInfo(null, fileInfo.Length, fileInfo.Length);
    }

    private static FileSystemNode Node(string path, long size, params FileSystemNode[] children) =>
        new(path, Path.GetFileName(path), string.Empty, size, children.Length > 0 ? FileAttributes.Directory : FileAttributes.Normal,
            null, null, children.Length > 0, false, [], children, children.Length > 0 ? children.Length : 1, children.Length > 0 ? 1 : 0);

    [Fact]
    public async Task Scan_NestedFolders_TreeSizesAndCountsMatchWrittenFiles()
    {
        Write("a.bin", 5000);
        Write(Path.Combine("docs", "b.txt"), 700);
        Write(Path.Combine("docs", "deep", "c.dat"), 1200);
        Write(Path.Combine("media", "d.mp4"), 30000);
        var snapshots = new List<ScanProgressSnapshot>();

        var result = await Scanner().ScanAsync(new ScanSessionOptions(_root, ProgressReportInterval: 1),
            new SyncProgress<ScanProgressSnapshot>(snapshots.Add));

        Assert.Equal((4, 4, 36900L), (result.FilesScanned, result.DirectoriesScanned, result.BytesDiscovered));
        Assert.Equal((36900L, 4, 4), (result.Root.SizeBytes, result.Root.DescendantFileCount, result.Root.DescendantDirectoryCount));
        Assert.Equal(["media", "a.bin", "docs"], result.Root.Children.Select(child => child.Name));
        var docs = result.Root.Children[2];
        Assert.Equal((1900L, 2, 2), (docs.SizeBytes, docs.DescendantFileCount, docs.DescendantDirectoryCount));
        Assert.False(result.IsPartial);
        Assert.Same(result.Root, snapshots[^1].Root);
        Assert.Equal(36900L, snapshots[^1].BytesDiscovered);
        if (!OperatingSystem.IsWindows())
        {
            // Without kernel32 the allocation is estimated from the length, and each file says so.
            Assert.Equal(4, result.EstimatedStorageItemCount);
            Assert.Contains("storage-size-estimated", result.Root.Children[0].Children[0].RiskTags);
        }
    }

    [Fact]
    public async Task Scan_CanceledFromProgress_ThrowsAndCanceledTokenThrowsAtOnce()
    {
        for (var index = 0; index < 20; index++)
        {
            Write(Path.Combine($"d{index}", "f.bin"), 10);
        }

        using var cancellation = new CancellationTokenSource();
        var progress = new SyncProgress<ScanProgressSnapshot>(_ => cancellation.Cancel());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Scanner().ScanAsync(new ScanSessionOptions(_root, ProgressReportInterval: 1), progress, cancellation.Token));
        Assert.Throws<OperationCanceledException>(() => { _ = Scanner().ScanAsync(new ScanSessionOptions(_root), null, cancellation.Token); });
    }

    [Fact]
    public async Task Scan_UnreadableEntry_IsReportedAndScanIsPartial()
    {
        Write("ok.bin", 100);
        var broken = Write(Path.Combine("sub", "broken.bin"), 100);

        var result = await Scanner(new FailingReader("broken.bin")).ScanAsync(new ScanSessionOptions(_root));

        var issue = Assert.Single(result.Issues);
        Assert.Equal((broken, false, "读取文件信息", 0x15), (issue.Path, issue.IsDirectory, issue.Operation, issue.NativeErrorCode));
        Assert.True(result.IsPartial);
        Assert.Equal(1, result.FilesScanned);
        var errorNode = Assert.Single(result.Root.Children.Single(child => child.Name == "sub").Children);
        Assert.Contains("error", errorNode.RiskTags);
        Assert.Throws<DirectoryNotFoundException>(() =>
            Scanner().ScanAsync(new ScanSessionOptions(Path.Combine(_root, "missing"))).GetAwaiter().GetResult());
    }

    [Fact]
    public async Task Scan_Links_AreSkippedNotCounted()
    {
        var target = Write(Path.Combine("real", "big.bin"), 4000);
        File.CreateSymbolicLink(Path.Combine(_root, "file-link"), target);
        Directory.CreateSymbolicLink(Path.Combine(_root, "dir-link"), Path.Combine(_root, "real"));

        var result = await Scanner().ScanAsync(new ScanSessionOptions(_root));

        Assert.Equal((1, 4000L, 2), (result.FilesScanned, result.BytesDiscovered, result.SkippedReparsePointCount));
        Assert.DoesNotContain(result.Root.Children, child => child.Name == "file-link");
        Assert.Contains("skipped", result.Root.Children.Single(child => child.Name == "dir-link").RiskTags);
        Assert.False(WindowsReparsePointClassifier.ShouldSkipReparseTag(0x9000001A));
        Assert.True(WindowsReparsePointClassifier.ShouldSkipReparseTag(0xA000000C));
    }

    [Fact]
    public async Task RefreshEntries_CurrentFolder_UpdatesChangedAddsNewDropsDeletedKeepsUnchanged()
    {
        var changed = Write("changed.bin", 100);
        var deleted = Write("deleted.bin", 200);
        Write(Path.Combine("sub", "kept.bin"), 300);
        var scanner = Scanner();
        var service = new DirectoryRefreshService(scanner);
        var options = new ScanSessionOptions(_root);
        var root = (await scanner.ScanAsync(options)).Root;

        var unchanged = await service.RefreshEntriesAsync(root, FileSystemNodeIndex.Build(root),
            await service.ReadCurrentDirectoryEntriesAsync(root), options);
        Assert.False(unchanged.HasChangesFrom(root));
        Assert.Equal(0, unchanged.ConfirmedRemovedCount);

        File.WriteAllBytes(changed, new byte[900]);
        File.Delete(deleted);
        Write("new.bin", 50);
        var refreshed = await service.RefreshEntriesAsync(root, FileSystemNodeIndex.Build(root),
            await service.ReadCurrentDirectoryEntriesAsync(root), options);

        Assert.True(refreshed.HasChangesFrom(root));
        Assert.Equal(1, refreshed.ConfirmedRemovedCount);
        var sizes = refreshed.Root.Children.ToDictionary(child => child.Name, child => child.SizeBytes);
        Assert.Equal(new Dictionary<string, long> { ["changed.bin"] = 900, ["new.bin"] = 50, ["sub"] = 300 }, sizes);
        Assert.Equal((1250L, 3), (refreshed.Root.SizeBytes, refreshed.Root.DescendantFileCount));
        Assert.Same(root.Children.Single(child => child.Name == "sub"), refreshed.Root.Children.Single(child => child.Name == "sub"));

        // A new folder and the file inside it, as one change batch lists them: the folder's read covers the file.
        var inner = Write(Path.Combine("added", "inner.bin"), 70);
        var probed = new List<string>();
        var batch = await new DirectoryRefreshService(scanner, path => { probed.Add(path); return DirectoryRefreshService.ProbeEntry(path); })
            .RefreshEntriesAsync(refreshed.Root, FileSystemNodeIndex.Build(refreshed.Root),
                [new DirectoryEntryChange(inner, false), new DirectoryEntryChange(Path.GetDirectoryName(inner)!, false)], options);
        Assert.DoesNotContain(inner, probed);
        Assert.Equal((1320L, 4), (batch.Root.SizeBytes, batch.Root.DescendantFileCount));
    }

    [Fact]
    public async Task Refresh_ShownFolder_RescansItAndMissingTargetIsRemoved()
    {
        Write(Path.Combine("sub", "a.bin"), 100);
        Write(Path.Combine("other", "b.bin"), 10);
        var scanner = Scanner();
        var service = new DirectoryRefreshService(scanner);
        var options = new ScanSessionOptions(_root);
        var root = (await scanner.ScanAsync(options)).Root;
        var sub = root.Children.Single(child => child.Name == "sub");
        Write(Path.Combine("sub", "c.bin"), 400);

        var refreshed = await service.RefreshAsync(root, sub, options);

        Assert.Equal((510L, 3), (refreshed.Root.SizeBytes, refreshed.Root.DescendantFileCount));
        Assert.Same(root.Children.Single(child => child.Name == "other"), refreshed.Root.Children.Single(child => child.Name == "other"));
        Directory.Delete(sub.Path, recursive: true);
        var removed = await service.RefreshAsync(refreshed.Root, refreshed.Root.Children.Single(child => child.Name == "sub"), options);
        Assert.Equal((10L, 1), (removed.Root.SizeBytes, removed.ConfirmedRemovedCount));
        await Assert.ThrowsAsync<IOException>(() => new DirectoryRefreshService(scanner, _ => FileSystemEntryPresence.Unreadable)
            .RefreshAsync(root, root, options));
    }

    [Fact]
    public async Task ChangeMonitor_FileWrittenInWatchedFolder_ArrivesInBatch()
    {
        using var monitor = new DirectoryChangeMonitor(_root, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(300));
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        monitor.BatchReady += (_, _) => ready.TrySetResult();
        monitor.SetActive(true);
        Assert.True(monitor.IsWatching);

        var path = Write("written.bin", 10);
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var batch = monitor.TakeBatch();
        Assert.Contains(batch.Entries, entry => entry.Path == path && entry.ReadSubtree);
        monitor.RecordChange(_root + "-outside.bin");
        Assert.DoesNotContain(monitor.TakeBatch().Entries, entry => entry.Path.EndsWith("-outside.bin"));
    }

    [Fact]
    public void SquarifiedLayout_RectanglesStayInsideAndLargerItemsGetLargerAreas()
    {
        var root = Node("/r", 1060,
            Node("/r/a", 800, Node("/r/a/x", 600), Node("/r/a/y", 200)), Node("/r/b", 200), Node("/r/c", 50), Node("/r/d", 10));

        var rectangles = new SquarifiedTreemapLayoutEngine().Layout(root, 10, 20, 800, 600, 3);

        Assert.Equal(["/r/a", "/r/a/x", "/r/a/y", "/r/b", "/r/c", "/r/d"], rectangles.Select(rectangle => rectangle.Node.Path));
        static bool Inside(TreemapRectangle inner, double x, double y, double width, double height) =>
            inner.X >= x && inner.Y >= y && inner.X + inner.Width <= x + width + 1e-6 && inner.Y + inner.Height <= y + height + 1e-6;
        Assert.All(rectangles, rectangle => Assert.True(Inside(rectangle, 10, 20, 800, 600)));
        var parent = rectangles[0];
        Assert.True(Inside(rectangles[1], parent.X, parent.Y, parent.Width, parent.Height) && rectangles[1].Depth == 2);
        var areas = rectangles.Where(rectangle => rectangle.Depth == 1).Select(rectangle => rectangle.Width * rectangle.Height).ToArray();
        Assert.True(areas[0] > areas[1] && areas[1] > areas[2] && areas[2] > areas[3]);
        Assert.InRange(areas.Sum(), 0.95 * 800 * 600, 800 * 600);
        Assert.Empty(new SquarifiedTreemapLayoutEngine().Layout(root, 0, 0, 0, 600, 3));
    }

    [Fact]
    public void VisualExplorer_MoreChildrenThanTileLimit_EndsWithAggregateTile()
    {
        var children = Enumerable.Range(0, 60).Select(index => Node($"/r/f{index:00}", 1000 - index)).ToArray();
        var root = Node("/r", children.Sum(child => child.SizeBytes), children);

        var items = new VisualExplorerBuilder().Build(root, new VisualExplorerOptions(MaxDepth: 2));

        Assert.Equal(51, items.Count);
        Assert.Equal("/r/f00", items[0].DisplayNode.Path);
        var aggregate = items[^1];
        Assert.Equal(VisualExplorerItemKind.Aggregate, aggregate.Kind);
        Assert.Equal(10, aggregate.Node.Children.Count);
        Assert.Equal(children.Skip(50).Sum(child => child.SizeBytes), aggregate.Node.SizeBytes);
        Assert.True(DisplayNodeMetadata.IsOverflow(aggregate.DisplayNode));
        Assert.Empty(aggregate.Children);
    }

    [Fact]
    public void VisualExplorerPresentation_SortsFiltersAndKeepsAggregateLast()
    {
        var children = Enumerable.Range(0, 55).Select(index => index % 2 == 0
            ? Node($"/r/d{54 - index:00}", 1000 - index, Node($"/r/d{54 - index:00}/x", 1000 - index))
            : Node($"/r/f{54 - index:00}", 1000 - index)).ToArray();
        var items = new VisualExplorerBuilder().Build(Node("/r", 0, children), new VisualExplorerOptions());

        var folders = VisualExplorerPresentation.Apply(items, "名称", "文件夹", "/r/d10");

        var named = folders.Take(folders.Count - 1).ToArray();
        Assert.All(named, item => Assert.Equal(VisualExplorerItemKind.Directory, item.Kind));
        Assert.Equal(named.Select(item => item.DisplayNode.Name).Order(StringComparer.OrdinalIgnoreCase), named.Select(item => item.DisplayNode.Name));
        Assert.Equal("/r/d10", Assert.Single(folders, item => item.IsSelected).DisplayNode.Path);
        var aggregate = folders[^1];
        Assert.Equal(VisualExplorerItemKind.Aggregate, aggregate.Kind);
        Assert.Equal(3, aggregate.DisplayNode.Children.Count);
        Assert.All(aggregate.DisplayNode.Children, child => Assert.True(child.IsDirectory));
        Assert.Equal(aggregate.DisplayNode.Children.Sum(child => child.SizeBytes), aggregate.DisplayNode.SizeBytes);
        Assert.Same(aggregate.Node, Assert.Single(VisualExplorerPresentation.Apply(items, "大小", "更多项目")).Node);
    }

    [Fact]
    public void DeletionPolicy_RootsAndSystemFoldersRefused_OrdinaryFolderAllowed()
    {
        var service = new DeletionPolicyService(new WindowsLocationPolicy());

        foreach (var path in new[] { "/", @"C:\", @"C:\Windows\System32", @"D:\Program Files\App", @"C:\pagefile.sys" })
        {
            var refused = service.Evaluate(path, isDirectory: true);
            Assert.False(refused.CanRecycle, path);
            Assert.True(refused.CanOpenLocation);
            Assert.False(string.IsNullOrWhiteSpace(refused.Reason));
        }

        Assert.True(service.Evaluate(_root, isDirectory: true).CanRecycle);
        Assert.True(service.Evaluate(@"C:\Users\me\Downloads\Windows", isDirectory: true).CanRecycle);
        Assert.False(service.Evaluate(" ", isDirectory: false).CanOpenLocation);
        var tags = new WindowsLocationPolicy().AssessPath(@"C:\Windows\x.sys", false, FileAttributes.System | FileAttributes.Hidden);
        Assert.True(tags.IsProtectedLocation);
        Assert.Equal(["protected-location", "system", "hidden"], tags.RiskTags);
    }

    [Fact]
    public void VolumeSpace_TempFolder_ReadsUsedWithinCapacity()
    {
        var volume = VolumeSpaceReader.Read(_root);

        Assert.NotNull(volume);
        Assert.True(volume.CapacityBytes > 0 && volume.UsedBytes >= 0 && volume.UsedBytes <= volume.CapacityBytes);
        Assert.Null(VolumeSpaceReader.Read(" "));
    }

    [Fact]
    public void TreeEditor_RemovePath_UpdatesSizesCountsAndIndex()
    {
        var root = Node("/r", 600, Node("/r/d", 500, Node("/r/d/x", 300), Node("/r/d/y", 200)), Node("/r/z", 100)) with
        {
            DescendantFileCount = 3,
            DescendantDirectoryCount = 2
        };

        Assert.True(FileSystemTreeEditor.TryRemovePath(root, "/r/d/x", out var updated));
        var index = FileSystemNodeIndex.Build(updated);

        Assert.Equal((300L, 2, 2), (updated.SizeBytes, updated.DescendantFileCount, updated.DescendantDirectoryCount));
        Assert.Null(index.FindNode("/r/d/x"));
        Assert.Equal(200L, index.FindNode("/r/d")!.SizeBytes);
        Assert.False(FileSystemTreeEditor.TryRemovePath(root, "/r", out _));
        Assert.False(FileSystemTreeEditor.TryRemovePath(root, "/r/missing", out _));
    }

    private sealed class Availability(bool available) : INetworkAvailability
    {
        public bool IsNetworkAvailable => available;
    }

    [Fact]
    public void NetworkClassifier_OfflineUnlessLoopbackOrNothingFailed()
    {
        var offline = new Availability(false);

        Assert.True(NetworkFailureClassifier.IsNetworkUnavailable("https://api.example.test/v1", offline));
        Assert.False(NetworkFailureClassifier.IsNetworkUnavailable("http://localhost:11434", offline));
        Assert.False(NetworkFailureClassifier.IsNetworkUnavailable("https://api.example.test/v1", new Availability(true)));
        Assert.False(NetworkFailureClassifier.IsOffline(null, offline));
        Assert.True(NetworkFailureClassifier.IsOffline(null, offline, "timeout"));
        Assert.False(NetworkFailureClassifier.IsOffline(new HttpRequestException("500"), new Availability(true)));
        Assert.True(NetworkFailureClassifier.IsOffline(new HttpRequestException("dns",
            new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound)), new Availability(true)));
    }

    [Fact]
    public void ScanOptions_IsPathIncluded_HonoursIncludedAndExcludedSets()
    {
        var options = new ScanSessionOptions("/r", ExcludedAnalysisPaths: new HashSet<string> { "/r/b" })
        {
            IncludedAnalysisPaths = new HashSet<string> { "/r/a", "/r/b" }
        };

        Assert.True(options.IsPathIncluded("/r/a", true));
        Assert.False(options.IsPathIncluded("/r/b", true));
        Assert.False(options.IsPathIncluded("/r/c", false));
        Assert.True(new ScanSessionOptions("/r").IsPathIncluded("/r/c", false));
    }
}
