namespace KopioRapido.CLI.Services;

/// <summary>
/// Result of a scheme (cloud) transfer operation.
/// </summary>
public class SchemeTransferResult
{
    /// <summary>
    /// When Success is false, Error carries the reason, and the counters show whatever had been
    /// reached by that point.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public long FilesCopied { get; set; }
    public long BytesTransferred { get; set; }
    public long FilesDeleted { get; set; }
    public long FilesSkipped { get; set; }
    public long DurationMs { get; set; }
}
