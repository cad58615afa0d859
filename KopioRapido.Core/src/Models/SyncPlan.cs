namespace KopioRapido.Core.Models;

/// <summary>
/// The work an operation does on a compared pair of trees, by relative path.
/// </summary>
public class SyncPlan
{
    /// <summary>Copied from the source to the destination.</summary>
    public List<string> FilesToCopy { get; set; } = new();
    /// <summary>Copied from the destination back to the source (two-way sync).</summary>
    public List<string> FilesToCopyBack { get; set; } = new();
    /// <summary>Deleted at the destination (mirror).</summary>
    public List<string> FilesToDelete { get; set; } = new();
    /// <summary>Deleted at the destination once empty, deepest first (mirror).</summary>
    public List<string> DirectoriesToDelete { get; set; } = new();
    public int FilesSkipped { get; set; }
    public long BytesToCopy { get; set; }
    public long BytesSkipped { get; set; }
    public long BytesToDelete { get; set; }
}
