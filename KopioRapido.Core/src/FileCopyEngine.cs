/*
 * Runs copy, move, sync, mirror and two-way sync operations on local files and folder trees. Each
 * run builds its list of files (through IFileComparisonHelper for the sync types), checks the free
 * space at the destination, then copies with the strategy's path: delta sync of a large file that
 * already exists, a copy-on-write clone, a memory-mapped copy, the platform's native copy call or
 * plain streams. State is saved through IResumeService at the start, once planned, every few
 * files or every second, and at the end, so a failed, cancelled or killed operation can be
 * resumed by its Id.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using KopioRapido.Core.Hashing;
using KopioRapido.Core.Models;
using KopioRapido.Core.Native;
using KopioRapido.Models;
using KopioRapido.Services;

namespace KopioRapido.Core;

/// <summary>
/// Several operations can run on one instance at once: _running maps each operation Id to its
/// cancellation source for CancelOperation, and _metrics collects small-file timings per Id for
/// GetMetrics.
/// </summary>
public class FileCopyEngine : ICopyEngine
{
    /// <summary>An existing destination file at least this large is delta-synced.</summary>
    public const long DeltaSyncMinBytes = 1024 * 1024;
    /// <summary>
    /// Block size for delta-sync hashing and for the comparison reads of verification.
    /// </summary>
    private const int DeltaBlockSize = 64 * 1024;
    /// <summary>State is saved after this many files, or once this much time has passed.</summary>
    private const int StateSaveInterval = 100;
    /// <summary>
    /// Paired with StateSaveInterval: a save follows every 100th completed file or the first
    /// completion more than a second after the last save.
    /// </summary>
    private static readonly TimeSpan StateSaveMaxAge = TimeSpan.FromSeconds(1);

    private readonly ILoggingService _logging;
    private readonly IProgressTrackerService _progressTracker;
    private readonly IResumeService _resumeService;
    private readonly IMetadataIndexer _indexer;
    private readonly OSCopyEngine _osCopyEngine;
    private readonly IFileComparisonHelper _comparer;
    private readonly IStorageProfiler _storageProfiler;
    /// <summary>
    /// Entries are added when RunAsync starts and removed when it ends; once it is empty the
    /// indexer is told no copy is running.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();
    /// <summary>
    /// Not cleared here, so an operation's metrics stay readable after it ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, CopyEngineMetrics> _metrics = new();

    public FileCopyEngine(
        ILoggingService logging,
        IProgressTrackerService progressTracker,
        IResumeService resumeService,
        IMetadataIndexer indexer,
        OSCopyEngine osCopyEngine,
        IFileComparisonHelper comparer,
        IStorageProfiler storageProfiler)
    {
        _logging = logging;
        _progressTracker = progressTracker;
        _resumeService = resumeService;
        _indexer = indexer;
        _osCopyEngine = osCopyEngine;
        _comparer = comparer;
        _storageProfiler = storageProfiler;
    }

    /// <summary>
    /// For copy-back work Source lies in the destination tree and Destination in the source tree;
    /// RelativePath is the key recorded in CompletedFiles and checked on resume.
    /// </summary>
    private sealed record FileWork(string Source, string Destination, string RelativePath, long Size);

    /// <summary>
    /// What PlanAsync produces: files to copy and, for mirror, relative paths to delete under the
    /// destination.
    /// </summary>
    private sealed class WorkPlan
    {
        public List<FileWork> Copies { get; } = new();
        public List<string> FilesToDelete { get; } = new();
        public List<string> DirectoriesToDelete { get; } = new();
        /// <summary>True when the filter left no file of the source tree out.</summary>
        public bool WholeTree { get; set; }
    }

    /// <summary>
    /// Each public form builds a fresh operation with full paths and the start time, then shares
    /// RunAsync.
    /// </summary>
    public Task<CopyOperation> CopyAsync(string source, string destination, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        RunAsync(NewOperation(CopyOperationType.Copy, source, destination, filter), progress, strategy, cancellationToken);

    public Task<CopyOperation> MoveAsync(string source, string destination, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        RunAsync(NewOperation(CopyOperationType.Move, source, destination, filter), progress, strategy, cancellationToken);

    public Task<CopyOperation> SyncAsync(string source, string destination, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        RunAsync(NewOperation(CopyOperationType.Sync, source, destination, filter), progress, strategy, cancellationToken);

    public Task<CopyOperation> MirrorAsync(string source, string destination, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        RunAsync(NewOperation(CopyOperationType.Mirror, source, destination, filter), progress, strategy, cancellationToken);

    public Task<CopyOperation> BiDirectionalSyncAsync(string source, string destination, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        RunAsync(NewOperation(CopyOperationType.BiDirectionalSync, source, destination, filter), progress, strategy, cancellationToken);

    // The forms with a credential are for remote endpoints; local paths need none, so it is not used.
    public Task<CopyOperation> MoveAsync(string source, string destination, object? credential, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        MoveAsync(source, destination, progress, cancellationToken, strategy, filter);

    public Task<CopyOperation> SyncAsync(string source, string destination, object? credential, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        SyncAsync(source, destination, progress, cancellationToken, strategy, filter);

    public Task<CopyOperation> MirrorAsync(string source, string destination, object? credential, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        MirrorAsync(source, destination, progress, cancellationToken, strategy, filter);

    public Task<CopyOperation> BiDirectionalSyncAsync(string source, string destination, object? credential, IProgress<FileTransferProgress>? progress = null,
        CancellationToken cancellationToken = default, TransferStrategy? strategy = null, TransferFilter? filter = null) =>
        BiDirectionalSyncAsync(source, destination, progress, cancellationToken, strategy, filter);

    /// <summary>
    /// Loads the saved operation and runs it again; RunAsync rebuilds the plan and leaves out every
    /// relative path already in CompletedFiles. No strategy is passed, so the sequential default
    /// applies.
    /// </summary>
    public async Task<CopyOperation> ResumeAsync(string operationId, IProgress<FileTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var operation = await _resumeService.LoadOperationStateAsync(operationId)
            ?? throw new InvalidOperationException($"Operation {operationId} not found");
        // A completed operation is returned as saved, without rerunning.
        if (operation.Status == CopyStatus.Completed) return operation;
        await _logging.LogAsync(operationId, LogLevel.Info, $"Resuming with {operation.CompletedFiles.Count} file(s) already completed");
        return await RunAsync(operation, progress, null, cancellationToken);
    }

    public void CancelOperation(string operationId)
    {
        // An unknown or finished Id does nothing.
        if (_running.TryGetValue(operationId, out var cts)) cts.Cancel();
    }

    public CopyEngineMetrics? GetMetrics(string operationId) =>
        _metrics.TryGetValue(operationId, out var metrics) ? metrics : null;

    /// <summary>
    /// Full paths are fixed here, so the prefix test of the free-space check and the saved state do
    /// not depend on the current folder later.
    /// </summary>
    private static CopyOperation NewOperation(CopyOperationType type, string source, string destination, TransferFilter? filter) => new()
    {
        OperationType = type,
        SourcePath = Path.GetFullPath(source),
        DestinationPath = Path.GetFullPath(destination),
        StartTime = DateTime.UtcNow,
        Filter = filter
    };

    /// <summary>
    /// Order: reset state, register for cancellation, save, report the Id, plan, save again with
    /// totals, then rename or copy, delete extras and moved sources. Every outcome ends in one
    /// final save and log line, so a cancelled or failed run keeps its completed files for
    /// ResumeAsync.
    /// </summary>
    private async Task<CopyOperation> RunAsync(CopyOperation op, IProgress<FileTransferProgress>? progress, TransferStrategy? strategy, CancellationToken cancellationToken)
    {
        // A null strategy, as on resume, means one file at a time.
        strategy ??= TransferStrategy.Sequential("Default strategy");
        op.Filter ??= new TransferFilter();
        // Status, error and end time are reset so a resumed operation starts clean.
        op.Status = CopyStatus.Running;
        op.ErrorMessage = null;
        op.EndTime = null;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _running[op.Id] = cts;
        _indexer.SetCopyActive(true);
        HashSet<string> done;
        // Files already completed, read under the same lock RecordCompletedAsync holds while
        // adding.
        lock (op.CompletedFiles) done = op.CompletedFiles.Select(f => f.RelativePath).ToHashSet(StringComparer.Ordinal);

        try
        {
            // Saved before any work, so even a run that fails at once has state to find by Id.
            await _resumeService.SaveOperationStateAsync(op);
            // This report has no file name; the CLI takes the Id from it.
            progress?.Report(new FileTransferProgress { OperationId = op.Id, SourcePath = op.SourcePath, DestinationPath = op.DestinationPath });
            await _logging.LogAsync(op.Id, LogLevel.Info, $"{op.OperationType} {op.SourcePath} -> {op.DestinationPath}: {strategy.Reasoning}");

            // Thrown inside the try, so it ends as Failed with this message.
            if (!File.Exists(op.SourcePath) && !Directory.Exists(op.SourcePath))
                throw new FileNotFoundException($"Source path does not exist: {op.SourcePath}");

            // Totals cover all planned work and pending only what is not done yet: 10 planned with
            // 4 completed gives TotalFiles 10 and 6 pending.
            var plan = await PlanAsync(op, cts.Token);
            op.TotalFiles = plan.Copies.Count;
            op.TotalBytes = plan.Copies.Sum(w => w.Size);
            var pending = plan.Copies.Where(w => !done.Contains(w.RelativePath)).ToList();
            await _resumeService.SaveOperationStateAsync(op);

            // A move within one volume is done by rename; the destination may not exist yet, so
            // its nearest existing ancestor is probed.
            if (op.OperationType == CopyOperationType.Move
                && _storageProfiler.ArePathsOnSameVolume(op.SourcePath, ExistingAncestor(op.DestinationPath)))
            {
                await RenameAsync(op, plan, pending, progress, cts.Token);
            }
            else
            {
                // Only pending files that land under the destination root count toward the space
                // needed; copy-back files land in the source tree.
                CheckFreeSpace(op.DestinationPath, pending.Where(w => w.Destination.StartsWith(op.DestinationPath, StringComparison.Ordinal)).Sum(w => w.Size));
                // The OS-native layer is tried only for a fresh copy of a folder without
                // verification; its call is last in the chain, so it runs only when all the rest
                // holds, and false falls back to the per-file copy.
                var handedToOs = strategy.UseOSNativeLayer && op.OperationType == CopyOperationType.Copy
                    && Directory.Exists(op.SourcePath) && done.Count == 0 && !strategy.VerifyAfterCopy
                    && await _osCopyEngine.CopyWithOSNativeAsync(op.SourcePath, op.DestinationPath, op, progress, cts.Token);
                // When the OS layer did the copy, no failures are known.
                var failures = handedToOs ? new List<string>() : await CopyFilesAsync(op, pending, strategy, progress, cts.Token);

                // Deletions and the removal of moved sources run even when some copies failed; the
                // failure is thrown after them, naming the count and the first message.
                DeleteExtras(op, plan);
                if (op.OperationType == CopyOperationType.Move) DeleteMovedSources(op, plan);
                if (failures.Count > 0)
                    throw new IOException($"{failures.Count} file(s) failed: {failures[0]}");
            }

            op.Status = CopyStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including through CancelOperation, is not an error; the state saved
            // below keeps the completed files.
            op.Status = CopyStatus.Cancelled;
            op.ErrorMessage = "Operation was cancelled";
        }
        catch (Exception ex)
        {
            op.Status = CopyStatus.Failed;
            op.ErrorMessage = ex.Message;
        }
        finally
        {
            // The indexer's flag stays on while any other operation still runs.
            _running.TryRemove(op.Id, out _);
            if (_running.IsEmpty) _indexer.SetCopyActive(false);
        }

        // The final state is saved after the status is set, whatever the outcome.
        op.EndTime = DateTime.UtcNow;
        await _resumeService.SaveOperationStateAsync(op);
        await _logging.LogAsync(op.Id, op.Status == CopyStatus.Completed ? LogLevel.Info : LogLevel.Error,
            $"{op.OperationType} {op.Status}: {op.FilesTransferred} file(s), {op.BytesTransferred} bytes, {op.FilesSkipped} skipped, {op.FilesDeleted} deleted"
            + (op.ErrorMessage != null ? $" ({op.ErrorMessage})" : string.Empty));
        return op;
    }

    /// <summary>
    /// Turns the operation into file work: a single file through the single-file plan, Copy and
    /// Move by listing every included file, and the sync types through a tree comparison.
    /// </summary>
    private async Task<WorkPlan> PlanAsync(CopyOperation op, CancellationToken ct)
    {
        var plan = new WorkPlan();
        var filter = op.Filter!;
        if (File.Exists(op.SourcePath))
        {
            var name = Path.GetFileName(op.SourcePath);
            var destination = Directory.Exists(op.DestinationPath) ? Path.Combine(op.DestinationPath, name) : op.DestinationPath;
            var single = FileComparisonHelper.BuildSingleFilePlan(op.SourcePath, destination, op.OperationType, filter);
            op.FilesSkipped += single.FilesSkipped;
            // A two-way sync where the target is newer copies the target back over the source
            // file.
            if (single.FilesToCopyBack.Count > 0)
                plan.Copies.Add(new FileWork(destination, op.SourcePath, name, single.BytesToCopy));
            else if (single.FilesToCopy.Count > 0)
                plan.Copies.Add(new FileWork(op.SourcePath, destination, name, single.BytesToCopy));
            return plan;
        }

        // Copy and Move do not look at the destination: every included file is copied over
        // whatever is there.
        if (op.OperationType is CopyOperationType.Copy or CopyOperationType.Move)
        {
            var all = 0;
            foreach (var path in FileSystemWalker.EnumerateFiles(op.SourcePath))
            {
                ct.ThrowIfCancellationRequested();
                all++;
                var info = new FileInfo(path);
                var rel = Path.GetRelativePath(op.SourcePath, path).Replace(Path.DirectorySeparatorChar, '/');
                if (filter.ShouldInclude(rel, info.Name, info.Length))
                    plan.Copies.Add(new FileWork(path, Path.Combine(op.DestinationPath, rel), rel, info.Length));
            }
            // True only when the filter dropped nothing: 5 files with 1 excluded gives false,
            // which rules out renaming the whole folder.
            plan.WholeTree = all == plan.Copies.Count;
            return plan;
        }

        var comparison = await _comparer.CompareDirectoriesAsync(op.SourcePath, op.DestinationPath, filter, ct);
        var syncPlan = _comparer.BuildSyncPlan(op.SourcePath, op.DestinationPath, comparison, op.OperationType);
        // Sizes come from the comparison's maps: source sizes for forward copies, destination
        // sizes for copy-back.
        plan.Copies.AddRange(syncPlan.FilesToCopy.Select(rel =>
            new FileWork(Path.Combine(op.SourcePath, rel), Path.Combine(op.DestinationPath, rel), rel, comparison.SourceSizes[rel])));
        plan.Copies.AddRange(syncPlan.FilesToCopyBack.Select(rel =>
            new FileWork(Path.Combine(op.DestinationPath, rel), Path.Combine(op.SourcePath, rel), rel, comparison.DestinationSizes[rel])));
        plan.FilesToDelete.AddRange(syncPlan.FilesToDelete);
        plan.DirectoriesToDelete.AddRange(syncPlan.DirectoriesToDelete);
        // Skipped files add to the operation's count; they are not copy work.
        op.FilesSkipped += syncPlan.FilesSkipped;
        return plan;
    }

    /// <summary>
    /// Zero bytes needs no check; otherwise the nearest existing folder is probed, since the
    /// destination may not exist yet, and a shortfall throws with needed and available space.
    /// </summary>
    private static void CheckFreeSpace(string destination, long requiredBytes)
    {
        var probe = ExistingAncestor(destination);
        if (requiredBytes > 0 && EdgeCaseHelper.IsDiskFull(probe, requiredBytes))
        {
            throw new IOException($"Not enough free space at the destination: {EdgeCaseHelper.FormatAvailableSpace(requiredBytes)} needed, "
                + $"{EdgeCaseHelper.FormatAvailableSpace(EdgeCaseHelper.GetAvailableSpace(probe))} available");
        }
    }

    /// <summary>
    /// Walks up parent by parent until a path exists; at the root GetDirectoryName returns null and
    /// the root is returned as it is.
    /// </summary>
    private static string ExistingAncestor(string path)
    {
        var current = Path.GetFullPath(path);
        while (!Directory.Exists(current) && !File.Exists(current))
        {
            var parent = Path.GetDirectoryName(current);
            if (parent == null) break;
            current = parent;
        }
        return current;
    }

    /// <summary>
    /// Same-volume move: the whole tree is renamed when the destination does not exist yet and the
    /// filter keeps every file; otherwise each file is renamed on its own.
    /// </summary>
    private async Task RenameAsync(CopyOperation op, WorkPlan plan, List<FileWork> pending, IProgress<FileTransferProgress>? progress, CancellationToken ct)
    {
        // The whole-folder rename needs a folder source, no filtered-out file, nothing completed
        // yet and no destination folder; any IOException falls back to moving file by file.
        if (Directory.Exists(op.SourcePath) && plan.WholeTree && pending.Count == plan.Copies.Count && !Directory.Exists(op.DestinationPath))
        {
            try
            {
                // Directory.Move needs the destination's parent to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(op.DestinationPath)!);
                Directory.Move(op.SourcePath, op.DestinationPath);
                // Each file is then recorded at its new path, which RecordCompletedAsync reads for
                // the write time.
                foreach (var work in pending) await RecordCompletedAsync(op, work, progress);
                return;
            }
            catch (IOException ex)
            {
                await _logging.LogAsync(op.Id, LogLevel.Warning, $"Directory rename failed ({ex.Message}); moving file by file");
            }
        }

        foreach (var work in pending)
        {
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(work.Destination)!);
            // Replaces any file already at the destination.
            File.Move(work.Source, work.Destination, overwrite: true);
            await RecordCompletedAsync(op, work, progress);
        }
        // Folders emptied by the moves are removed, the source root too once it is empty.
        if (Directory.Exists(op.SourcePath)) RemoveEmptyDirectories(op.SourcePath);
    }

    /// <summary>
    /// Copies pending files in parallel up to MaxConcurrentFiles; a file's failure is logged and
    /// collected without stopping the others, while cancellation ends the loop and propagates.
    /// </summary>
    private async Task<List<string>> CopyFilesAsync(CopyOperation op, List<FileWork> pending, TransferStrategy strategy,
        IProgress<FileTransferProgress>? progress, CancellationToken ct)
    {
        var failures = new ConcurrentQueue<string>();
        var completed = 0;
        var lastSave = Stopwatch.StartNew();
        // At least one task, even when the strategy gives 0 or less.
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, strategy.MaxConcurrentFiles), CancellationToken = ct };
        await Parallel.ForEachAsync(pending, options, async (work, token) =>
        {
            try
            {
                await CopyWithRetriesAsync(op, work, strategy, progress, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failures.Enqueue($"{work.RelativePath}: {ex.Message}");
                await _logging.LogAsync(op.Id, LogLevel.Error, $"Failed {work.RelativePath} ({Classify(ex)}): {ex.Message}");
                return;
            }
            // Progress is null here because CopyFileAsync already reported the file; a second
            // report would count it twice.
            await RecordCompletedAsync(op, work, null);
            // Saves on every 100th completion or after more than a second since the last save: 250
            // quick files save at least at 100 and 200.
            if (Interlocked.Increment(ref completed) % StateSaveInterval == 0 || lastSave.Elapsed > StateSaveMaxAge)
            {
                lastSave.Restart();
                await _resumeService.SaveOperationStateAsync(op);
            }
        });
        return failures.ToList();
    }

    /// <summary>
    /// Retries only errors Classify calls transient, up to MaxRetries more times, waiting 100 ms
    /// times the attempt number. With MaxRetries 2: three tries with 100 and 200 ms waits. Other
    /// errors and the last failure propagate.
    /// </summary>
    private async Task CopyWithRetriesAsync(CopyOperation op, FileWork work, TransferStrategy strategy,
        IProgress<FileTransferProgress>? progress, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await CopyFileAsync(op, work, strategy, progress, ct);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt < strategy.MaxRetries && Classify(ex) == ErrorCategory.Transient)
            {
                await _logging.LogAsync(op.Id, LogLevel.Warning, $"Retry {attempt + 1} of {work.RelativePath}: {ex.Message}");
                await Task.Delay(100 * (attempt + 1), ct);
            }
        }
    }

    /// <summary>
    /// Picks one path in order: delta sync, native or clone copy, memory-mapped copy, small-file
    /// copy, buffered streams; when the native copy returns false the later paths are tried in the
    /// same order.
    /// </summary>
    private async Task CopyFileAsync(CopyOperation op, FileWork work, TransferStrategy strategy,
        IProgress<FileTransferProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var nativeUsed = false;
        var existing = new FileInfo(work.Destination);
        // Delta sync needs a non-empty existing destination, the strategy's consent and a source
        // of at least 1 MiB.
        if (existing.Exists && strategy.UseDeltaSync && work.Size >= DeltaSyncMinBytes && existing.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(work.Destination)!);
            var written = await DeltaSyncAsync(work, ct);
            await _logging.LogAsync(op.Id, LogLevel.Info, $"Delta sync {work.RelativePath}: {written} of {work.Size} bytes written");
        }
        else if ((strategy.Mode == TransferMode.CopyOnWrite || strategy.UseNativeAPI) && TryNativeCopy(work, strategy.Mode == TransferMode.CopyOnWrite))
        {
            nativeUsed = true;
            // Counted as an instant copy only when the destination volume supports copy-on-write;
            // otherwise as a native API copy.
            var cloned = strategy.Mode == TransferMode.CopyOnWrite && _storageProfiler.GetVolumeCapabilities(work.Destination).SupportsCopyOnWrite;
            // Locked because parallel copy tasks update the same counters.
            lock (op)
            {
                if (cloned) op.InstantCopyFileCount++;
                else op.NativeApiFileCount++;
            }
        }
        else if (strategy.UseMemoryMapped && work.Size > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(work.Destination)!);
            await CopyMemoryMappedAsync(work, strategy.BufferSizeKB * 1024, ct);
        }
        else if (work.Size <= FileAnalyzer.SmallFileMaxBytes)
        {
            // Files up to 1 MiB take the timed one-read, one-write path.
            await CopySmallFileAsync(op.Id, work, ct);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(work.Destination)!);
            await CopyStreamAsync(work, strategy.BufferSizeKB * 1024, ct);
        }
        // Giving the copy the source's write time lets a later comparison see equal length and
        // time, so the file counts as identical and is skipped.
        File.SetLastWriteTimeUtc(work.Destination, File.GetLastWriteTimeUtc(work.Source));

        // Reported before verification, so a file that then fails verification has already moved
        // the progress bar.
        ReportFile(progress, op, work, nativeUsed);

        // A mismatch throws InvalidDataException, which Classify treats as persistent, so the file
        // is not retried.
        if (strategy.VerifyAfterCopy)
        {
            if (!await ContentsEqualAsync(work.Source, work.Destination, ct))
                throw new InvalidDataException($"verification failed, the copy differs from the source");
            lock (op) op.FilesVerified++;
        }
    }

    /// <summary>
    /// Counts the file, adds it to CompletedFiles for resume, and updates the tracker and the
    /// metadata index; the write time is read back from the destination.
    /// </summary>
    private async Task RecordCompletedAsync(CopyOperation op, FileWork work, IProgress<FileTransferProgress>? progress)
    {
        // Interlocked on the backing fields, since parallel tasks finish at the same time.
        Interlocked.Increment(ref op._filesTransferred);
        Interlocked.Add(ref op._bytesTransferred, work.Size);
        var lastWrite = File.GetLastWriteTimeUtc(work.Destination);
        lock (op.CompletedFiles)
        {
            op.CompletedFiles.Add(new CompletedFileInfo
            {
                RelativePath = work.RelativePath,
                FileSize = work.Size,
                LastModified = lastWrite,
                CompletedAt = DateTime.UtcNow
            });
        }
        ReportFile(progress, op, work, nativeUsed: false);
        _progressTracker.UpdateOverallProgress(op.Id, op.BytesTransferred, op.FilesTransferred);
        await _indexer.UpdateIndexAsync(work.Destination, work.Size, lastWrite);
    }

    private static void ReportFile(IProgress<FileTransferProgress>? progress, CopyOperation op, FileWork work, bool nativeUsed) =>
        progress?.Report(new FileTransferProgress
        {
            OperationId = op.Id,
            FileName = Path.GetFileName(work.Destination),
            SourcePath = work.Source,
            DestinationPath = work.Destination,
            FileSize = work.Size,
            BytesTransferred = work.Size,
            IsNativeAPIUsed = nativeUsed
        });

    /// <summary>
    /// Deletes mirror extras: files first, then folders in the plan's deepest-first order; each
    /// removed folder is also counted in FilesDeleted.
    /// </summary>
    private void DeleteExtras(CopyOperation op, WorkPlan plan)
    {
        foreach (var rel in plan.FilesToDelete)
        {
            File.Delete(Path.Combine(op.DestinationPath, rel));
            lock (op) op.FilesDeleted++;
        }
        foreach (var rel in plan.DirectoriesToDelete)
        {
            try
            {
                // Not recursive: a folder that still holds files throws IOException and is kept.
                Directory.Delete(Path.Combine(op.DestinationPath, rel), recursive: false);
                lock (op) op.FilesDeleted++;
            }
            catch (IOException)
            {
                // Still holds files the filter left alone.
            }
        }
    }

    /// <summary>
    /// Only sources whose copy completed are deleted, so files that failed stay in the source tree.
    /// </summary>
    private static void DeleteMovedSources(CopyOperation op, WorkPlan plan)
    {
        HashSet<string> done;
        lock (op.CompletedFiles) done = op.CompletedFiles.Select(f => f.RelativePath).ToHashSet(StringComparer.Ordinal);
        foreach (var work in plan.Copies.Where(w => done.Contains(w.RelativePath)))
            File.Delete(work.Source);
        if (Directory.Exists(op.SourcePath)) RemoveEmptyDirectories(op.SourcePath);
    }

    /// <summary>Removes the empty folders of a tree, deepest first, and the root once it is empty.</summary>
    public static void RemoveEmptyDirectories(string root)
    {
        // Longer paths come first so subfolders go before their parents; the root comes last.
        foreach (var dir in FileSystemWalker.EnumerateDirectories(root).OrderByDescending(d => d.Length).Append(root))
        {
            try
            {
                // A folder that is not empty stays; an IOException is ignored and the next folder
                // tried.
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Hashes each block of both files with XxHash64 and writes only the blocks that differ, then
    /// any missing tail. Returns the bytes written.
    /// </summary>
    private static async Task<long> DeltaSyncAsync(FileWork work, CancellationToken ct)
    {
        // Opened without truncation so unchanged blocks stay in place. Example: a 200 KiB source
        // over a 150 KiB destination compares the blocks at 0 and 64 KiB and writes those at 128
        // and 192 KiB, returning 72 KiB plus any earlier block that differed.
        await using var input = new FileStream(work.Source, FileMode.Open, FileAccess.Read, FileShare.Read, DeltaBlockSize, useAsync: true);
        await using var output = new FileStream(work.Destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None, DeltaBlockSize, useAsync: true);
        var sourceBlock = new byte[DeltaBlockSize];
        var destinationBlock = new byte[DeltaBlockSize];
        var destinationLength = output.Length;
        long offset = 0, written = 0;
        int read;
        // Fills a whole block unless the source ends first.
        while ((read = await input.ReadAtLeastAsync(sourceBlock, DeltaBlockSize, throwOnEndOfStream: false, ct)) > 0)
        {
            var same = false;
            // Only blocks lying wholly inside the existing destination are compared; the rest are
            // written.
            if (offset + read <= destinationLength)
            {
                output.Position = offset;
                var existing = await output.ReadAtLeastAsync(destinationBlock.AsMemory(0, read), read, throwOnEndOfStream: false, ct);
                // Blocks count as equal when their XxHash64 digests match.
                same = existing == read && Hash(sourceBlock, read) == Hash(destinationBlock, read);
            }
            if (!same)
            {
                output.Position = offset;
                await output.WriteAsync(sourceBlock.AsMemory(0, read), ct);
                written += read;
            }
            offset += read;
        }
        // Trims the destination when it was longer than the source.
        output.SetLength(offset);
        return written;
    }

    /// <summary>
    /// A new hasher per block; the digest covers only the first length bytes.
    /// </summary>
    private static ulong Hash(byte[] block, int length)
    {
        var hash = new XxHash64();
        hash.Append(block.AsSpan(0, length));
        return hash.Digest();
    }

    /// <summary>
    /// Copies with the call NativeCopyAPIs declares for this platform: copy_file_range on Linux
    /// (which reflinks on file systems that support it), copyfile on macOS (cloning when asked),
    /// CopyFile2 on Windows. Returns false when the call is unavailable or fails.
    /// </summary>
    private static bool TryNativeCopy(FileWork work, bool clone)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(work.Destination)!);
            // copy_file_range copies in chunks of at most 1 GiB; the call advances both offsets
            // passed by ref.
            if (PlatformDetection.CopyFileRangeAvailable)
            {
                using var input = new FileStream(work.Source, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
                using var output = new FileStream(work.Destination, FileMode.Create, FileAccess.Write, FileShare.None, 1);
                var fdIn = (int)input.SafeFileHandle.DangerousGetHandle();
                var fdOut = (int)output.SafeFileHandle.DangerousGetHandle();
                long offIn = 0, offOut = 0, remaining = input.Length;
                while (remaining > 0)
                {
                    var copied = NativeCopyAPIs.copy_file_range(fdIn, ref offIn, fdOut, ref offOut, (nint)Math.Min(remaining, 1L << 30), 0);
                    // Zero or a negative result counts as failure; the caller then tries the next
                    // copy path, which recreates the destination.
                    if (copied <= 0) return false;
                    remaining -= copied;
                }
                return true;
            }
            if (PlatformDetection.IsMacOS)
            {
                // An existing destination is deleted before copyfile writes it.
                if (File.Exists(work.Destination)) File.Delete(work.Destination);
                var flags = NativeCopyAPIs.copyfile_flags_t.COPYFILE_ALL | (clone ? NativeCopyAPIs.copyfile_flags_t.COPYFILE_CLONE : 0);
                // copyfile returns 0 on success.
                return NativeCopyAPIs.copyfile(work.Source, work.Destination, 0, flags) == 0;
            }
            if (PlatformDetection.CopyFile2Available)
            {
                // dwSize must hold the structure's size.
                var parameters = new NativeCopyAPIs.COPYFILE2_EXTENDED_PARAMETERS { dwSize = (uint)Marshal.SizeOf<NativeCopyAPIs.COPYFILE2_EXTENDED_PARAMETERS>() };
                // A non-negative HRESULT means success.
                return NativeCopyAPIs.CopyFile2(work.Source, work.Destination, ref parameters) >= 0;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException)
        {
        }
        // Reached when no native call fits this platform, or when one threw a missing-library or
        // I/O error.
        return false;
    }

    private static async Task CopyMemoryMappedAsync(FileWork work, int bufferSize, CancellationToken ct)
    {
        // Maps the source read-only; the caller takes this path only for non-empty files, since an
        // empty file cannot be mapped with capacity 0.
        using var map = MemoryMappedFile.CreateFromFile(work.Source, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        await using var view = map.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
        await using var output = new FileStream(work.Destination, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, useAsync: true);
        // Sets the final length before writing.
        output.SetLength(work.Size);
        await view.CopyToAsync(output, bufferSize, ct);
    }

    private static async Task CopyStreamAsync(FileWork work, int bufferSize, CancellationToken ct)
    {
        // At least 4096 bytes, whatever the strategy's buffer size.
        bufferSize = Math.Max(4096, bufferSize);
        await using var input = new FileStream(work.Source, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(work.Destination, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, useAsync: true);
        await input.CopyToAsync(output, bufferSize, ct);
    }

    /// <summary>Copies a small file in one read and one write, timing each step for GetMetrics.</summary>
    private async Task CopySmallFileAsync(string operationId, FileWork work, CancellationToken ct)
    {
        // Times four steps apart: creating the folder, opening both files, reading and writing,
        // closing.
        var clock = Stopwatch.StartNew();
        Directory.CreateDirectory(Path.GetDirectoryName(work.Destination)!);
        var metadata = clock.Elapsed.TotalMilliseconds;

        clock.Restart();
        // A buffer size of 1 leaves FileStream unbuffered, as the file is read and written in one
        // call each.
        var input = new FileStream(work.Source, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
        var output = new FileStream(work.Destination, FileMode.Create, FileAccess.Write, FileShare.None, 1);
        var open = clock.Elapsed.TotalMilliseconds;

        double write, close;
        try
        {
            clock.Restart();
            // The buffer is the file's length at open time, which planning found to be at most 1
            // MiB.
            var buffer = new byte[input.Length];
            await input.ReadExactlyAsync(buffer, ct);
            await output.WriteAsync(buffer, ct);
            write = clock.Elapsed.TotalMilliseconds;
        }
        finally
        {
            // Both files are closed even when the copy throws; the timings are then not recorded,
            // since the exception skips the lines below.
            clock.Restart();
            await input.DisposeAsync();
            await output.DisposeAsync();
            close = clock.Elapsed.TotalMilliseconds;
        }

        // Created on first use per operation; locked because small files copy in parallel.
        var metrics = _metrics.GetOrAdd(operationId, _ => new CopyEngineMetrics());
        lock (metrics)
        {
            metrics.SmallFilesProcessed++;
            metrics.TotalMetadataTimeMs += metadata;
            metrics.TotalOpenTimeMs += open;
            metrics.TotalWriteTimeMs += write;
            metrics.TotalCloseTimeMs += close;
        }
    }

    /// <summary>
    /// Different lengths are unequal at once; otherwise both files are read block by block and
    /// compared byte for byte.
    /// </summary>
    private static async Task<bool> ContentsEqualAsync(string first, string second, CancellationToken ct)
    {
        await using var a = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.Read, DeltaBlockSize, useAsync: true);
        await using var b = new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.Read, DeltaBlockSize, useAsync: true);
        if (a.Length != b.Length) return false;
        var bufferA = new byte[DeltaBlockSize];
        var bufferB = new byte[DeltaBlockSize];
        int read;
        while ((read = await a.ReadAtLeastAsync(bufferA, DeltaBlockSize, throwOnEndOfStream: false, ct)) > 0)
        {
            // Lengths are equal, so the second file has exactly as many bytes left.
            await b.ReadExactlyAsync(bufferB.AsMemory(0, read), ct);
            if (!bufferA.AsSpan(0, read).SequenceEqual(bufferB.AsSpan(0, read))) return false;
        }
        return true;
    }

    /// <summary>
    /// Access, missing-path and verification errors are persistent; out-of-memory and IOExceptions
    /// with one of the three listed HResult values are resource exhaustion; any other IOException
    /// is transient and the only kind retried. The missing-path types are IOExceptions too, so
    /// their arm must come first.
    /// </summary>
    private static ErrorCategory Classify(Exception ex) => ex switch
    {
        UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException or InvalidDataException => ErrorCategory.Persistent,
        OutOfMemoryException => ErrorCategory.ResourceExhaustion,
        IOException io when io.HResult is 28 or 0x27 or 0x70 => ErrorCategory.ResourceExhaustion,
        IOException => ErrorCategory.Transient,
        _ => ErrorCategory.Unknown
    };
}
