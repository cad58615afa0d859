using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Interface for analyzing files to determine their characteristics
/// </summary>
public interface IFileAnalyzer
{
    /// <summary>
    /// Builds a profile of the files under the source path.
    /// </summary>
    Task<FileSetProfile> AnalyzeFilesAsync(string sourcePath, CancellationToken cancellationToken = default);
}
