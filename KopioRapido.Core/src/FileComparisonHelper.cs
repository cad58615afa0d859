/*
 * Scans a source and a destination tree into maps keyed by slash-separated relative path, sorts
 * every kept source file as source-only, identical, source-newer or destination-newer, and notes
 * destination-only files and folders. BuildSyncPlan turns that comparison into files to copy, copy
 * back and delete for an operation type, taking byte totals from the size maps the comparison
 * filled. BuildSingleFilePlan runs the same comparison and plan for one file and its target.
 */
using KopioRapido.Core.Models;
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Compares two trees by relative path and turns the differences into the work of an operation.
/// Files the filter excludes are left out on both sides, so they are never copied or deleted.
/// </summary>
public class FileComparisonHelper : IFileComparisonHelper
{
    /// <summary>
    /// A missing folder scans as empty, so against a missing destination every source file is
    /// source-only.
    /// </summary>
    public Task<FileComparisonResult> CompareDirectoriesAsync(string sourcePath, string destinationPath, TransferFilter? filter = null, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var result = new FileComparisonResult();
            var source = Scan(sourcePath, filter, cancellationToken);
            var destination = Scan(destinationPath, filter, cancellationToken);

            foreach (var (rel, src) in source)
                Compare(result, rel, src, destination.GetValueOrDefault(rel));

            // DestinationSizes holds every kept destination file, which BuildSyncPlan reads for
            // copy-back and delete bytes.
            foreach (var (rel, dst) in destination)
            {
                result.DestinationSizes[rel] = dst.Length;
                if (!source.ContainsKey(rel)) result.DestinationOnly.Add(rel);
            }

            // Folders are walked without the filter; one is destination-only when the source has
            // no folder at the same relative path.
            if (Directory.Exists(destinationPath))
            {
                foreach (var dir in FileSystemWalker.EnumerateDirectories(destinationPath))
                {
                    var rel = ToRelative(destinationPath, dir);
                    if (!Directory.Exists(Path.Combine(sourcePath, rel))) result.DestinationOnlyDirectories.Add(rel);
                }
            }

            // Ordinal sorting gives a stable, case-sensitive order to every list.
            foreach (var list in new[] { result.SourceOnly, result.DestinationOnly, result.Identical, result.SourceNewer, result.DestinationNewer, result.DestinationOnlyDirectories })
                list.Sort(StringComparer.Ordinal);
            return result;
        }, cancellationToken);
    }

    public SyncPlan BuildSyncPlan(string sourcePath, string destinationPath, FileComparisonResult comparison, CopyOperationType operationType)
    {
        var plan = new SyncPlan();
        var skipped = new List<string>();
        switch (operationType)
        {
            // Sync leaves destination-newer files in place and counts them as skipped.
            case CopyOperationType.Sync:
                plan.FilesToCopy.AddRange(comparison.SourceOnly.Concat(comparison.SourceNewer));
                skipped.AddRange(comparison.Identical.Concat(comparison.DestinationNewer));
                break;
            // Mirror overwrites destination-newer files too and deletes everything found only at
            // the destination.
            case CopyOperationType.Mirror:
                plan.FilesToCopy.AddRange(comparison.SourceOnly.Concat(comparison.SourceNewer).Concat(comparison.DestinationNewer));
                plan.FilesToDelete.AddRange(comparison.DestinationOnly);
                // Deepest first, so a folder is only tried once its subfolders are gone.
                plan.DirectoriesToDelete.AddRange(comparison.DestinationOnlyDirectories.OrderByDescending(d => d.Count(c => c == '/')));
                skipped.AddRange(comparison.Identical);
                break;
            // Two-way sync copies destination-only and destination-newer files back to the source.
            case CopyOperationType.BiDirectionalSync:
                plan.FilesToCopy.AddRange(comparison.SourceOnly.Concat(comparison.SourceNewer));
                plan.FilesToCopyBack.AddRange(comparison.DestinationOnly.Concat(comparison.DestinationNewer));
                skipped.AddRange(comparison.Identical);
                break;
            // Copy and Move take every kept source file, identical ones included, and skip
            // nothing.
            default:
                plan.FilesToCopy.AddRange(comparison.SourceSizes.Keys.Order(StringComparer.Ordinal));
                break;
        }

        plan.FilesSkipped = skipped.Count;
        // Every skipped list is drawn from source files, so their sizes come from SourceSizes.
        plan.BytesSkipped = skipped.Sum(f => comparison.SourceSizes[f]);
        // Forward and copy-back bytes are summed: two 100-byte copies and one 50-byte copy back
        // give 250.
        plan.BytesToCopy = plan.FilesToCopy.Sum(f => comparison.SourceSizes[f])
            + plan.FilesToCopyBack.Sum(f => comparison.DestinationSizes[f]);
        plan.BytesToDelete = plan.FilesToDelete.Sum(f => comparison.DestinationSizes[f]);
        return plan;
    }

    /// <summary>
    /// The work on a single source file and its target: skipped when the filter leaves it out, else
    /// the file is compared with its target and planned by the rules BuildSyncPlan applies to a tree.
    /// </summary>
    public static SyncPlan BuildSingleFilePlan(string sourceFile, string targetFile, CopyOperationType operationType, TransferFilter filter)
    {
        var file = new FileInfo(sourceFile);
        // A lone file is matched with its bare name as both relative path and name; a file left
        // out is reported as one skipped file.
        if (!filter.ShouldInclude(file.Name, file.Name, file.Length))
            return new SyncPlan { FilesSkipped = 1, BytesSkipped = file.Length };
        var target = new FileInfo(targetFile);
        var comparison = new FileComparisonResult();
        Compare(comparison, file.Name, file, target.Exists ? target : null);
        // Filled only when the target exists, which is the only case where copy-back or deletion
        // can read it.
        if (target.Exists) comparison.DestinationSizes[file.Name] = target.Length;
        return new FileComparisonHelper().BuildSyncPlan(sourceFile, targetFile, comparison, operationType);
    }

    /// <summary>Sorts a source file by its counterpart at the destination, if any.</summary>
    private static void Compare(FileComparisonResult result, string rel, FileInfo src, FileInfo? dst)
    {
        result.SourceSizes[rel] = src.Length;
        if (dst == null)
            result.SourceOnly.Add(rel);
        else if (src.Length == dst.Length && src.LastWriteTimeUtc == dst.LastWriteTimeUtc)
            result.Identical.Add(rel);
        else if (dst.LastWriteTimeUtc > src.LastWriteTimeUtc)
            result.DestinationNewer.Add(rel);
        else
            result.SourceNewer.Add(rel);
    }

    /// <summary>
    /// Ordinal keys keep A.txt and a.txt apart; only files the filter keeps enter the map.
    /// </summary>
    private static Dictionary<string, FileInfo> Scan(string root, TransferFilter? filter, CancellationToken ct)
    {
        var files = new Dictionary<string, FileInfo>(StringComparer.Ordinal);
        if (!Directory.Exists(root)) return files;
        foreach (var path in FileSystemWalker.EnumerateFiles(root))
        {
            ct.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            var rel = ToRelative(root, path);
            if (filter == null || filter.ShouldInclude(rel, info.Name, info.Length)) files[rel] = info;
        }
        return files;
    }

    /// <summary>
    /// Slash separators make keys the same on every platform and let Mirror count depth by slashes.
    /// </summary>
    private static string ToRelative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
}
