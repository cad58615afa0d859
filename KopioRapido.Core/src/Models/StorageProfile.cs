namespace KopioRapido.Models;

/// <summary>
/// The volume holding a path.
/// </summary>
public class StorageProfile
{
    public string Path { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    /// <summary>"Unknown" when the volume could not be identified.</summary>
    public string VolumeId { get; set; } = "Unknown";
    public string FileSystem { get; set; } = string.Empty;
    public bool IsNetwork { get; set; }
    public bool IsRemovable { get; set; }
    /// <summary>Free bytes, or -1 when unknown.</summary>
    public long AvailableBytes { get; set; }
    public VolumeCapabilities Capabilities { get; set; } = new();
}
