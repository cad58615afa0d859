/*
 * Passes each resume request straight to the copy engine's ResumeAsync with the same id, progress
 * sink and cancellation token, and returns the operation the engine produces.
 */
using KopioRapido.Core;
using KopioRapido.Models;

namespace KopioRapido.Services;

/// <summary>
/// Resumes saved operations through the copy engine.
/// </summary>
public class FileOperationService : IFileOperationService
{
    private readonly ICopyEngine _copyEngine;

    public FileOperationService(ICopyEngine copyEngine)
    {
        _copyEngine = copyEngine;
    }

    public Task<CopyOperation> ResumeCopyAsync(string operationId, IProgress<FileTransferProgress> progress, CancellationToken ct) =>
        _copyEngine.ResumeAsync(operationId, progress, ct);
}
