namespace KopioRapido.Models;

/// <summary>
/// A file an operation has finished, by its path relative to the operation's source.
/// </summary>
public class CompletedFileInfo
{
    public string RelativePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime CompletedAt { get; set; }
}
