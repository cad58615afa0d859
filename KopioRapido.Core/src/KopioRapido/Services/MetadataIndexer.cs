/*
 * Records file metadata in the index through one background consumer. Callers queue updates with
 * UpdateIndexAsync, directly or through the background walk in ScanDirectoryAsync. The worker
 * drains the channel in batches of up to 200, hashes eligible files, and writes each batch in one
 * transaction. The shared copy-active flag blocks new scans, stops running ones and skips hashing,
 * so rows written then get a null hash. Disposal completes the channel and waits for the worker to
 * write what is still queued.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Channels;
using KopioRapido.Core.Data.Entities;
using KopioRapido.Core.Data.Repositories;
using KopioRapido.Core.Interfaces;

namespace KopioRapido.Services;

public class MetadataIndexer : IMetadataIndexer, IAsyncDisposable
{
    private readonly MetadataIndexRepository _repo;
    private readonly Channel<IndexUpdate>    _channel;
    private readonly Task                    _workerTask;
    private          bool                    _isCopyActive;

    public MetadataIndexer(MetadataIndexRepository repo)
    {
        _repo    = repo;
        // SingleReader fits the one worker loop started next. Because the channel is unbounded,
        // TryWrite only fails once the writer has been completed by DisposeAsync, and then the
        // update is dropped.
        _channel = Channel.CreateUnbounded<IndexUpdate>(new UnboundedChannelOptions { SingleReader = true });
        _workerTask = Task.Run(ProcessUpdatesAsync);
    }

    public void SetCopyActive(bool active) => _isCopyActive = active;

    public Task UpdateIndexAsync(string path, long size, DateTime lastModified)
    {
        // Determine if we should calculate the hash in the background
        // Only files under 50MB are hashed
        bool calculateHash = size > 0 && size < 50 * 1024 * 1024;

        // With a cutoff of 52,428,800 bytes, a file of 52,428,799 bytes is flagged for hashing,
        // while one of exactly 52,428,800 bytes or an empty file is not.
        _channel.Writer.TryWrite(new IndexUpdate(path, size, lastModified, calculateHash));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns as soon as the background walk is started, so awaiting it does not wait for the scan
    /// to finish.
    /// </summary>
    public async Task ScanDirectoryAsync(string path, CancellationToken ct = default)
    {
        if (_isCopyActive) return;

        // Run in background to not block the UI thread
        _ = Task.Run(async () =>
        {
            try
            {
                var dir = new DirectoryInfo(path);
                if (!dir.Exists) return;

                var files = KopioRapido.Core.FileSystemWalker.EnumerateFiles(dir.FullName).Select(f => new FileInfo(f));

                foreach (var file in files)
                {
                    // Checked per file, so a copy that starts mid-scan stops the remaining files,
                    // but updates already queued are still written.
                    if (_isCopyActive) break;
                    // A file that vanishes before its length is read is passed over, not the rest.
                    try { await UpdateIndexAsync(file.FullName, file.Length, file.LastWriteTimeUtc).ConfigureAwait(false); }
                    catch (IOException) { }
                }
            }
            catch { }
        }, ct);
    }

    private async Task ProcessUpdatesAsync()
    {
        // Returns false only after the writer is completed and the channel is empty, so the loop
        // ends once disposal has drained every update.
        while (await _channel.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            // An exception anywhere in a batch rolls back its transaction and drops that whole
            // batch, and the loop carries on with the next one.
            try
            {
                int batchSize = 0;
                var updates = new List<IndexUpdate>();
                // With 450 updates queued, this yields batches of 200, 200 and 50.
                while (batchSize < 200 && _channel.Reader.TryRead(out var update))
                {
                    updates.Add(update);
                    batchSize++;
                }

                if (updates.Count > 0)
                {
                    // Wrap batch updates in a single SQLite transaction.
                    await _repo.Connection.RunInTransactionAsync(transaction =>
                    {
                        foreach (var update in updates)
                        {
                            string? hash = null;
                            // Hashing runs inside the transaction. A row written while a copy is
                            // active replaces any earlier hash with null.
                            if (update.CalculateHash && !_isCopyActive)
                            {
                                hash = CalculateFileHash(update.Path);
                            }

                            var entity = new MetadataIndexEntity
                            {
                                Path         = update.Path,
                                Size         = update.Size,
                                LastModified = update.LastModified,
                                Hash         = hash,
                                LastScanned  = DateTime.UtcNow
                            };

                            transaction.InsertOrReplace(entity);
                        }
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Silent catch
            }
        }
    }

    private string? CalculateFileHash(string path)
    {
        try
        {
            // Yields lowercase hex of the SHA-256, 64 characters, or null if the file is missing
            // or cannot be opened for reading alongside other readers.
            if (!File.Exists(path)) return null;
            using var sha256 = SHA256.Create();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1 * 1024 * 1024);
            var hashBytes = sha256.ComputeHash(stream);
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
        catch { return null; }
    }

    public async Task<IndexedFile?> GetIndexedFileAsync(string path)
    {
        // Reads the store directly, so updates still waiting in the channel are not visible yet.
        var entity = await _repo.GetByPathAsync(path);
        if (entity == null) return null;

        return new IndexedFile(entity.Path, entity.Size, entity.LastModified, entity.Hash);
    }

    public async Task<List<IndexedFile>> GetIndexedDirectoryAsync(string directoryPath)
    {
        // List files under a particular directory prefix; "\", "%" and "_" in the path are escaped,
        // so they match only themselves
        string searchPattern = (directoryPath + Path.DirectorySeparatorChar).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // For "C:\Docs" the pattern is "C:\\Docs\\%". It matches files in nested subfolders as
        // well, but not an entry for the folder path itself.
        var entities = await _repo.QueryAsync<MetadataIndexEntity>(
            "SELECT * FROM MetadataIndex WHERE Path LIKE ? ESCAPE '\\'", searchPattern);

        return entities.Select(entity => new IndexedFile(entity.Path, entity.Size, entity.LastModified, entity.Hash)).ToList();
    }

    public async ValueTask DisposeAsync()
    {
        _channel.Writer.Complete();
        await _workerTask.ConfigureAwait(false);
    }

    private record IndexUpdate(string Path, long Size, DateTime LastModified, bool CalculateHash = false);
}
