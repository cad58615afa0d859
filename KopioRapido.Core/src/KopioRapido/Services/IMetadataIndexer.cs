namespace KopioRapido.Services;

/// <summary>
/// Index of file metadata (size, last-write time, hash) by path.
/// </summary>
public interface IMetadataIndexer
{
    /// <summary>While a copy runs, scans stop and no hashes are computed.</summary>
    void SetCopyActive(bool active);
    Task UpdateIndexAsync(string path, long size, DateTime lastModified);
    Task ScanDirectoryAsync(string path, CancellationToken ct = default);
    Task<IndexedFile?> GetIndexedFileAsync(string path);
    Task<List<IndexedFile>> GetIndexedDirectoryAsync(string directoryPath);
}
