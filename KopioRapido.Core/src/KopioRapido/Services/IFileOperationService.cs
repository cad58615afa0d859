using KopioRapido.Models;

namespace KopioRapido.Services;

/// <summary>
/// File operations the commands start outside a transfer, such as resuming one.
/// </summary>
public interface IFileOperationService
{
    Task<CopyOperation> ResumeCopyAsync(string operationId, IProgress<FileTransferProgress> progress, CancellationToken ct);
}
