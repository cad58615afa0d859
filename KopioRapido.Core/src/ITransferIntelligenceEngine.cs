using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// High-level engine that integrates all transfer intelligence components
/// </summary>
public interface ITransferIntelligenceEngine
{
    /// <summary>
    /// Performs comprehensive analysis and creates optimal transfer strategy
    /// </summary>
    Task<(StorageProfile srcProfile, StorageProfile dstProfile, FileSetProfile fileProfile, TransferStrategy strategy)> AnalyzeAndSelectStrategyAsync(
        string sourcePath, 
        string destinationPath, 
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a user-friendly explanation of why a strategy was chosen
    /// </summary>
    string GenerateUserFriendlyMessage(
        StorageProfile source,
        StorageProfile destination,
        FileSetProfile files,
        TransferStrategy strategy);
}
