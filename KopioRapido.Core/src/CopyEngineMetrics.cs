namespace KopioRapido.Core;

/// <summary>
/// Small-file timings of one operation, in milliseconds summed over its small files.
/// </summary>
public class CopyEngineMetrics
{
    public int SmallFilesProcessed { get; set; }
    public double TotalMetadataTimeMs { get; set; }
    public double TotalOpenTimeMs { get; set; }
    public double TotalWriteTimeMs { get; set; }
    public double TotalCloseTimeMs { get; set; }
}
