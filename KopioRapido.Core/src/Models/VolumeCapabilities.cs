namespace KopioRapido.Models;

/// <summary>
/// What the file system of a volume supports.
/// </summary>
public class VolumeCapabilities
{
    /// <summary>Copy-on-write clones (btrfs, xfs, apfs, refs).</summary>
    public bool SupportsCopyOnWrite { get; set; }
    /// <summary>The platform's native copy call (copy_file_range, CopyFile2 or copyfile).</summary>
    public bool SupportsNativeCopy { get; set; }
}
