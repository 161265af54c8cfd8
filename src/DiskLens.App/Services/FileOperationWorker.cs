using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using DiskLens.App.Interop;
using DiskLens.App.Services.SafeCleanup;

namespace DiskLens.App.Services;

/// <summary>
/// A run of the app started by RecycleBinService: recycles one item through the shell's
/// IFileOperation, with undo and the shell's own confirmation and progress, and reports the end
/// through the exit code.
/// </summary>
public static class FileOperationWorker
{
    internal const int DoneExitCode = 0;
    internal const int CancelledExitCode = 1;
    internal const int FailedExitCode = 2;
    internal const int InvalidArgumentsExitCode = 3;
    private const string WorkerSwitch = "--file-operation";

    public static bool IsWorkerInvocation(string[] args) => args.Length > 0 && args[0] == WorkerSwitch;

    /// <summary>The path goes last, as one argument, whatever it contains.</summary>
    internal static string[] CreateArguments(FileOperationRequest request) =>
    [
        WorkerSwitch, "recycle", request.IsDirectory ? "directory" : "file",
        request.OwnerWindowHandle.ToString(CultureInfo.InvariantCulture), request.Path
    ];

    internal static FileOperationRequest? ParseArguments(IReadOnlyList<string> args) =>
        args.Count == 5 && args[0] == WorkerSwitch && args[1] == "recycle" && args[2] is "directory" or "file" &&
        long.TryParse(args[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var owner) &&
        Path.IsPathFullyQualified(args[4])
            ? new FileOperationRequest(args[4], args[2] == "directory") { OwnerWindowHandle = owner }
            : null;

    public static Task<int> RunAsync(string[] args)
    {
        // The shell objects are made and used on the calling STA thread, so the work is synchronous.
        var request = ParseArguments(args);
        return Task.FromResult(request is null ? InvalidArgumentsExitCode : Recycle(request));
    }

    private static int Recycle(FileOperationRequest request)
    {
        // An item that is no longer of the requested kind is left alone.
        if (Directory.Exists(request.Path) != request.IsDirectory) return FailedExitCode;
        NativeRecycleInterop.IShellItem? item = null;
        FileOperationInterop.IFileOperation? operation = null;
        try
        {
            if (NativeRecycleInterop.SHCreateItemFromParsingName(request.Path, nint.Zero, NativeRecycleInterop.ShellItemInterfaceId, out item) < 0)
                return FailedExitCode;
            operation = FileOperationInterop.Create();
            if (operation.SetOperationFlags(FileOperationInterop.RecycleFlags) < 0 ||
                (request.OwnerWindowHandle != 0 && operation.SetOwnerWindow((nint)request.OwnerWindowHandle) < 0) ||
                operation.DeleteItem(item, nint.Zero) < 0)
                return FailedExitCode;
            var result = operation.PerformOperations();
            // A "no" in the shell's confirmation aborts without a failing result.
            if (FileOperationInterop.IsCancellation(result) ||
                (operation.GetAnyOperationsAborted(out var aborted) >= 0 && aborted))
                return CancelledExitCode;
            return result >= 0 && CleanupFileAccess.IsMissing(request.Path) ? DoneExitCode : FailedExitCode;
        }
        catch (COMException)
        {
            return FailedExitCode;
        }
        finally
        {
            if (operation is not null) Marshal.ReleaseComObject(operation);
            if (item is not null) Marshal.ReleaseComObject(item);
        }
    }
}
