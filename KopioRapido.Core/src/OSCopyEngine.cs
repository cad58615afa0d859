/*
 * Copies a file or a whole folder tree by launching the platform's copy command (robocopy or copy
 * on Windows, cp elsewhere) and then credits the shared CopyOperation with the results.
 * CopyWithOSNativeAsync picks the single-file or directory path. Each path runs its command
 * through ExecuteCommandAsync and judges the exit code with IsOSCopySuccess. Only on success does
 * it report progress, update the operation's counters atomically and append CompletedFiles
 * entries. The directory path declines before running anything when a filter is active or junk
 * files are present, and any exception, cancellation included, is logged at the top and turned
 * into false.
 */
using Serilog;
using KopioRapido.Core.Native;
using KopioRapido.Models;
using KopioRapido.Services;
using System.Diagnostics;
using ILogger = Serilog.ILogger;

namespace KopioRapido.Core
{
    public class OSCopyEngine
    {
        private readonly ILoggingService _loggingService;
        private readonly IProgressTrackerService _progressTracker;
        private readonly IResumeService _resumeService;
        private readonly IMetadataIndexer _indexer;

        public OSCopyEngine(
            ILoggingService loggingService,
            IProgressTrackerService progressTracker,
            IResumeService resumeService,
            IMetadataIndexer indexer)
        {
            _loggingService = loggingService;
            _progressTracker = progressTracker;
            _resumeService = resumeService;
            _indexer = indexer;
        }

        /// <summary>
        /// Returns true only when the command succeeded and its bookkeeping finished. A path that
        /// is neither an existing file nor an existing directory falls through to false without
        /// running anything. A cancelled token makes the process wait throw, which lands in the
        /// catch below.
        /// </summary>
        public async Task<bool> CopyWithOSNativeAsync(string sourcePath, string destinationPath, CopyOperation operation, IProgress<FileTransferProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            var osName = PlatformDetection.IsWindows ? "windows" : PlatformDetection.IsMacOS ? "macos" : "linux";
            await _loggingService.LogAsync(operation.Id, LogLevel.Info, $"Using OS-native copy ({osName}) as underlying layer for {operation.TotalFiles} files");

            try
            {
                if (File.Exists(sourcePath))
                {
                    return await CopySingleFileWithOSAsync(sourcePath, destinationPath, operation, progress, cancellationToken);
                }
                else if (Directory.Exists(sourcePath))
                {
                    return await CopyDirectoryWithOSAsync(sourcePath, destinationPath, operation, progress, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                await _loggingService.LogAsync(operation.Id, LogLevel.Warning, $"OS-native copy failed: {ex.Message}. Falling back to managed implementation.");
                return false;
            }

            return false;
        }

        private async Task<bool> CopySingleFileWithOSAsync(string sourceFile, string destFile, CopyOperation operation, IProgress<FileTransferProgress>? progress, CancellationToken cancellationToken)
        {
            var fileName = Path.GetFileName(sourceFile);
            // The FileInfo is taken from the source, so the size and last-write time reported and
            // indexed below describe the source file, not the copy.
            var fileInfo = new FileInfo(sourceFile);

            // Ensure destination directory exists
            var destDir = Path.GetDirectoryName(destFile);
            // A bare file name has no directory part, GetDirectoryName then yields an empty
            // string, and no folder is created.
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Use OS-specific command for single file copy
            var result = await ExecuteOSCopySingleFileAsync(sourceFile, destFile, cancellationToken);

            if (IsOSCopySuccess("copy", result))
            {
                // Report progress
                progress?.Report(new FileTransferProgress
                {
                    OperationId = operation.Id,
                    FileName = fileName,
                    SourcePath = sourceFile,
                    DestinationPath = destFile,
                    FileSize = fileInfo.Length,
                    BytesTransferred = fileInfo.Length,
                    IsNativeAPIUsed = true
                });

                // Update operation counters
                Interlocked.Increment(ref operation._filesTransferred);
                // The counters are CopyOperation fields, so they are changed with Interlocked; the
                // BytesTransferred and FilesTransferred read just after hand the tracker the
                // running totals.
                Interlocked.Add(ref operation._bytesTransferred, fileInfo.Length);

                // Update progress tracker
                _progressTracker.UpdateOverallProgress(operation.Id, operation.BytesTransferred, operation.FilesTransferred);

                // Add to completed files list and SQLite index
                AddCompletedFile(operation, fileName, fileInfo.Length, fileInfo.LastWriteTimeUtc);
                // The index entry is keyed on the destination path but stores the source size and
                // timestamp; on Unix, cp -p keeps the mtime so the two agree.
                await _indexer.UpdateIndexAsync(destFile, fileInfo.Length, fileInfo.LastWriteTimeUtc).ConfigureAwait(false);

                await _loggingService.LogAsync(operation.Id, LogLevel.Info, $"OS-native copy completed: {fileName} ({FormatBytes(fileInfo.Length)})");
                return true;
            }

            return false;
        }

        private async Task<bool> CopyDirectoryWithOSAsync(string sourceDir, string destDir, CopyOperation operation, IProgress<FileTransferProgress>? progress, CancellationToken cancellationToken)
        {
            // Filter-aware: if extension/size/junk criteria are active, the bulk syscall
            // can't filter anything — fall back to managed engine so the criteria apply.
            if (operation.Filter?.IsEffective() ?? false)
            {
                return false;
            }

            // Check if any file in the tree is a junk file; if so, skip native copy to avoid copying junk
            var allFilesCheck = FileSystemWalker.EnumerateFiles(sourceDir).ToArray();
            // With no filter at all the junk check still runs; only a filter whose SkipJunkFiles
            // is false lets junk through. For example, a single "._photo.jpg" anywhere in the tree
            // returns false before any folder is created.
            if (operation.Filter?.SkipJunkFiles ?? true)
            {
                if (allFilesCheck.Any(f => IsJunkFile(Path.GetFileName(f))))
                {
                    return false;
                }
            }

            Directory.CreateDirectory(destDir);

            // Count filtered files for progress baseline
            var allFiles = allFilesCheck
                .Where(f => !ShouldSkipFile(Path.GetFileName(f)))
                .ToArray();

            var files = allFiles;
            if (operation.Filter != null)
            {
                files = allFiles
                    .Where(f =>
                    {
                        var rel = Path.GetRelativePath(sourceDir, f);
                        var name = Path.GetFileName(f);
                        // A file whose size cannot be read is kept rather than dropped, so it is
                        // still counted.
                        try { var fi = new FileInfo(f); return operation.Filter.ShouldInclude(rel, name, fi.Length); }
                        catch { return true; }
                    })
                    .ToArray();
            }

            foreach (var file in files)
            {
                // Creates the parent folder of every destination file before the command runs.
                // Top-level files map to destDir itself, which already exists.
                var rel = Path.GetRelativePath(sourceDir, file);
                var target = Path.GetDirectoryName(Path.Combine(destDir, rel));
                if (!string.IsNullOrEmpty(target))
                {
                    Directory.CreateDirectory(target);
                }
            }

            // Clear the ReadOnly attribute on existing destination files so the copy can overwrite them.
            if (PlatformDetection.IsWindows && Directory.Exists(destDir))
            {
                // Going through FileSystemWalker means read-only files reached only through links
                // in the destination are left unchanged.
                ClearReadOnlyRecursive(destDir);
            }

            var result = await ExecuteOSCopyDirectoryAsync(sourceDir, destDir, cancellationToken);

            if (IsOSCopySuccess(PlatformDetection.IsWindows ? "robocopy" : "cp", result))
            {
                long totalSize = 0;
                int totalFiles = files.Length;
                // reportCadence counts every file, and only the first of each block of 16 is
                // reported. With 40 files, the files at positions 0, 16 and 32 produce progress
                // messages.
                int reportCadence = 0;

                // Update progress and counters for all copied files
                foreach (var sourceFile in files)
                {
                    var rel = Path.GetRelativePath(sourceDir, sourceFile);
                    var destFile = Path.Combine(destDir, rel);
                    var fileName = Path.GetFileName(sourceFile);
                    // Sizes are read again from the source files after the command has finished,
                    // one FileInfo per file.
                    var fileSize = new FileInfo(sourceFile).Length;

                    totalSize += fileSize;

                    // Report only a periodic sample of files (one message per 16) — bulk tasks
                    // complete almost instantly, so per-file updates just thrash the UI. Counters
                    // below must stay correct for ALL files, not just the sampled ones.
                    if ((reportCadence++ & 0x0F) == 0)
                    {
                        progress?.Report(new FileTransferProgress
                        {
                            OperationId = operation.Id,
                            FileName = fileName,
                            SourcePath = sourceFile,
                            DestinationPath = destFile,
                            FileSize = fileSize,
                            BytesTransferred = fileSize,
                            IsNativeAPIUsed = true
                        });
                    }

                    // Update operation counters for all files
                    Interlocked.Increment(ref operation._filesTransferred);
                    Interlocked.Add(ref operation._bytesTransferred, fileSize);

                    // Add to completed files list
                    var fileInfo = new FileInfo(sourceFile);
                    // Entries here carry the path relative to sourceDir, whereas the single-file
                    // path stores only the file name.
                    AddCompletedFile(operation, rel, fileSize, fileInfo.LastWriteTimeUtc);
                }

                // Hands the tracker the operation-wide counters, as the single-file path does.
                _progressTracker.UpdateOverallProgress(operation.Id, operation.BytesTransferred, operation.FilesTransferred);

                await _loggingService.LogAsync(operation.Id, LogLevel.Info, $"OS-native directory copy completed: {totalFiles} files, {FormatBytes(totalSize)}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears ReadOnly on every file under root, one at a time. A file that cannot be read or
        /// changed is skipped, and the outer catch ends the pass quietly if enumeration itself
        /// throws.
        /// </summary>
        private static void ClearReadOnlyRecursive(string root)
        {
            try
            {
                foreach (var file in FileSystemWalker.EnumerateFiles(root))
                {
                    try
                    {
                        var attrs = File.GetAttributes(file);
                        if ((attrs & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Robocopy exit 1 (files copied) gives true and 8 gives false. Every other command
        /// succeeds only on 0, so cp exiting with 1 is a failure.
        /// </summary>
        private static bool IsOSCopySuccess(string command, int exitCode)
        {
            if (command == "robocopy")
            {
                // Robocopy exit codes 0-7 mean success (possibly with extra or mismatched files);
                // 8 and above report failures.
                return exitCode >= 0 && exitCode <= 7;
            }
            return exitCode == 0;
        }

        private async Task<int> ExecuteOSCopyCommandAsync(string source, string destination, CancellationToken cancellationToken)
        {
            if (PlatformDetection.IsWindows)
            {
                return await ExecuteCommandAsync("robocopy", new[] { source, destination, "/E", "/NFL", "/NDL", "/NJH", "/NJS", "/R:0", "/W:0" }, cancellationToken);
            }
            else
            {
                return await ExecuteCommandAsync("cp", new[] { "-Rf", "--", source + "/.", destination }, cancellationToken);
            }
        }

        private async Task<int> ExecuteOSCopySingleFileAsync(string source, string destination, CancellationToken cancellationToken)
        {
            if (PlatformDetection.IsWindows)
            {
                // Use Windows copy command for single file; it is built into cmd, so cmd runs it
                return await ExecuteCommandAsync("cmd", new[] { "/c", "copy", "/Y", source, destination }, cancellationToken);
            }
            else
            {
                // Use Unix cp command for single file; keep mtime (-p) so the index/metadata still works.
                return await ExecuteCommandAsync("cp", new[] { "-pf", "--", source, destination }, cancellationToken);
            }
        }

        private async Task<int> ExecuteOSCopyDirectoryAsync(string sourceDir, string destDir, CancellationToken cancellationToken)
        {
            if (PlatformDetection.IsWindows)
            {
                // Use robocopy on Windows for directory copy. Progress is tallied in C#.
                return await ExecuteCommandAsync("robocopy", new[] { sourceDir, destDir, "/E", "/NFL", "/NDL", "/NJH", "/NJS", "/R:0", "/W:0" }, cancellationToken);
            }
            else
            {
                // Use Unix cp -R on Linux/macOS; keep mtime (-p) so metadata indexing works.
                // /. targets a directory's contents; files are handled by CopySingleFileWithOSAsync.
                return await ExecuteCommandAsync("cp", new[] { "-Rpf", "--", sourceDir + "/.", destDir }, cancellationToken);
            }
        }

        private async Task<int> ExecuteCommandAsync(string command, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
        {
            // Each argument goes into ArgumentList separately, and with UseShellExecute off no
            // shell is involved, so paths containing spaces need no quoting.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = command,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in arguments)
            {
                processStartInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(processStartInfo) ?? throw new InvalidOperationException("Failed to start process: " + command);

            // Both pipes are drained concurrently before the wait. Waiting first could block
            // forever once the child fills a pipe buffer that nobody reads.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            // On cancellation the command is killed before the exception goes on, so it does not
            // keep copying after the caller has given up.
            try { await process.WaitForExitAsync(cancellationToken); }
            catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }

            var output = await outputTask;
            var error = await errorTask;

            // Output is logged only for a non-zero exit under the fixed id "os-copy", because no
            // operation id reaches this method; a successful run leaves no log even if it wrote to
            // stderr.
            if (!string.IsNullOrEmpty(error) && process.ExitCode != 0)
            {
                await _loggingService.LogAsync("os-copy", LogLevel.Warning, $"OS copy command output: {output}");
                await _loggingService.LogAsync("os-copy", LogLevel.Warning, $"OS copy command error: {error}");
            }
            else if (process.ExitCode != 0)
            {
                // Non-zero exit with empty stderr: log the command line and the working directory
                // so the failure is at least diagnosable.
                await _loggingService.LogAsync("os-copy", LogLevel.Warning, $"OS copy [{command} {string.Join(' ', arguments)}] exited {process.ExitCode} (stderr empty), cwd={Environment.CurrentDirectory}");
            }

            // The raw exit code is returned, and each caller judges it with IsOSCopySuccess for
            // the command it ran.
            return process.ExitCode;
        }

        private void AddCompletedFile(CopyOperation operation, string fileName, long fileSize, DateTime lastWriteTime)
        {
            // LastModified keeps the timestamp passed in from the source, while CompletedAt is
            // stamped with the current UTC time.
            var completedFile = new CompletedFileInfo
            {
                RelativePath = fileName,
                FileSize = fileSize,
                LastModified = lastWriteTime,
                CompletedAt = DateTime.UtcNow
            };

            operation.CompletedFiles.Add(completedFile);
        }

        private bool ShouldSkipFile(string fileName)
        {
            // System metadata files
            return fileName == ".DS_Store" || fileName == "Thumbs.db" || fileName == "desktop.ini";
        }

        private static bool IsJunkFile(string fileName)
        {
            // Invariant lowercasing makes ".DS_Store", "THUMBS.DB" and "Desktop.INI" all match.
            // Any name starting with "._", such as "._photo.jpg", also counts as junk.
            var lower = fileName.ToLowerInvariant();
            return lower == ".ds_store" || lower == "thumbs.db" || lower == "desktop.ini" || lower.StartsWith("._");
        }

        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;

            // Divides by 1024 until the value drops below 1024 or the unit reaches TB. For
            // example, 1536 becomes "1.5 KB", 500 stays "500 B", and anything past the TB range
            // still prints in TB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            return $"{size:0.##} {sizes[order]}";
        }
    }
}
