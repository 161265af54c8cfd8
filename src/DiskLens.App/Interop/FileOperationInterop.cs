using System.Runtime.InteropServices;
using DiskLens.App.Services.SafeCleanup;

namespace DiskLens.App.Interop;

/// <summary>The shell's IFileOperation, as the file-operation worker uses it.</summary>
internal static class FileOperationInterop
{
    /// <summary>FOF_ALLOWUNDO | FOF_WANTNUKEWARNING | FOFX_RECYCLEONDELETE | FOFX_ADDUNDORECORD.</summary>
    internal const uint RecycleFlags = 0x0040 | 0x4000 | 0x00080000 | 0x20000000;

    private static readonly Guid FileOperationClassId = new("3AD05575-8857-4850-9277-11B85BDB8E09");

    internal static IFileOperation Create() =>
        (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(FileOperationClassId, true)!)!;

    /// <summary>COPYENGINE_E_USER_CANCELLED, ERROR_CANCELLED as an HRESULT, and E_ABORT.</summary>
    internal static bool IsCancellation(int result) =>
        result is unchecked((int)0x80270000) or unchecked((int)0x800704C7) or unchecked((int)0x80004004);

    /// <summary>Declared in vtable order; every slot is kept although few are called.</summary>
    [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileOperation
    {
        [PreserveSig] int Advise(nint sink, out uint cookie);
        [PreserveSig] int Unadvise(uint cookie);
        [PreserveSig] int SetOperationFlags(uint flags);
        [PreserveSig] int SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        [PreserveSig] int SetProgressDialog(nint dialog);
        [PreserveSig] int SetProperties(nint properties);
        [PreserveSig] int SetOwnerWindow(nint owner);
        [PreserveSig] int ApplyPropertiesToItem(NativeRecycleInterop.IShellItem item);
        [PreserveSig] int ApplyPropertiesToItems(nint items);
        [PreserveSig] int RenameItem(NativeRecycleInterop.IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string newName, nint sink);
        [PreserveSig] int RenameItems(nint items, [MarshalAs(UnmanagedType.LPWStr)] string newName);
        [PreserveSig] int MoveItem(NativeRecycleInterop.IShellItem item, NativeRecycleInterop.IShellItem destination,
            [MarshalAs(UnmanagedType.LPWStr)] string? newName, nint sink);
        [PreserveSig] int MoveItems(nint items, NativeRecycleInterop.IShellItem destination);
        [PreserveSig] int CopyItem(NativeRecycleInterop.IShellItem item, NativeRecycleInterop.IShellItem destination,
            [MarshalAs(UnmanagedType.LPWStr)] string? newName, nint sink);
        [PreserveSig] int CopyItems(nint items, NativeRecycleInterop.IShellItem destination);
        [PreserveSig] int DeleteItem(NativeRecycleInterop.IShellItem item, nint sink);
        [PreserveSig] int DeleteItems(nint items);
        [PreserveSig] int NewItem(NativeRecycleInterop.IShellItem destination, uint attributes,
            [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string? template, nint sink);
        [PreserveSig] int PerformOperations();
        [PreserveSig] int GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }
}
