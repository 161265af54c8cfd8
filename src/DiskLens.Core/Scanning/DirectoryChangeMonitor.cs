/*
 * Collects file-system change reports under one root and tells a listener, through BatchReady,
 * when a debounced batch is ready to pull. Watcher events and outside callers feed RecordChange or
 * RequestCurrentDirectoryCheck, and each of these calls re-arms a one-shot timer through Schedule.
 * The timer runs Signal, which raises BatchReady once, and no further signal comes until
 * TakeBatch, ResumePending or SetActive(false) clears the flag. All mutable state is guarded by
 * _gate, and a process-wide counter limits how many watchers can be live at once. Pending paths
 * survive while the monitor is inactive and are scheduled again when it is reactivated.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Scanning;

/// <summary>监听系统变更通知，并生成可见当前目录刷新所需的轻量批次。</summary>
public sealed class DirectoryChangeMonitor : IDisposable
{
    public const int MaximumMonitors = 8;
    public const int MaximumBufferedPaths = 2048;
    public const int MaximumBatchPaths = 128;

    /// <summary>
    /// Shared by all instances as a count of live watchers, checked against MaximumMonitors; every
    /// place that disposes a watcher decrements it.
    /// </summary>
    private static int _monitorCount;

    private readonly System.Threading.Timer _timer;
    private readonly TimeSpan _quietDelay;
    private readonly TimeSpan _maximumDelay;

    private FileSystemWatcher? _watcher;
    private readonly object _gate = new();
    /// <summary>
    /// Maps a path to whether its subtree must be reread; a true flag is kept when the same path is
    /// later reported with false. Keys compare ordinally, so paths differing only in case are
    /// separate keys even though IsWithinRoot ignores case.
    /// </summary>
    private readonly Dictionary<string, bool> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Start of the current burst; Schedule uses it so a steady stream of changes still flushes
    /// within _maximumDelay.
    /// </summary>
    private DateTimeOffset? _burstStarted;
    private bool _needsCurrentCheck;
    private bool _active;
    private bool _disposed;
    /// <summary>
    /// While set, Schedule arms no timer, so the listener is not signalled again while it is still
    /// handling the last signal.
    /// </summary>
    private bool _signalPending;
    private bool _watcherFaulted;

    public DirectoryChangeMonitor(
        string rootPath,
        TimeSpan? quietDelay = null,
        TimeSpan? maximumDelay = null)
    {
        RootPath = rootPath;
        _quietDelay = quietDelay ?? TimeSpan.FromMilliseconds(1200);
        _maximumDelay = maximumDelay ?? TimeSpan.FromSeconds(3);
        // The timer is created disarmed; only Schedule arms it, and always as a one-shot.
        _timer = new System.Threading.Timer(_ => Signal(), null,
            System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        TryStartWatcher();
    }

    public string RootPath { get; }
    public bool IsWatching { get { lock (_gate) return _watcher is not null; } }

    public event EventHandler? BatchReady;

    public void SetActive(bool active)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _active = active;
            if (!active)
            {
                _timer.Change(System.Threading.Timeout.InfiniteTimeSpan,
                    System.Threading.Timeout.InfiniteTimeSpan);
                _signalPending = false;
            }
            else if (_pending.Count > 0 || _needsCurrentCheck)
            {
                Schedule();
            }
        }
    }

    public void TryStartWatcher()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A watcher that raised Error is thrown away and its slot released, so calling this
            // again after an error builds a fresh watcher below.
            if (_watcherFaulted && _watcher is not null)
            {
                _watcher.Dispose();
                _watcher = null;
                _watcherFaulted = false;
                Interlocked.Decrement(ref _monitorCount);
            }

            if (_watcher is not null)
            {
                return;
            }

            // Incrementing first and rolling back keeps concurrent callers from both slipping past
            // the cap; with 8 live watchers, the ninth call sees 9, returns the count to 8 and
            // leaves this monitor unwatched.
            if (Interlocked.Increment(ref _monitorCount) > MaximumMonitors)
            {
                Interlocked.Decrement(ref _monitorCount);
                return;
            }

            FileSystemWatcher? watcher = null;
            try
            {
                watcher = new FileSystemWatcher(RootPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                        NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 32 * 1024
                };
                // Created and rename-target paths may be new directories whose contents were never
                // read, so they request a subtree read.
                watcher.Created += (_, e) => RecordChange(e.FullPath, readSubtree: true);
                watcher.Deleted += (_, e) => RecordChange(e.FullPath, readSubtree: false);
                watcher.Changed += (_, e) => RecordChange(e.FullPath, readSubtree: false);
                watcher.Renamed += (_, e) =>
                {
                    RecordChange(e.OldFullPath, readSubtree: false);
                    RecordChange(e.FullPath, readSubtree: true);
                };
                // After an error, events may have been lost, so the watcher is marked for
                // replacement and a whole-directory check is queued.
                watcher.Error += (_, _) =>
                {
                    lock (_gate) _watcherFaulted = true;
                    RequestCurrentDirectoryCheck();
                };
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                watcher?.Dispose();
                Interlocked.Decrement(ref _monitorCount);
            }
        }
    }

    public void RecordChange(string path, bool readSubtree = false)
    {
        lock (_gate)
        {
            if (_disposed || !IsWithinRoot(path)) return;
            if (_pending.TryGetValue(path, out bool pendingSubtree))
            {
                _pending[path] = pendingSubtree || readSubtree;
            }
            else if (_pending.Count < MaximumBufferedPaths)
            {
                _pending.Add(path, readSubtree);
            }
            else
            {
                // Once 2048 paths are buffered, new paths are not stored and a whole-directory
                // check stands in for them; paths already stored still merge their flags.
                _needsCurrentCheck = true;
            }
            _burstStarted ??= DateTimeOffset.UtcNow;
            Schedule();
        }
    }

    public void RequestCurrentDirectoryCheck()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _needsCurrentCheck = true;
            _burstStarted ??= DateTimeOffset.UtcNow;
            Schedule();
        }
    }

    public DirectoryChangeBatch TakeBatch()
    {
        lock (_gate)
        {
            // Takes at most 128 entries in dictionary order; the rest stay queued for a later
            // batch.
            var entries = _pending.Take(MaximumBatchPaths)
                .Select(static pair => new DirectoryEntryChange(pair.Key, pair.Value))
                .ToArray();
            foreach (var entry in entries) _pending.Remove(entry.Path);
            bool currentCheck = _needsCurrentCheck;
            _needsCurrentCheck = false;
            _signalPending = false;
            // Leftover paths start a new burst, so the next batch waits a quiet delay instead of
            // firing at once.
            _burstStarted = _pending.Count > 0 ? DateTimeOffset.UtcNow : null;
            Schedule();
            return new DirectoryChangeBatch(entries, currentCheck);
        }
    }

    /// <summary>
    /// Goes through the public entry points, so requeued paths merge with newer reports, become a
    /// whole-directory check if the buffer is full, and start a burst again.
    /// </summary>
    public void Requeue(DirectoryChangeBatch batch)
    {
        foreach (var entry in batch.Entries) RecordChange(entry.Path, entry.ReadSubtree);
        if (batch.NeedsCurrentDirectoryCheck) RequestCurrentDirectoryCheck();
    }

    /// <summary>
    /// Lets a listener that was signalled but took no batch be signalled again for the work still
    /// pending.
    /// </summary>
    public void ResumePending()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _signalPending = false;
            Schedule();
        }
    }

    private void Schedule()
    {
        // Caller must hold _gate.
        if (!_active || _disposed || _signalPending || (_pending.Count == 0 && !_needsCurrentCheck))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Example with the defaults of 1200 ms and 3 s: a burst that started 2.5 s ago gives
        // min(0.5 s, 1.2 s) = 0.5 s, one that started 0.2 s ago gives 1.2 s, and one that started
        // 3.1 s ago gives zero.
        var age = now - (_burstStarted ?? now);
        var remainingMaximum = _maximumDelay - age;
        var delay = remainingMaximum <= TimeSpan.Zero
            ? TimeSpan.Zero
            : remainingMaximum < _quietDelay ? remainingMaximum : _quietDelay;
        _timer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void Signal()
    {
        EventHandler? handler;
        lock (_gate)
        {
            // The handler is read under the lock and invoked outside it, so a handler that calls
            // back into the monitor runs without _gate held.
            if (_disposed || !_active || _signalPending) return;
            _signalPending = true;
            handler = BatchReady;
        }

        handler?.Invoke(this, EventArgs.Empty);
    }

    private bool IsWithinRoot(string path)
    {
        // The trailing separator is trimmed and then added back, so for a root of C:\Data the path
        // C:\Data2\x does not match but C:\Data\x does.
        return string.Equals(path, RootPath, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(RootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Once _disposed is set, a timer callback that is already running returns without
            // signalling, and later calls do nothing.
            _disposed = true;
            _timer.Dispose();
            if (_watcher is not null)
            {
                _watcher.Dispose();
                _watcher = null;
                Interlocked.Decrement(ref _monitorCount);
            }
            _pending.Clear();
            BatchReady = null;
        }
    }
}
