using System.Collections.Concurrent;
using KopioRapido.Core.Data.Entities;
using KopioRapido.Core.Data.Repositories;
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
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ResumeService(OperationRepository operations, CompletedFileRepository completedFiles)
    {
        _operations = operations;
        _completedFiles = completedFiles;
    }

    public async Task SaveOperationStateAsync(CopyOperation operation)
    {
        List<CompletedFileInfo> files;
        lock (operation.CompletedFiles) files = operation.CompletedFiles.ToList();

        await _lock.WaitAsync();
        try
        {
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
                InstantCopyFileCount = operation.InstantCopyFileCount
            });

            var saved = _saved.GetOrAdd(operation.Id, _ => new HashSet<string>());
            foreach (var file in files)
            {
                if (!saved.Add(file.RelativePath)) continue;
                if (await _completedFiles.ContainsAsync(operation.Id, file.RelativePath)) continue;
                await _completedFiles.InsertAsync(new CompletedFileEntity
                {
                    OperationId = operation.Id,
                    RelativePath = file.RelativePath,
                    FileSize = file.FileSize,
                    LastModified = file.LastModified,
                    CompletedAt = file.CompletedAt
                });
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<CopyOperation?> LoadOperationStateAsync(string operationId)
    {
        var entity = await _operations.GetByAsync(operationId);
        if (entity == null) return null;

        var files = await _completedFiles.GetByOperationIdAsync(operationId);
        _saved[operationId] = files.Select(f => f.RelativePath).ToHashSet();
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
