using System;
using System.Runtime.InteropServices;

namespace KopioRapido.Core.Native;

/// <summary>
/// Detects the current platform and available native kernel features.
/// </summary>
public static class PlatformDetection
{
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    /// <summary>Windows CopyFile2 is available on Windows 8+</summary>
    public static bool CopyFile2Available => IsWindows;

    /// <summary>macOS clonefile is available on APFS volumes (macOS 10.12+)</summary>
    public static bool ClonefileAvailable => IsMacOS && CheckAPFSSupport();

    /// <summary>Linux copy_file_range is available on kernels 4.5+</summary>
    public static bool CopyFileRangeAvailable => IsLinux && CheckKernelVersion(4, 5);

    /// <summary>Linux io_uring is available on kernels 5.1+</summary>
    public static bool IoUringAvailable => IsLinux && CheckKernelVersion(5, 1);

    /// <summary>
    /// Always true, so ClonefileAvailable equals IsMacOS regardless of the volume's file system.
    /// </summary>
    private static bool CheckAPFSSupport() => true; // macOS 10.12+ always has clonefile API

    /// <summary>
    /// Compares major first, then minor: with 4.5 required, 5.0 passes, 4.4 fails and 4.5 passes.
    /// </summary>
    private static bool CheckKernelVersion(int major, int minor)
    {
        if (!IsLinux) return false;
        try
        {
            // On Linux this is the kernel version reported to .NET; any failure reading it counts
            // as unavailable.
            var version = Environment.OSVersion.Version;
            return version.Major > major || (version.Major == major && version.Minor >= minor);
        }
        catch { return false; }
    }
}
