/*
 * Runs a fixed suite of copy benchmarks through FileCopyEngine inside a scratch working directory
 * and returns one BenchmarkResult per scenario. RunBenchmarkSuiteAsync wipes and recreates Source
 * and Dest folders, then calls each scenario in turn. Every scenario writes its own filler data
 * with CreateDummyFileAsync, builds a TransferStrategy and hands off to MeasureCopyAsync, which
 * times the engine's CopyAsync and deletes the copied paths. Progress goes through ReportProgress
 * as a "Running" line ended by a pass or fail icon. Logger console output is muted for the whole
 * run and restored afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KopioRapido.Models;

namespace KopioRapido.Core.Services;

/// <summary>
/// Holds the engine that performs every copy and the logger whose console output is switched off
/// while a suite runs.
/// </summary>
public class BenchmarkService
{
    private readonly FileCopyEngine _copyEngine;
    private readonly KopioRapido.Services.ILoggingService _logger;

    public BenchmarkService(FileCopyEngine copyEngine, KopioRapido.Services.ILoggingService logger)
    {
        _copyEngine = copyEngine;
        _logger = logger;
    }

    /// <summary>
    /// With no callback, progress goes to the console with Write, not WriteLine, so the status icon
    /// lands on the same line as the "Running" text and then ends that line.
    /// </summary>
    private static void ReportProgress(string message, Action<string>? statusCallback)
    {
        if (statusCallback != null)
        {
            statusCallback(message);
        }
        else
        {
            Console.Write(message is "✅" or "❌" ? message + Environment.NewLine : message);
        }
    }

    /// <summary>
    /// Scenarios run one after another in the order below. A copy that fails is still added with
    /// Success = false, but cancellation escapes from here, so no partial list is returned.
    /// </summary>
    public async Task<List<BenchmarkResult>> RunBenchmarkSuiteAsync(string workingDirectory, CancellationToken ct = default, Action<string>? statusCallback = null)
    {
        var results = new List<BenchmarkResult>();
        var sourceDir = Path.Combine(workingDirectory, "Source");
        var destDir = Path.Combine(workingDirectory, "Dest");

        // Restored in the finally block, so logging comes back even when a scenario throws or the
        // run is cancelled.
        _logger.SetConsoleLoggingEnabled(false);

        // Everything under workingDirectory, including files not made by this service, is deleted
        // before the run and again after it.
        try
        {
            // Initial Cleanup
            if (Directory.Exists(workingDirectory)) Directory.Delete(workingDirectory, true);
            Directory.CreateDirectory(sourceDir);
            Directory.CreateDirectory(destDir);

            // 1. Large File (Native vs Managed)
            results.Add(await RunLargeFileBenchmarkAsync(sourceDir, destDir, false, ct, statusCallback));
            // Managed runs before native, and each writes its own 512 MB file under a different
            // name.
            results.Add(await RunLargeFileBenchmarkAsync(sourceDir, destDir, true, ct, statusCallback));

            // 2. CoW (Instant Copy)
            results.Add(await RunCoWBenchmarkAsync(sourceDir, destDir, ct, statusCallback));

            // 3. Small Files (Sequential vs Parallel)
            results.Add(await RunSmallFilesBenchmarkAsync(sourceDir, destDir, false, ct, statusCallback));
            // Sequential runs first; each mode gets its own subfolder of 1000 files.
            results.Add(await RunSmallFilesBenchmarkAsync(sourceDir, destDir, true, ct, statusCallback));

            // 4. Memory Mapped (>1GB)
            results.Add(await RunMemoryMappedBenchmarkAsync(sourceDir, destDir, ct, statusCallback));
        }
        finally
        {
            _logger.SetConsoleLoggingEnabled(true);
            
            // Final Cleanup
            try
            {
                // Errors are swallowed here so a cleanup problem cannot replace the results or the
                // exception already in flight.
                if (Directory.Exists(workingDirectory)) Directory.Delete(workingDirectory, true);
            }
            catch { /* best effort */ }
        }

        return results;
    }

    private async Task<BenchmarkResult> RunLargeFileBenchmarkAsync(string sourceDir, string destDir, bool useNative, CancellationToken ct, Action<string>? statusCallback = null)
    {
        var scenarioName = $"Large File ({(useNative ? "Native" : "Managed")})";
        // The -35 pads the name to 35 characters, so the icons printed next line up in one column.
        ReportProgress($"  ⚙️  Running: {scenarioName,-35} ", statusCallback);

        var fileName = $"large_{(useNative ? "native" : "managed")}.dat";
        var sourcePath = Path.Combine(sourceDir, fileName);
        var destPath = Path.Combine(destDir, fileName);

        // 512 × 1024 × 1024 = 536,870,912 bytes, computed in int and still within its range before
        // widening to long.
        long fileSize = 512 * 1024 * 1024; // 512 MB
        await CreateDummyFileAsync(sourcePath, fileSize);

        var strategy = TransferStrategy.Sequential(useNative ? "Native Benchmark" : "Managed Benchmark");
        strategy.UseNativeAPI = useNative;
        // Both large-file runs set the same buffer size, so UseNativeAPI is the only setting that
        // differs between them.
        strategy.BufferSizeKB = 1024;

        var result = await MeasureCopyAsync(scenarioName, sourcePath, destPath, strategy, ct, cleanup: true); // Cleanup immediately
        ReportProgress(result.Success ? "✅" : "❌", statusCallback);
        return result;
    }

    private async Task<BenchmarkResult> RunCoWBenchmarkAsync(string sourceDir, string destDir, CancellationToken ct, Action<string>? statusCallback = null)
    {
        var scenarioName = "Instant Copy (CoW)";
        ReportProgress($"  ⚙️  Running: {scenarioName,-35} ", statusCallback);

        // CoW requires source and dest on same volume (mostly). 
        // In benchmark environment, both are in same folder, so it should work.
        var fileName = "cow_test.dat";
        var sourcePath = Path.Combine(sourceDir, fileName);
        var destPath = Path.Combine(sourceDir, "cow_copy.dat"); // Keep in same dir to ensure CoW

        // 1024 × 1024 × 1024 = 1,073,741,824 bytes, the largest power of two that still fits this
        // int product.
        long fileSize = 1024 * 1024 * 1024; // 1 GB
        await CreateDummyFileAsync(sourcePath, fileSize);

        // Built directly instead of through a factory, so every other strategy setting keeps its
        // default.
        var strategy = new TransferStrategy
        {
            Mode = TransferMode.CopyOnWrite,
            UseNativeAPI = true,
            Reasoning = "CoW Benchmark"
        };

        // Cleanup deletes both cow_test.dat and cow_copy.dat from sourceDir; Dest is never touched
        // by this scenario.
        var result = await MeasureCopyAsync(scenarioName, sourcePath, destPath, strategy, ct, cleanup: true);
        ReportProgress(result.Success ? "✅" : "❌", statusCallback);
        return result;
    }

    private async Task<BenchmarkResult> RunSmallFilesBenchmarkAsync(string sourceDir, string destDir, bool parallel, CancellationToken ct, Action<string>? statusCallback = null)
    {
        var scenarioName = $"1000 Small Files ({(parallel ? "Parallel" : "Sequential")})";
        ReportProgress($"  ⚙️  Running: {scenarioName,-35} ", statusCallback);

        var subDir = Path.Combine(sourceDir, "small_" + (parallel ? "parallel" : "seq"));
        var destSubDir = Path.Combine(destDir, "small_" + (parallel ? "parallel" : "seq"));
        // Only the source folder is created here; destSubDir is handed to the engine as is.
        Directory.CreateDirectory(subDir);

        int fileCount = 1000;
        long fileSize = 10 * 1024; // 10 KB

        // All 1000 writes start together and are awaited as a group, 1000 × 10,240 = 10,240,000
        // bytes in total.
        await Task.WhenAll(Enumerable.Range(0, fileCount).Select(i => 
            CreateDummyFileAsync(Path.Combine(subDir, $"file_{i}.dat"), fileSize)));

        var strategy = parallel ? TransferStrategy.ParallelModerate("Parallel Benchmark") : TransferStrategy.Sequential("Sequential Benchmark");
        var result = await MeasureCopyAsync(scenarioName, subDir, destSubDir, strategy, ct, cleanup: true);

        // A failed copy leaves OperationId null, so an empty id is passed; metrics may come back
        // null, which the check below handles.
        var metrics = _copyEngine.GetMetrics(result.OperationId ?? "");
        if (metrics != null && metrics.SmallFilesProcessed > 0)
        {
            // Each phase total is spread over the files processed, e.g. 500 ms of open time over
            // 1000 files gives 0.50 ms.
            double avgMeta = metrics.TotalMetadataTimeMs / metrics.SmallFilesProcessed;
            double avgOpen = metrics.TotalOpenTimeMs / metrics.SmallFilesProcessed;
            double avgWrite = metrics.TotalWriteTimeMs / metrics.SmallFilesProcessed;
            double avgClose = metrics.TotalCloseTimeMs / metrics.SmallFilesProcessed;
            // The sum of the four phase averages, not the measured wall time divided by file
            // count.
            double total = avgMeta + avgOpen + avgWrite + avgClose;
            result.Notes = $"Avg/file: {total:F2}ms (Meta: {avgMeta:F2}, Open: {avgOpen:F2}, Write: {avgWrite:F2}, Close: {avgClose:F2})";
        }

        ReportProgress(result.Success ? "✅" : "❌", statusCallback);
        return result;
    }

    private async Task<BenchmarkResult> RunMemoryMappedBenchmarkAsync(string sourceDir, string destDir, CancellationToken ct, Action<string>? statusCallback = null)
    {
        var scenarioName = "Memory Mapped I/O (>1GB)";
        ReportProgress($"  ⚙️  Running: {scenarioName,-35} ", statusCallback);

        var fileName = "mmap_test.dat";
        var sourcePath = Path.Combine(sourceDir, fileName);
        var destPath = Path.Combine(destDir, fileName);

        // 1536 × 1024 × 1024 = 1,610,612,736 bytes, which still fits in int before widening.
        long fileSize = 1536 * 1024 * 1024; // 1.5 GB
        await CreateDummyFileAsync(sourcePath, fileSize);

        var strategy = TransferStrategy.Sequential("MMap Benchmark");
        strategy.UseMemoryMapped = true; // Force MMap
        strategy.UseNativeAPI = false;

        var result = await MeasureCopyAsync(scenarioName, sourcePath, destPath, strategy, ct, cleanup: true);
        ReportProgress(result.Success ? "✅" : "❌", statusCallback);
        return result;
    }

    private async Task<BenchmarkResult> MeasureCopyAsync(string name, string source, string dest, TransferStrategy strategy, CancellationToken ct, bool cleanup = true)
    {
        // Timing covers only CopyAsync; dummy file creation happens before this and cleanup after
        // the stop.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var op = await _copyEngine.CopyAsync(source, dest, null, ct, strategy, null);
            sw.Stop();

            if (op.Status != CopyStatus.Completed)
            {
                // A cancelled run stops the suite. Any other status goes through the catch below,
                // so it is reported as Success = false with the message in Notes.
                ct.ThrowIfCancellationRequested();
                throw new Exception($"Operation failed: {op.ErrorMessage}");
            }

            // Throughput is bytes over 1,048,576 per elapsed second: 536,870,912 bytes in 2 s
            // gives 256 MB/s.
            var result = new BenchmarkResult
            {
                ScenarioName = name,
                OperationId = op.Id,
                DurationSeconds = sw.Elapsed.TotalSeconds,
                TotalBytes = op.BytesTransferred,
                TotalFiles = op.FilesTransferred,
                ThroughputMBps = (op.BytesTransferred / 1048576.0) / sw.Elapsed.TotalSeconds,
                Success = true
            };

            // Reached only on success, so a failed or cancelled scenario leaves its files for the
            // suite's final delete.
            if (cleanup)
            {
                try
                {
                    // Source might be a directory or a file
                    if (File.Exists(source)) File.Delete(source);
                    if (File.Exists(dest)) File.Delete(dest);
                    // File checks run before directory checks because the scenarios pass either
                    // single files or whole folders.
                    if (Directory.Exists(source)) Directory.Delete(source, true);
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                }
                catch { /* ignore cleanup errors */ }
            }

            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Carries no OperationId, byte counts or throughput; only the name, time until the
            // failure and the message.
            return new BenchmarkResult
            {
                ScenarioName = name,
                DurationSeconds = sw.Elapsed.TotalSeconds,
                Success = false,
                Notes = ex.Message
            };
        }
    }

    private async Task CreateDummyFileAsync(string path, long size)
    {
        // More efficient dummy file creation using a large buffer and chunks
        var buffer = new byte[4 * 1024 * 1024];
        // Only the first 1024 bytes of the 4 MB buffer are random; the rest stay zero and the same
        // buffer is written over and over.
        var random = new Random();
        random.NextBytes(buffer.AsSpan(0, 1024)); // Minimal randomness

        // FileMode.Create truncates any file already at path.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4 * 1024 * 1024);
        long remaining = size;
        while (remaining > 0)
        {
            // The last chunk is cut to what remains: a 10,240-byte file takes one write, 512 MB
            // takes 128 full 4 MB writes.
            int toWrite = (int)Math.Min(remaining, buffer.Length);
            await fs.WriteAsync(buffer, 0, toWrite);
            remaining -= toWrite;
        }
    }
}
