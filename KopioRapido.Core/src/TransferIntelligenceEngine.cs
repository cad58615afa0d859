using System.Text;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Profiles both volumes and the files, then picks the strategy that fits them.
/// </summary>
public class TransferIntelligenceEngine : ITransferIntelligenceEngine
{
    /// <summary>At least this many files, most of them small, count as many small files.</summary>
    private const int ManySmallFilesMin = 50;
    /// <summary>Up to this many files count as a few.</summary>
    private const int FewFilesMax = 10;

    private readonly IStorageProfiler _storageProfiler;
    private readonly IFileAnalyzer _fileAnalyzer;

    public TransferIntelligenceEngine(IStorageProfiler storageProfiler, IFileAnalyzer fileAnalyzer)
    {
        _storageProfiler = storageProfiler;
        _fileAnalyzer = fileAnalyzer;
    }

    public async Task<(StorageProfile srcProfile, StorageProfile dstProfile, FileSetProfile fileProfile, TransferStrategy strategy)> AnalyzeAndSelectStrategyAsync(
        string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        var source = await _storageProfiler.ProfileStorageAsync(sourcePath, cancellationToken);
        var destination = await _storageProfiler.ProfileStorageAsync(destinationPath, cancellationToken);
        var files = await _fileAnalyzer.AnalyzeFilesAsync(sourcePath, cancellationToken);
        var sameVolume = _storageProfiler.ArePathsOnSameVolume(sourcePath, destinationPath);
        var local = !source.IsNetwork && !destination.IsNetwork;

        TransferStrategy strategy;
        if (sameVolume && source.Capabilities.SupportsCopyOnWrite && files.LargeFiles > 0)
        {
            strategy = TransferStrategy.Sequential($"{files.LargeFiles} large file(s) on one {source.FileSystem} volume: clone with copy-on-write");
            strategy.Mode = TransferMode.CopyOnWrite;
            strategy.UseNativeAPI = true;
        }
        else if (files.TotalFiles >= ManySmallFilesMin && files.SmallFiles * 2 >= files.TotalFiles)
        {
            strategy = local
                ? TransferStrategy.ParallelAggressive($"{files.TotalFiles} mostly small files between local volumes: many files at once through the OS-native layer")
                : TransferStrategy.ParallelModerate($"{files.TotalFiles} mostly small files with a network side: several files at once");
            strategy.UseOSNativeLayer = local;
        }
        else if (files.TotalFiles <= FewFilesMax)
        {
            strategy = TransferStrategy.Sequential($"{files.TotalFiles} file(s), largest {EdgeCaseHelper.FormatAvailableSpace(files.LargestFileSize)}: one at a time with the native copy call and a large buffer");
            strategy.UseNativeAPI = source.Capabilities.SupportsNativeCopy;
            strategy.BufferSizeKB = 4096;
        }
        else
        {
            strategy = TransferStrategy.ParallelConservative($"{files.TotalFiles} files of mixed sizes: a few files at once");
        }

        if (destination.IsNetwork)
        {
            strategy.UseCompression = true;
            strategy.Reasoning += "; network destination: compression on";
        }

        return (source, destination, files, strategy);
    }

    public string GenerateUserFriendlyMessage(StorageProfile source, StorageProfile destination, FileSetProfile files, TransferStrategy strategy)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Source:      {Describe(source)}");
        sb.AppendLine($"Destination: {Describe(destination)}");
        sb.AppendLine($"Files:       {files.TotalFiles} files, {EdgeCaseHelper.FormatAvailableSpace(files.TotalBytes)} ({files.SmallFiles} small, {files.LargeFiles} large, largest {EdgeCaseHelper.FormatAvailableSpace(files.LargestFileSize)})");
        sb.AppendLine($"Strategy:    {strategy.Mode}, {strategy.MaxConcurrentFiles} file(s) at a time, {strategy.BufferSizeKB} KB buffer"
            + (strategy.UseNativeAPI ? ", native copy" : string.Empty)
            + (strategy.UseCompression ? ", compression" : string.Empty));
        sb.Append($"Why:         {strategy.Reasoning}");
        return sb.ToString();
    }

    private static string Describe(StorageProfile profile) =>
        $"{profile.Path} ({(string.IsNullOrEmpty(profile.FileSystem) ? "unknown file system" : profile.FileSystem)}, "
        + $"{(profile.IsNetwork ? "network" : profile.IsRemovable ? "removable" : "local")}, {EdgeCaseHelper.FormatAvailableSpace(profile.AvailableBytes)} free)";
}
