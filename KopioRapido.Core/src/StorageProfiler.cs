using KopioRapido.Core.Native;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Describes the volume that holds a path, from DriveInfo: the mounted volume whose root is the
/// longest prefix of the full path.
/// </summary>
public class StorageProfiler : IStorageProfiler
{
    private static readonly string[] CopyOnWriteFileSystems = { "btrfs", "xfs", "apfs", "refs" };

    public Task<StorageProfile> ProfileStorageAsync(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var drive = FindDrive(fullPath);
        return Task.FromResult(new StorageProfile
        {
            Path = fullPath,
            RootPath = drive?.RootDirectory.FullName ?? Path.GetPathRoot(fullPath) ?? "/",
            VolumeId = drive != null ? $"{FormatOf(drive)}:{drive.Name}" : "Unknown",
            FileSystem = drive != null ? FormatOf(drive) : string.Empty,
            IsNetwork = drive?.DriveType == DriveType.Network,
            IsRemovable = drive?.DriveType == DriveType.Removable,
            AvailableBytes = EdgeCaseHelper.GetAvailableSpace(fullPath),
            Capabilities = CapabilitiesOf(drive)
        });
    }

    public VolumeCapabilities GetVolumeCapabilities(string path) => CapabilitiesOf(FindDrive(Path.GetFullPath(path)));

    private static VolumeCapabilities CapabilitiesOf(DriveInfo? drive)
    {
        var format = drive != null ? FormatOf(drive).ToLowerInvariant() : string.Empty;
        return new VolumeCapabilities
        {
            SupportsCopyOnWrite = CopyOnWriteFileSystems.Contains(format),
            SupportsNativeCopy = PlatformDetection.CopyFileRangeAvailable || PlatformDetection.CopyFile2Available || PlatformDetection.IsMacOS
        };
    }

    public bool ArePathsOnSameVolume(string path1, string path2)
    {
        var drive1 = FindDrive(Path.GetFullPath(path1));
        var drive2 = FindDrive(Path.GetFullPath(path2));
        if (drive1?.Name != drive2?.Name) return false;
        return EdgeCaseHelper.IsSameFilesystem(path1, path2);
    }

    private static DriveInfo? FindDrive(string fullPath)
    {
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch { return null; }
        var comparison = PlatformDetection.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return drives
            .Where(d => IsUnder(fullPath, d.Name, comparison))
            .OrderByDescending(d => d.Name.Length)
            .FirstOrDefault();
    }

    private static bool IsUnder(string fullPath, string root, StringComparison comparison)
    {
        if (!fullPath.StartsWith(root, comparison)) return false;
        return fullPath.Length == root.Length
            || root.EndsWith(Path.DirectorySeparatorChar)
            || fullPath[root.Length] == Path.DirectorySeparatorChar;
    }

    private static string FormatOf(DriveInfo drive)
    {
        try { return drive.DriveFormat; }
        catch { return string.Empty; }
    }
}
