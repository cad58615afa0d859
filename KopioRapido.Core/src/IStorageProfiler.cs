using System.Threading;
using System.Threading.Tasks;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Service for profiling storage capabilities and characteristics
/// </summary>
public interface IStorageProfiler
{
    /// <summary>
    /// Profiles the storage capabilities of a given path
    /// </summary>
    Task<StorageProfile> ProfileStorageAsync(string path, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets volume-level capabilities for the given path
    /// </summary>
    VolumeCapabilities GetVolumeCapabilities(string path);
    
    /// <summary>
    /// Checks if two paths are on the same volume (for move operations)
    /// </summary>
    bool ArePathsOnSameVolume(string path1, string path2);
}
