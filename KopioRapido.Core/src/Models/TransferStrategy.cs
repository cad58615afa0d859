namespace KopioRapido.Models;

/// <summary>
/// How the copy engine runs a transfer: how many files at once, with which buffer and copy path,
/// and what it checks. The four factories match the values of --strategy.
/// </summary>
public class TransferStrategy
{
    public TransferMode Mode { get; set; } = TransferMode.Standard;
    /// <summary>Number of files copied at the same time; 1 copies one file after another.</summary>
    public int MaxConcurrentFiles { get; set; } = 1;
    public int BufferSizeKB { get; set; } = 1024;
    /// <summary>Copy through the platform call that NativeCopyAPIs declares.</summary>
    public bool UseNativeAPI { get; set; }
    public bool UseMemoryMapped { get; set; }
    /// <summary>Hand a whole-tree copy to OSCopyEngine first.</summary>
    public bool UseOSNativeLayer { get; set; }
    public bool VerifyAfterCopy { get; set; }
    /// <summary>Retries of a file after a transient error.</summary>
    public int MaxRetries { get; set; } = 3;
    public bool UseCompression { get; set; }
    public bool UseDeltaSync { get; set; } = true;
    public string Reasoning { get; set; } = string.Empty;

    public static TransferStrategy Sequential(string reasoning) =>
        new() { Mode = TransferMode.Standard, MaxConcurrentFiles = 1, Reasoning = reasoning };

    public static TransferStrategy ParallelConservative(string reasoning) =>
        new() { Mode = TransferMode.Parallel, MaxConcurrentFiles = 2, BufferSizeKB = 256, Reasoning = reasoning };

    public static TransferStrategy ParallelModerate(string reasoning) =>
        new() { Mode = TransferMode.Parallel, MaxConcurrentFiles = 4, BufferSizeKB = 256, Reasoning = reasoning };

    public static TransferStrategy ParallelAggressive(string reasoning) =>
        new() { Mode = TransferMode.Parallel, MaxConcurrentFiles = 8, BufferSizeKB = 128, Reasoning = reasoning };
}
