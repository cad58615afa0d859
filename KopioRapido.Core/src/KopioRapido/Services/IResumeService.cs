using KopioRapido.Models;

namespace KopioRapido.Services;

/// <summary>
/// Saves operations with their completed files, so an interrupted one can be resumed.
/// </summary>
public interface IResumeService
{
    Task SaveOperationStateAsync(CopyOperation operation);
    /// <summary>Returns null for an unknown id.</summary>
    Task<CopyOperation?> LoadOperationStateAsync(string operationId);
}
