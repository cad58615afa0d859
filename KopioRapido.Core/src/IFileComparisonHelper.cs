/*
 * Compares a source and a destination directory, optionally through a filter. BuildSyncPlan then
 * turns that comparison into a plan for a given operation type.
 */
using System.Threading;
using System.Threading.Tasks;
using KopioRapido.Core.Models;

namespace KopioRapido.Core;

public interface IFileComparisonHelper
{
    Task<FileComparisonResult> CompareDirectoriesAsync(string sourcePath, string destinationPath, TransferFilter? filter = null, CancellationToken cancellationToken = default);
    SyncPlan BuildSyncPlan(string sourcePath, string destinationPath, FileComparisonResult comparison, KopioRapido.Models.CopyOperationType operationType);
}
