namespace KopioRapido.Core.Models;

/// <summary>
/// Two trees compared by relative path ('/'-separated). Files on both sides with the same size and
/// last-write time are identical; the others differ, sorted by which side is newer.
/// </summary>
public class FileComparisonResult
{
    public List<string> SourceOnly { get; set; } = new();
    public List<string> DestinationOnly { get; set; } = new();
    public List<string> Identical { get; set; } = new();
    /// <summary>Differ, with the source newer or as old.</summary>
    public List<string> SourceNewer { get; set; } = new();
    /// <summary>Differ, with the destination newer.</summary>
    public List<string> DestinationNewer { get; set; } = new();
    /// <summary>Folders found only at the destination.</summary>
    public List<string> DestinationOnlyDirectories { get; set; } = new();
    public Dictionary<string, long> SourceSizes { get; set; } = new();
    public Dictionary<string, long> DestinationSizes { get; set; } = new();
}
