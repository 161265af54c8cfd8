using System.Runtime.InteropServices;

namespace DiskLens.Core.Scanning;

/// <summary>
/// Enables SeBackupPrivilege on the process token for the life of the scope. Scans can overlap, so
/// the privilege is restored only when the last scope that enabled it is disposed. Off Windows the
/// scope does nothing.
/// </summary>
public sealed class WindowsBackupPrivilegeScope : IDisposable
{
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x8;
    private const uint PrivilegeEnabled = 0x2;
    private const int ErrorNotAllAssigned = 1300;
    private static readonly object Gate = new();
    private static int _activeScopes;
    private static bool _restoreOnRelease;
    private static Luid _backupLuid;
    private bool _disposed;

    private WindowsBackupPrivilegeScope(bool isEnabled, int? failureCode)
    {
        IsEnabled = isEnabled;
        FailureCode = failureCode;
    }

    public bool IsEnabled { get; }

    /// <summary>
    /// The Win32 error when enabling failed; 1300 means the account does not hold the privilege.
    /// </summary>
    public int? FailureCode { get; }

    public static WindowsBackupPrivilegeScope TryEnable()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new WindowsBackupPrivilegeScope(false, null);
        }

        lock (Gate)
        {
            if (_activeScopes > 0)
            {
                _activeScopes++;
                return new WindowsBackupPrivilegeScope(true, null);
            }

            if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            {
                return new WindowsBackupPrivilegeScope(false, Marshal.GetLastWin32Error());
            }

            try
            {
                if (!LookupPrivilegeValueW(null, "SeBackupPrivilege", out _backupLuid))
                {
                    return new WindowsBackupPrivilegeScope(false, Marshal.GetLastWin32Error());
                }

                var requested = new TokenPrivileges { PrivilegeCount = 1, Luid = _backupLuid, Attributes = PrivilegeEnabled };
                var adjusted = AdjustTokenPrivileges(token, false, ref requested, (uint)Marshal.SizeOf<TokenPrivileges>(), out var previous, out _);
                var error = Marshal.GetLastWin32Error();
                if (!adjusted || error == ErrorNotAllAssigned)
                {
                    return new WindowsBackupPrivilegeScope(false, error);
                }

                // A previous state with no entries means the privilege was already enabled.
                _restoreOnRelease = previous.PrivilegeCount > 0 && (previous.Attributes & PrivilegeEnabled) == 0;
                _activeScopes = 1;
                return new WindowsBackupPrivilegeScope(true, null);
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed || !IsEnabled)
        {
            return;
        }

        _disposed = true;
        lock (Gate)
        {
            if (--_activeScopes > 0 || !_restoreOnRelease)
            {
                return;
            }

            if (OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            {
                var restored = new TokenPrivileges { PrivilegeCount = 1, Luid = _backupLuid, Attributes = 0 };
                AdjustTokenPrivileges(token, false, ref restored, (uint)Marshal.SizeOf<TokenPrivileges>(), out _, out _);
                CloseHandle(token);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public Luid Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValueW(string? systemName, string name, out Luid luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(
        IntPtr tokenHandle,
        [MarshalAs(UnmanagedType.Bool)] bool disableAllPrivileges,
        ref TokenPrivileges newState,
        uint bufferLength,
        out TokenPrivileges previousState,
        out uint returnLength);
}
