using KopioRapido.Core.Models;

namespace KopioRapido.Models;

/// <summary>
/// One copy, move, sync, mirror or two-way sync run with its counters. The two transfer counters
/// are public fields so parallel copies can update them with Interlocked.
/// </summary>
public class CopyOperation
{
    public int _filesTransferred;
    public long _bytesTransferred;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public CopyOperationType OperationType { get; set; }
    public CopyStatus Status { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public int FilesTransferred => _filesTransferred;
    public long BytesTransferred => _bytesTransferred;
    public int FilesSkipped { get; set; }
    public int FilesDeleted { get; set; }
    public int FilesVerified { get; set; }
    public int FilesCompressed { get; set; }
    public int InstantCopyFileCount { get; set; }
    public int NativeApiFileCount { get; set; }
    public long TotalCompressedBytes { get; set; }
    public long TotalUncompressedBytes { get; set; }
    public string? ErrorMessage { get; set; }
    public TransferFilter? Filter { get; set; }
    public List<CompletedFileInfo> CompletedFiles { get; set; } = new();
}
