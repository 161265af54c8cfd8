/*
 * Names a file or folder, plus an optional owner window handle.
 */
using DiskLens.App.Interop;

namespace DiskLens.App.Services;

public sealed record FileOperationRequest(string Path, bool IsDirectory)
{
    public long OwnerWindowHandle { get; init; }
}
