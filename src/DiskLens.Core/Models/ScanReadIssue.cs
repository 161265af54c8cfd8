namespace DiskLens.Core.Models;

/// <summary>
/// NativeErrorCode is the Win32 code (the low word of the HResult); Operation names what was being
/// read.
/// </summary>
public sealed record ScanReadIssue(
    string Path,
    bool IsDirectory,
    string Operation,
    int NativeErrorCode,
    string Message);
