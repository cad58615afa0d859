/*
 * Saving replaces the operation's row with its current fields, then inserts only the completed
 * files not yet recorded for that id. Loading reads the row and its file rows back into a
 * CopyOperation. It also reseeds the per-id set of saved paths, so saves after a load skip files
 * already stored. The semaphore runs saves one at a time, since they share that set and the
 * database writes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using KopioRapido.Core.Data.Entities;
using KopioRapido.Core.Data.Repositories;
using KopioRapido.Core.Models;
using KopioRapido.Models;

namespace KopioRapido.Services;

/// <summary>
/// Stores operations in the Operations table and their finished files in CompletedFiles.
/// </summary>
public class ResumeService : IResumeService
{
    private readonly OperationRepository _operations;
    private readonly CompletedFileRepository _completedFiles;
    // Relative paths already written per operation, so each save inserts only the new files.
    private readonly ConcurrentDictionary<string, HashSet<string>> _saved = new();
    /// <summary>
    /// Held across the whole save because the HashSet values are not thread-safe and are changed
    /// while the batch is built.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ResumeService(OperationRepository operations, CompletedFileRepository completedFiles)
    {
        _operations = operations;
        _completedFiles = completedFiles;
    }

    public async Task SaveOperationStateAsync(CopyOperation operation)
    {
        List<CompletedFileInfo> files;
        // Copy the list while holding its own lock, so code that adds to it under the same lock
        // can't change it mid-enumeration; the rest of the save works on this snapshot.
        lock (operation.CompletedFiles) files = operation.CompletedFiles.ToList();

        await _lock.WaitAsync();
        try
        {
            // CanResume is true for every status except Completed; the filter is kept as JSON text
            // and parsed back when loading.
            await _operations.InsertOrReplaceAsync(new OperationEntity
            {
                Id = operation.Id,
                OperationType = (int)operation.OperationType,
                Status = (int)operation.Status,
                SourcePath = operation.SourcePath,
                DestinationPath = operation.DestinationPath,
                StartTime = operation.StartTime,
                EndTime = operation.EndTime,
                TotalBytes = operation.TotalBytes,
                BytesTransferred = operation.BytesTransferred,
                TotalFiles = operation.TotalFiles,
                FilesTransferred = operation.FilesTransferred,
                ErrorMessage = operation.ErrorMessage,
                CanResume = operation.Status != CopyStatus.Completed,
                FilesDeleted = operation.FilesDeleted,
                FilesSkipped = operation.FilesSkipped,
                FilesVerified = operation.FilesVerified,
                NativeApiFileCount = operation.NativeApiFileCount,
                InstantCopyFileCount = operation.InstantCopyFileCount,
                FilterJson = JsonSerializer.Serialize(operation.Filter)
            });

            var saved = _saved.GetOrAdd(operation.Id, _ => new HashSet<string>());
            // saved.Add returns false for a path already in the set, so only new paths become
            // rows: with a and b saved and files a, b, c, only c is inserted. ToList runs this
            // filter once, inside the lock.
            var added = files.Where(f => saved.Add(f.RelativePath)).Select(f => new CompletedFileEntity
            {
                OperationId = operation.Id,
                RelativePath = f.RelativePath,
                FileSize = f.FileSize,
                LastModified = f.LastModified,
                CompletedAt = f.CompletedAt
            }).ToList();
            // One transaction for the batch; the unique index on (OperationId, RelativePath) makes
            // OR IGNORE skip rows a previous run already wrote.
            if (added.Count > 0) await _completedFiles.Connection.InsertAllAsync(added, "OR IGNORE");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<CopyOperation?> LoadOperationStateAsync(string operationId)
    {
        // An unknown id returns null before any file rows are read.
        var entity = await _operations.GetByAsync(operationId);
        if (entity == null) return null;

        var files = await _completedFiles.GetByOperationIdAsync(operationId);
        // Replacing the set with the stored paths means the next save for this id inserts only
        // files completed after this load.
        _saved[operationId] = files.Select(f => f.RelativePath).ToHashSet();
        // Enum fields come back from their stored integers and the filter from JSON, with a null
        // FilterJson giving a null Filter; the transfer counters are set through their backing
        // fields.
        return new CopyOperation
        {
            Id = entity.Id,
            OperationType = (CopyOperationType)entity.OperationType,
            Status = (CopyStatus)entity.Status,
            SourcePath = entity.SourcePath,
            DestinationPath = entity.DestinationPath,
            StartTime = entity.StartTime,
            EndTime = entity.EndTime,
            TotalBytes = entity.TotalBytes,
            _bytesTransferred = entity.BytesTransferred,
            TotalFiles = entity.TotalFiles,
            _filesTransferred = entity.FilesTransferred,
            ErrorMessage = entity.ErrorMessage,
            FilesDeleted = entity.FilesDeleted,
            FilesSkipped = entity.FilesSkipped,
            FilesVerified = entity.FilesVerified,
            NativeApiFileCount = entity.NativeApiFileCount,
            InstantCopyFileCount = entity.InstantCopyFileCount,
            Filter = entity.FilterJson == null ? null : JsonSerializer.Deserialize<TransferFilter>(entity.FilterJson),
            CompletedFiles = files.Select(f => new CompletedFileInfo
            {
                RelativePath = f.RelativePath,
                FileSize = f.FileSize,
                LastModified = f.LastModified,
                CompletedAt = f.CompletedAt
            }).ToList()
        };
    }
}
