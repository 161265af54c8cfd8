using System.Diagnostics;
using System.IO;
using DiskLens.App.Localization;

namespace DiskLens.App.Services;

/// <summary>
/// Recycles through a second run of this app (FileOperationWorker), so the shell's dialogs and any
/// shell extension it loads stay out of the main process. One instance serves every tab.
/// </summary>
public sealed class RecycleBinService : IRecycleBinService
{
    private readonly Func<IReadOnlyList<string>, Task<int>> _runWorker;
    private readonly Func<long> _ownerWindow;
    private readonly List<string> _busyPaths = [];

    public RecycleBinService()
        : this(RunWorkerAsync, MainWindowHandle)
    {
    }

    /// <summary>The worker run gets the arguments and returns the worker's exit code.</summary>
    internal RecycleBinService(Func<IReadOnlyList<string>, Task<int>> runWorker, Func<long>? ownerWindow = null)
    {
        _runWorker = runWorker;
        _ownerWindow = ownerWindow ?? (() => 0);
    }

    public event EventHandler? StateChanged;

    public bool IsPathBusy(string path)
    {
        var target = Normalize(path);
        lock (_busyPaths)
        {
            // The separator keeps "C:\foo" from matching "C:\foobar".
            return _busyPaths.Any(busy => string.Equals(target, busy, StringComparison.OrdinalIgnoreCase)
                || target.StartsWith(busy + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || busy.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }

    public async Task RecycleAsync(string path, bool isDirectory)
    {
        var request = new FileOperationRequest(path, isDirectory) { OwnerWindowHandle = _ownerWindow() };
        var busy = Normalize(path);
        lock (_busyPaths) _busyPaths.Add(busy);
        StateChanged?.Invoke(this, EventArgs.Empty);
        int exitCode;
        try
        {
            exitCode = await _runWorker(FileOperationWorker.CreateArguments(request)).ConfigureAwait(false);
        }
        finally
        {
            lock (_busyPaths) _busyPaths.Remove(busy);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        if (exitCode == FileOperationWorker.CancelledExitCode) throw new OperationCanceledException();
        if (exitCode != FileOperationWorker.DoneExitCode) throw new IOException(L.T("Windows 未能完成文件操作。"));
    }

    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static async Task<int> RunWorkerAsync(IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException(L.T("Windows 未能完成文件操作。")))
        {
            UseShellExecute = false
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(L.T("Windows 未能完成文件操作。"));
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>The shell's dialogs are owned by the main window; read on the UI thread only.</summary>
    private static long MainWindowHandle()
    {
        var application = System.Windows.Application.Current;
        if (application is null || !application.Dispatcher.CheckAccess() || application.MainWindow is not { } window) return 0;
        return new System.Windows.Interop.WindowInteropHelper(window).Handle;
    }
}
