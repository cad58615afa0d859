/*
 * Walks a single file or a directory tree on a worker thread and builds a FileSetProfile: file
 * count, total bytes, largest size, integer average, and counts of small files (up to 1 MiB) and
 * large ones (64 MiB or more). A file whose length throws IOException is left out of every count.
 */
using KopioRapido.Models;

namespace KopioRapido.Core;

/// <summary>
/// Counts and sizes the files of a file or a tree.
/// </summary>
public class FileAnalyzer : IFileAnalyzer
{
    /// <summary>
    /// Inclusive bound; FileCopyEngine also uses it to send files this size or smaller down its
    /// one-read copy path.
    /// </summary>
    public const long SmallFileMaxBytes = 1024 * 1024;
    public const long LargeFileMinBytes = 64L * 1024 * 1024;

    public Task<FileSetProfile> AnalyzeFilesAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // A path that is neither file nor folder gives a profile with every count at zero.
            var files = File.Exists(sourcePath)
                ? new[] { sourcePath }.AsEnumerable()
                : Directory.Exists(sourcePath) ? FileSystemWalker.EnumerateFiles(sourcePath) : Array.Empty<string>();
            var profile = new FileSetProfile();
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                long size;
                try { size = new FileInfo(file).Length; }
                catch (IOException) { continue; }
                profile.TotalFiles++;
                profile.TotalBytes += size;
                if (size <= SmallFileMaxBytes) profile.SmallFiles++;
                if (size >= LargeFileMinBytes) profile.LargeFiles++;
                profile.LargestFileSize = Math.Max(profile.LargestFileSize, size);
            }
            // Integer average: 3 files of 10 bytes in all give 3.
            profile.AverageFileSize = profile.TotalFiles > 0 ? profile.TotalBytes / profile.TotalFiles : 0;
            return profile;
        }, cancellationToken);
    }
}
