using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LandeNo.Uninstall;

/// <summary>
/// Holds a directory open without delete sharing, so it cannot be renamed, deleted or replaced by a
/// reparse point while the pin is held (Windows only).
/// </summary>
public static class DirectoryPins
{
    const uint FileListDirectory = 0x1, ShareReadWrite = 0x1 | 0x2, OpenExisting = 3, BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    public static IDisposable Acquire(string? dir)
    {
        if (dir == null) throw new InvalidDataException("UNSAFE_PATH");
        var h = CreateFileW(dir, FileListDirectory, ShareReadWrite, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
        if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        return h;
    }
}
