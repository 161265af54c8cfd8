/*
 * Wraps shell APIs that report on the Recycle Bin and move single files into it. Recycle gets the
 * Recycle Bin known-folder item once and caches it for the recycler's lifetime. For each path it
 * then creates a shell item, binds the item's parent to a transfer-source handler, runs the
 * caller's check and asks the handler to recycle the item. Per-call COM objects are released in
 * the finally block, and Dispose releases the cached folder item.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DiskLens.App.Services.SafeCleanup
{
    internal sealed class WindowsCleanupRecycler : IDisposable
    {
        /// <summary>
        /// Passed to SHGetKnownFolderItem to obtain the Recycle Bin as the destination item.
        /// </summary>
        private static readonly Guid RecycleBinFolder = new("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC");
        /// <summary>
        /// Passed to BindToHandler on the parent folder to obtain its transfer source.
        /// </summary>
        private static readonly Guid TransferHandler = new("D5E346A1-F753-4932-B403-4574800E2498");
        private static readonly Guid TransferSourceId = typeof(ITransferSource).GUID;

        /// <summary>
        /// Created lazily on the first Recycle call and released only by Dispose.
        /// </summary>
        private NativeRecycleInterop.IShellItem? _recycleBin;

        internal static CleanupRecycleBinSummary? QueryRecycleBin()
        {
            // Size must hold the structure size before the call; a zero return fills in the
            // counts, and any other return gives null.
            var info = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? new CleanupRecycleBinSummary(info.Items, info.Bytes) : null;
        }

        internal CleanupOutcome Recycle(string path, Func<bool> stillMatches)
        {
            NativeRecycleInterop.IShellItem? item = null;
            NativeRecycleInterop.IShellItem? parent = null;
            NativeRecycleInterop.IShellItem? recycled = null;
            ITransferSource? transfer = null;
            var handler = nint.Zero;
            try
            {
                // Failing to obtain the Recycle Bin item makes this file Unavailable.
                if (_recycleBin is null &&
                    SHGetKnownFolderItem(RecycleBinFolder, 0, nint.Zero, NativeRecycleInterop.ShellItemInterfaceId, out _recycleBin) < 0)
                {
                    return CleanupOutcome.Unavailable;
                }

                if (_recycleBin is null ||
                    NativeRecycleInterop.SHCreateItemFromParsingName(path, nint.Zero, NativeRecycleInterop.ShellItemInterfaceId, out item) < 0 ||
                    item.GetParent(out parent) < 0)
                {
                    return CleanupOutcome.Unavailable;
                }

                if (parent.BindToHandler(nint.Zero, TransferHandler, TransferSourceId, out handler) < 0)
                {
                    return CleanupOutcome.Unavailable;
                }

                // A runtime wrapper is created over the raw handler pointer; both are released
                // separately in the finally block.
                transfer = (ITransferSource)Marshal.GetObjectForIUnknown(handler);
                // The caller's check runs after all shell objects exist, just before the move,
                // which keeps the gap between stamp check and recycle short.
                if (!stillMatches())
                {
                    return CleanupOutcome.Changed;
                }

                var result = transfer.RecycleItem(item, _recycleBin, 0, out recycled);
                // The listed success results count as Processed only when a recycled item is
                // returned and the path is really gone. One listed set maps to Cancelled, another
                // to CannotRecycle, and anything else is Failed.
                return result switch
                {
                    0 or 0x00270001 or 0x00270008 or 0x0027000A
                        when recycled is not null && CleanupFileAccess.IsMissing(path) => CleanupOutcome.Processed,
                    unchecked((int)0x80004004) or unchecked((int)0x80270000) or unchecked((int)0x80270001) => CleanupOutcome.Cancelled,
                    0x00270005 or unchecked((int)0x80270036) or unchecked((int)0x80270037) or unchecked((int)0x80270038)
                        or unchecked((int)0x8027003A) => CleanupOutcome.CannotRecycle,
                    _ => CleanupOutcome.Failed
                };
            }
            catch (COMException)
            {
                // Interop failures are reported as Failed and do not propagate.
                return CleanupOutcome.Failed;
            }
            finally
            {
                // Objects are released in reverse order of acquisition; any left null are skipped.
                Release(recycled);
                Release(transfer);
                if (handler != nint.Zero)
                {
                    Marshal.Release(handler);
                }
                Release(parent);
                Release(item);
            }
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderItem(in Guid folder, uint flags, nint token, in Guid interfaceId,
            [MarshalAs(UnmanagedType.Interface)] out NativeRecycleInterop.IShellItem item);

        [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHQueryRecycleBin(string? path, ref RecycleBinInfo summary);

        /// <summary>
        /// Field order mirrors the native structure filled by SHQueryRecycleBin: size, then bytes,
        /// then items.
        /// </summary>
        private struct RecycleBinInfo
        {
            public int Size;
            public long Bytes;
            public long Items;
        }

        /// <summary>
        /// Only RecycleItem is called; the members before it are declared so its slot order matches
        /// the native interface.
        /// </summary>
        [ComImport, Guid("00ADB003-BDE9-45C6-8E29-D09F9353E108"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITransferSource
        {
            [PreserveSig] int Advise(nint sink, out uint cookie);
            [PreserveSig] int Unadvise(uint cookie);
            [PreserveSig] int SetProperties(nint properties);
            [PreserveSig] int OpenItem(NativeRecycleInterop.IShellItem item, uint flags, in Guid id, out nint handle);
            [PreserveSig] int MoveItem(NativeRecycleInterop.IShellItem item, NativeRecycleInterop.IShellItem destination,
                [MarshalAs(UnmanagedType.LPWStr)] string? name, uint flags, out NativeRecycleInterop.IShellItem moved);
            [PreserveSig] int RecycleItem(NativeRecycleInterop.IShellItem item, NativeRecycleInterop.IShellItem destination,
                uint flags, out NativeRecycleInterop.IShellItem? recycled);
        }

        /// <summary>
        /// Tolerates null, so partly acquired objects can all be released unconditionally.
        /// </summary>
        private static void Release(object? value)
        {
            if (value is not null)
            {
                Marshal.ReleaseComObject(value);
            }
        }

        public void Dispose()
        {
            // Clearing the field after release keeps a second Dispose from releasing it again.
            Release(_recycleBin);
            _recycleBin = null;
        }
    }
}
