using System;
using System.Threading;
using System.Threading.Tasks;
using KopioRapido.Core.Models;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Interface for the copy engine that performs the actual file operations
/// </summary>
public interface ICopyEngine
{
    /// <summary>
    /// Copies files from source to destination according to the specified operation type
    /// </summary>
    Task<CopyOperation> CopyAsync(
        string source,
        string destination,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        TransferStrategy? strategy = null,
        TransferFilter? filter = null);

    /// <summary>
    /// Moves files from source to destination
    /// </summary>
    Task<CopyOperation> MoveAsync(
        string source,
        string destination,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        TransferStrategy? strategy = null,
        TransferFilter? filter = null);

    /// <summary>
    /// Synchronizes source to destination (one-way)
    /// </summary>
    Task<CopyOperation> SyncAsync(
        string source,
        string destination,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        TransferStrategy? strategy = null,
        TransferFilter? filter = null);

    /// <summary>
    /// Mirrors source to destination (making them identical, including deletions)
    /// </summary>
    Task<CopyOperation> MirrorAsync(
        string source,
        string destination,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        TransferStrategy? strategy = null,
        TransferFilter? filter = null);
        
    /// <summary>
    /// Synchronizes in both directions
    /// </summary>
    Task<CopyOperation> BiDirectionalSyncAsync(
        string source,
        string destination,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default,
        TransferStrategy? strategy = null,
        TransferFilter? filter = null);
        
    /// <summary>
    /// Resumes a previously interrupted operation
    /// </summary>
    Task<CopyOperation> ResumeAsync(
        string operationId,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
        
    /// <summary>
    /// Cancels an ongoing operation
    /// </summary>
    void CancelOperation(string operationId);
}
