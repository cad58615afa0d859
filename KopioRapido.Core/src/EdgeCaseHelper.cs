/*
 * Answers the checks a copy needs before it starts: whether a path is a reparse point, how much
 * free space its volume has and whether a copy fits, how to show a byte count, and whether two
 * paths share a filesystem. Each check catches its own exceptions and returns a fixed fallback
 * (false, -1 or true) instead of throwing. FormatAvailableSpace shows the -1 from
 * GetAvailableSpace as "Unknown".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using KopioRapido.Core.Native;

namespace KopioRapido.Core
{
    public static class EdgeCaseHelper
    {
        /// <summary>
        /// Size of the unmanaged buffer passed to statfs; only the eight bytes of f_fsid are read back.
        /// </summary>
        private const int StatfsBufferSize = 4096;

        /// <summary>
        /// Offset of f_fsid in the 64-bit statfs structure: after seven 8-byte fields on Linux, after
        /// two 4-byte and five 8-byte fields on macOS.
        /// </summary>
        private const int StatfsFsidOffsetLinux = 56;
        private const int StatfsFsidOffsetMacOS = 48;

        /// <summary>
        /// Checks if the given path is a symbolic link.
        /// </summary>
        public static bool IsSymlink(string path)
        {
            try
            {
                // Missing paths return false here, before GetAttributes, which throws for them.
                if (!File.Exists(path) && !Directory.Exists(path)) return false;
                
                var attributes = File.GetAttributes(path);
                // Any reparse point sets this attribute, so every kind is reported, not only
                // symbolic links.
                return (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if there is enough space on the drive where the path is located.
        /// </summary>
        public static bool IsDiskFull(string path, long requiredBytes)
        {
            try
            {
                var rootPath = Path.GetPathRoot(Path.GetFullPath(path)) ?? "/";

                var driveInfo = new DriveInfo(rootPath);
                // True means the volume lacks room, e.g. 500 bytes free against 1000 required; an
                // exception gives false, which reads as enough space.
                return driveInfo.AvailableFreeSpace < requiredBytes;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the available free space on the drive where the path is located, in bytes.
        /// </summary>
        public static long GetAvailableSpace(string path)
        {
            try
            {
                var rootPath = Path.GetPathRoot(Path.GetFullPath(path)) ?? "/";

                var driveInfo = new DriveInfo(rootPath);
                return driveInfo.AvailableFreeSpace;
            }
            catch
            {
                // -1 marks failure, and FormatAvailableSpace turns any negative value into
                // "Unknown".
                return -1;
            }
        }

        /// <summary>
        /// Formats a byte count into a human-readable string (KB, MB, GB).
        /// </summary>
        public static string FormatAvailableSpace(long bytes)
        {
            if (bytes < 0) return "Unknown";
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double size = bytes;
            // Divides by 1024 until the value is under 1024 or the suffix reaches TB: 1536 gives
            // "1.50 KB", while 2048 TB stays "2048.00 TB".
            while (size >= 1024 && i < suffix.Length - 1)
            {
                size /= 1024;
                i++;
            }
            return $"{size:F2} {suffix[i]}";
        }

        /// <summary>
        /// Checks if two paths are on the same filesystem (useful for hardlink support).
        /// </summary>
        public static bool IsSameFilesystem(string path1, string path2)
        {
            try
            {
                // Whole paths are compared: on Windows their drive roots, elsewhere the filesystems
                // that statfs reports for them.
                var fullPath1 = Path.GetFullPath(path1);
                var fullPath2 = Path.GetFullPath(path2);

                if (PlatformDetection.IsWindows)
                {
                    // On Windows, compare drive letters
                    var root1 = Path.GetPathRoot(fullPath1);
                    var root2 = Path.GetPathRoot(fullPath2);
                    if (string.IsNullOrEmpty(root1) || string.IsNullOrEmpty(root2)) return root1 == root2;
                    // Drive roots compare case-insensitively, so "c:\" and "C:\" match.
                    return string.Equals(root1, root2, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // On other systems, compare the values reported by statfs
                    return GetDeviceId(fullPath1) == GetDeviceId(fullPath2);
                }
            }
            catch
            {
                // Errors count as the same filesystem.
                return true; 
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int statfs(string path, IntPtr buf);

        private static long GetDeviceId(string path)
        {
            try
            {
                // A path not created yet is looked up through its nearest existing folder.
                while (!Directory.Exists(path) && !File.Exists(path) && Path.GetDirectoryName(path) is { } parent) path = parent;
                // Reads the filesystem id (f_fsid) of the statfs structure
                IntPtr buf = Marshal.AllocHGlobal(StatfsBufferSize);
                try
                {
                    // statfs returns 0 on success; any other result skips the read and ends at -1.
                    if (statfs(path, buf) == 0)
                    {
                        return Marshal.ReadInt64(buf, PlatformDetection.IsMacOS ? StatfsFsidOffsetMacOS : StatfsFsidOffsetLinux);
                    }
                }
                finally
                {
                    // Runs whether statfs succeeded, failed or threw, so the buffer is always
                    // released.
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch
            {
                // Ignore and fallback
            }
            // Two failed lookups both return -1 and therefore compare as equal.
            return -1;
        }
    }
}
