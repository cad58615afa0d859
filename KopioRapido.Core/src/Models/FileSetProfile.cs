namespace KopioRapido.Models;

/// <summary>
/// Size profile of the files under a source path.
/// </summary>
public class FileSetProfile
{
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public int SmallFiles { get; set; }
    public int LargeFiles { get; set; }
    public long AverageFileSize { get; set; }
    public long LargestFileSize { get; set; }
}
