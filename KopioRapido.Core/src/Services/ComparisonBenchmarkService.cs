/*
 * Times KopioRapido's copy engine against the platform's own tools on large files, many small
 * files, copy-on-write, resume, same- and cross-volume moves, delta sync, mirroring with deletes,
 * and two-way merges. NativeCopyRunner handles the plain copies; robocopy, rsync, mv or cmd move
 * are started directly for the rest. RunComparisonAsync wipes and recreates Source, Dest and
 * NativeDest under the working directory, expands the requested scenario, and awaits each scenario
 * in turn, collecting the results into one BenchmarkSummary. Each scenario builds its own fixture,
 * times the KopioRapido call, flushes the page cache, times the native tool, and reduces both
 * timings to a speedup factor and a winner. The random-content generators share one Random
 * instance, the run count is fixed per instance by a disk-write probe, and the summary can be
 * rendered as markdown or JSON.
 */
using System.Diagnostics;
using System.Text;
using KopioRapido.Models;
using KopioRapido.Services;

namespace KopioRapido.Core.Services;

/// <summary>
/// Comprehensive benchmark suite comparing KopioRapido against native OS copy tools.
/// Includes large file, small files, Copy-on-Write, and resume/delta sync tests.
/// </summary>
public class ComparisonBenchmarkService
{
    /// <summary>
    /// Performs every timed KopioRapido operation: CopyAsync, MoveAsync, SyncAsync, MirrorAsync and
    /// BiDirectionalSyncAsync. All scenarios reuse the same instance.
    /// </summary>
    private readonly FileCopyEngine _copyEngine;
    private readonly ILoggingService _logger;
    /// <summary>
    /// Only Item4 of AnalyzeAndSelectStrategyAsync's result is used. It is assigned straight to a
    /// TransferStrategy and handed to the copy engine, and the analysis always runs before the
    /// stopwatch starts.
    /// </summary>
    private readonly ITransferIntelligenceEngine _intelligenceEngine;
    /// <summary>
    /// Created here rather than injected. It supplies the plain file and directory copies on the
    /// native side of the large-file, small-files, CoW and resume scenarios.
    /// </summary>
    private readonly NativeCopyRunner _nativeRunner;
    /// <summary>
    /// Number of timed iterations used when the disk probe is fast enough or throws. Only the
    /// large-file and small-files loops repeat; every other scenario times a single run.
    /// </summary>
    private const int RunsPerScenario = 5;
    // Probed once at startup; adapt run count to what the detected I/O path can sustain.
    private int RunsPerScenarioEffective => _runsPerScenario;
    /// <summary>
    /// Writes a 32 MB zero-filled buffer to a uniquely named temp file. Flush(true) pushes it to
    /// the device, so the timing includes the physical write. Below 200 MB/s the run count drops to
    /// 3, otherwise it stays at 5. For example, 32 MB in 0.25 s is 128 MB/s and gives 3 runs, while
    /// 32 MB in 0.1 s is 320 MB/s and gives 5. Any exception, such as an unwritable temp directory,
    /// also gives 5.
    /// </summary>
    private static int ProbeRunsPerScenario()
    {
        try
        {
            var probePath = Path.Combine(Path.GetTempPath(), "kp-bench-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
            var probeData = new byte[32 * 1024 * 1024];
            var sw = Stopwatch.StartNew();
            using (var fs = File.Create(probePath, 1024 * 1024)) { fs.Write(probeData, 0, probeData.Length); fs.Flush(true); }
            sw.Stop();
            File.Delete(probePath);
            double mb = probeData.Length / 1048576.0;
            return mb / sw.Elapsed.TotalSeconds < 200 ? 3 : RunsPerScenario;
        }
        catch { return RunsPerScenario; }
    }

    private readonly Random _random = new();
    /// <summary>
    /// Because this is a field initializer, the probe runs during construction of every instance,
    /// before the constructor body. Each new service therefore pays for one 32 MB write.
    /// </summary>
    private readonly int _runsPerScenario = ProbeRunsPerScenario();
    private const long LargeFileSize = 512L * 1024 * 1024; // 512MB
    /// <summary>
    /// Also sizes the sync, mirror and bidirectional fixtures, and the line count of the
    /// compressible sample text. The small-files scenario copies 1000 × 10 KB = 10,240,000 bytes,
    /// about 9.8 MB, per run.
    /// </summary>
    private const int SmallFileCount = 1000;
    private const long SmallFileSize = 10 * 1024; // 10KB each

    public ComparisonBenchmarkService(FileCopyEngine copyEngine, ILoggingService logger, ITransferIntelligenceEngine intelligenceEngine)
    {
        _copyEngine = copyEngine;
        _logger = logger;
        _intelligenceEngine = intelligenceEngine;
        _nativeRunner = new NativeCopyRunner();
    }

    /// <summary>
    /// Runs comprehensive benchmark comparing KopioRapido to native copy tools.
    /// </summary>
    public async Task<BenchmarkSummary> RunComparisonAsync(
        string workingDirectory,
        BenchmarkScenario scenario = BenchmarkScenario.All,
        Action<string>? statusCallback = null,
        CancellationToken ct = default)
    {
        // The system, methodology and environment text is captured before any disk work. The
        // methodology text therefore already contains the probed run count.
        var summary = new BenchmarkSummary
        {
            SystemInfo = GetSystemInfo(),
            Methodology = GetMethodology(),
            EnvironmentInfo = GetEnvironmentInfo()
        };

        // All three roots sit under workingDirectory, so one CleanDirectory call removes every
        // fixture. The cross-volume move destinations lie outside it, and that scenario deletes
        // them itself.
        var sourceDir = Path.Combine(workingDirectory, "Source");
        var destDir = Path.Combine(workingDirectory, "Dest");
        var nativeDestDir = Path.Combine(workingDirectory, "NativeDest");

        // Disable console logging to prevent progress spam
        _logger.SetConsoleLoggingEnabled(false);

        // The finally block re-enables console logging even when a scenario throws or cancellation
        // propagates. Its cleanup swallows every error, so a failed delete cannot replace the
        // original exception. The opening CleanDirectory is not wrapped, so a directory still
        // locked after three attempts aborts the run before any scenario starts.
        try
        {
            // Clean up previous runs with retry
            CleanDirectory(workingDirectory);

            // Setup directories
            Directory.CreateDirectory(sourceDir);
            Directory.CreateDirectory(destDir);
            Directory.CreateDirectory(nativeDestDir);

            // All expands to the nine concrete scenarios and leaves out Network; Network runs only
            // when requested on its own.
            var scenariosToRun = GetScenariosToRun(scenario);

            foreach (var currentScenario in scenariosToRun)
            {
                statusCallback?.Invoke($"Running {currentScenario} benchmark...");

                // Scenarios are awaited one after another, so they never compete for the disk.
                // They share the same three roots and stay apart only through distinct subfolder
                // and file names.
                var result = await RunScenarioAsync(currentScenario, sourceDir, destDir, nativeDestDir, statusCallback, ct);
                // RunScenarioAsync returns null only for enum values its switch does not map, and
                // those are silently left out of the summary.
                if (result != null)
                {
                    summary.Results.Add(result);
                }
            }
        }
        finally
        {
            _logger.SetConsoleLoggingEnabled(true);

            // Cleanup with retry
            try { CleanDirectory(workingDirectory); } catch { }
        }

        return summary;
    }

    private async Task<ComparisonResult?> RunScenarioAsync(
        BenchmarkScenario scenario,
        string sourceDir,
        string destDir,
        string nativeDestDir,
        Action<string>? statusCallback,
        CancellationToken ct)
    {
        // Each case awaits its own scenario method. Network returns a failed placeholder without
        // touching the disk: Success false and a speedup of 0 make it render as Failed, N/A and
        // N/A in the markdown table.
        return scenario switch
        {
            BenchmarkScenario.LargeFile => await RunLargeFileComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.SmallFiles => await RunSmallFilesComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.CoW => await RunCoWComparisonAsync(sourceDir, statusCallback, ct),
            BenchmarkScenario.Resume => await RunResumeComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.Move => await RunMoveComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.MoveCrossVolume => await RunMoveCrossVolumeComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.SyncDelta => await RunSyncDeltaComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.MirrorDelete => await RunMirrorDeleteComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.BiDirectional => await RunBiDirectionalComparisonAsync(sourceDir, destDir, nativeDestDir, statusCallback, ct),
            BenchmarkScenario.Network => new ComparisonResult
            {
                Scenario = "Network Transfer",
                Description = "Network share transfer",
                KopioRapidoResult = new BenchmarkResult { ScenarioName = "Network", Success = false, Notes = "Network scenario is not supported in comparison mode" },
                NativeResult = new NativeCopyRunner.NativeCopyResult("n/a", "n/a", 0, 0, 0, 0, false, "not supported"),
                SpeedupFactor = 0,
                Winner = "N/A"
            },
            _ => null
        };
    }

    // ════════════════════ Native move/sync/mirror runners ════════════════════

    private static async Task<bool> RunNativeMoveAsync(string src, string dst, CancellationToken ct)
    {
        // On Windows both paths are quoted inside one cmd argument string. Elsewhere, ArgumentList
        // passes them as separate arguments, so no shell quoting is involved.
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd", $"/c move /Y \"{src}\" \"{dst}\"")
            : new ProcessStartInfo("mv") { ArgumentList = { src, dst } };
        return await RunNativeProcessAsync(psi, ct);
    }

    private static async Task<bool> RunNativeSyncAsync(string src, string dst, CancellationToken ct)
    {
        // robocopy /E includes subdirectories, /XO skips source files older than the destination
        // copy, and /R:0 /W:0 disable retries. rsync --update skips files that are newer on the
        // receiver. The trailing slashes make rsync copy the contents of src into dst instead of
        // creating src's folder inside dst.
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("robocopy", $"\"{src}\" \"{dst}\" /E /XO /R:0 /W:0 /NJH /NJS /NFL /NDL /NC /NS /NP")
            : new ProcessStartInfo("rsync") { ArgumentList = { "-a", "--update", src + "/", dst + "/" } };
        return await RunNativeProcessAsync(psi, ct);
    }

    private static async Task<bool> RunNativeMirrorAsync(string src, string dst, CancellationToken ct)
    {
        // robocopy /MIR and rsync --delete both remove destination entries that are absent from
        // the source, so the destination ends up an exact copy.
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("robocopy", $"\"{src}\" \"{dst}\" /MIR /R:0 /W:0 /NJH /NJS /NFL /NDL /NC /NS /NP")
            : new ProcessStartInfo("rsync") { ArgumentList = { "-a", "--delete", src + "/", dst + "/" } };
        return await RunNativeProcessAsync(psi, ct);
    }

    /// <summary>
    /// Both output streams are drained at the same time as the wait. If the child fills a
    /// redirected pipe that nobody reads, it blocks and never exits. True when the tool succeeded:
    /// robocopy below exit code 8, every other tool with 0.
    /// </summary>
    private static async Task<bool> RunNativeProcessAsync(ProcessStartInfo psi, CancellationToken ct)
    {
        // UseShellExecute must be false for the redirects to be allowed.
        psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        using var p = Process.Start(psi);
        // If Process.Start returns null, nothing ran and the run counts as failed.
        if (p == null) return false;
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();
        // On cancellation the whole process tree is killed and the OperationCanceledException is
        // rethrown, so the caller still sees the cancellation. A failing Kill, for example on a
        // process that has already exited, is ignored.
        try { await p.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { } throw; }
        await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false);
        // The check matches FileName exactly, so only the Windows sync and mirror paths use
        // robocopy's rule. For example, exit code 1 (files copied) counts as success, while 8
        // counts as failure. cmd move, mv and rsync must return 0.
        return psi.FileName == "robocopy" ? p.ExitCode < 8 : p.ExitCode == 0;
    }

    /// <summary>
    /// The non-short-circuit &amp; makes the b→a pass run even when a→b fails, and the result is
    /// true only if both passes succeed. In the merge fixture, the first pass copies only_a into b
    /// and skips a's older rewrites. The second pass brings only_b and b's newer rewrites back into
    /// a.
    /// </summary>
    private static async Task<bool> RunNativeBidirectionalAsync(string a, string b, CancellationToken ct)
    {
        // rsync is one-directional — simulate a bidirectional sweep as two passes (a→b, b→a).
        return await RunNativeSyncAsync(a, b, ct) & await RunNativeSyncAsync(b, a, ct);
    }

    /// <summary>Drop OS page caches so the next timed run reads from a cold page cache.</summary>
    private static void FlushPageCache()
    {
        try
        {
            // sync writes dirty buffers out first, with a 30 s wait cap. If the command cannot be
            // started, Process.Start throws and the outer catch leaves the cache untouched.
            var psi = new System.Diagnostics.ProcessStartInfo("sync") { UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            p?.WaitForExit(30_000);
            // The drop_caches file exists only on Linux. Writing 3 to it asks the kernel to drop
            // the page cache along with dentries and inodes. Without permission to write it, the
            // shell simply fails, and because its exit code is never checked the benchmark carries
            // on.
            if (System.IO.File.Exists("/proc/sys/vm/drop_caches"))
            {
                var psi2 = new System.Diagnostics.ProcessStartInfo("sh", "-c \"echo 3 > /proc/sys/vm/drop_caches\"")
                    { UseShellExecute = false, RedirectStandardOutput = true };
                using var p2 = System.Diagnostics.Process.Start(psi2);
                p2?.WaitForExit(10_000);
            }
            // macOS: no public API; sync(1) gives best approximation.
        }
        catch { /* best-effort */ }
    }

    // ════════════════════ Single Large File Benchmark ════════════════════

    private async Task<ComparisonResult> RunLargeFileComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        var sourcePath = Path.Combine(sourceDir, "large_file.dat");
        var kopioDestPath = Path.Combine(destDir, "large_file.dat");
        var nativeDestPath = Path.Combine(nativeDestDir, "large_file.dat");

        statusCallback?.Invoke("Generating 512MB test file...");
        // The source is generated once per scenario run, so every iteration copies the same 512 MB
        // of incompressible data.
        await CreateTestFileAsync(sourcePath, LargeFileSize, false);

        var kopioResults = new List<BenchmarkResult>();
        var nativeResults = new List<NativeCopyRunner.NativeCopyResult>();

        // Each iteration runs KopioRapido first and then the native tool. Each destination is
        // deleted beforehand, so every run writes a new file instead of resuming or skipping an
        // existing one. The cache is flushed after every run so the next read starts cold.
        for (var i = 0; i < RunsPerScenarioEffective; i++)
        {
            CleanFile(kopioDestPath);
            statusCallback?.Invoke($"KopioRapido run {i + 1}/{RunsPerScenarioEffective}...");
            kopioResults.Add(await RunKopioCopyAsync("Large File (KopioRapido)", sourcePath, kopioDestPath, ct)); FlushPageCache();

            CleanFile(nativeDestPath);
            statusCallback?.Invoke($"Native tool run {i + 1}/{RunsPerScenarioEffective}...");
            nativeResults.Add(await _nativeRunner.CopyFileAsync(sourcePath, nativeDestPath, ct)); FlushPageCache();
        }

        // Only successful runs are averaged. If every run of a tool failed, its first failed
        // result is returned unchanged, so its failure note reaches the report.
        var kopioAvg = AverageBenchmarkResult(kopioResults, "Large File (KopioRapido)");
        var nativeAvg = AverageNativeResult(nativeResults);

        // The speedup is a throughput ratio; 0 when either tool failed, which names no winner. For
        // example, 450 MB/s against 300 MB/s gives 1.5, which is a KopioRapido win. From 0.9 to 1.1
        // counts as a tie.
        var speedup = nativeAvg.ThroughputMBps > 0 ? kopioAvg.ThroughputMBps / nativeAvg.ThroughputMBps : 0;
        var winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? nativeAvg.ToolName : "Tie";

        return new ComparisonResult
        {
            Scenario = "Large File Copy",
            Description = $"Single {FormatBytes(LargeFileSize)} file, SSD to SSD",
            KopioRapidoResult = kopioAvg,
            NativeResult = nativeAvg,
            SpeedupFactor = speedup,
            Winner = winner,
            Analysis = AnalyzeLargeFileResult(speedup, kopioAvg, nativeAvg)
        };
    }

    // ════════════════════ Many Small Files Benchmark ════════════════════

    private async Task<ComparisonResult> RunSmallFilesComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        var sourceSubDir = Path.Combine(sourceDir, "small_files");
        var kopioDestSubDir = Path.Combine(destDir, "small_files");
        var nativeDestSubDir = Path.Combine(nativeDestDir, "small_files");

        statusCallback?.Invoke($"Generating {SmallFileCount} small files...");
        // All 1000 files share one random buffer and a fixed modification time. The source tree is
        // built once and reused by every iteration.
        await CreateManySmallFilesAsync(sourceSubDir, SmallFileCount, SmallFileSize);

        var kopioResults = new List<BenchmarkResult>();
        var nativeResults = new List<NativeCopyRunner.NativeCopyResult>();

        for (var i = 0; i < RunsPerScenarioEffective; i++)
        {
            // Deleting the whole destination subfolder before each run means every iteration
            // copies all 1000 files into a destination that does not exist.
            CleanDirectory(kopioDestSubDir);
            statusCallback?.Invoke($"KopioRapido run {i + 1}/{RunsPerScenarioEffective}...");
            // parallel: true only decides which fallback strategy is used if strategy analysis
            // throws. Otherwise the intelligence engine's choice applies.
            kopioResults.Add(await RunKopioCopyAsync("Small Files (KopioRapido)", sourceSubDir, kopioDestSubDir, ct, parallel: true)); FlushPageCache();

            CleanDirectory(nativeDestSubDir);
            statusCallback?.Invoke($"Native tool run {i + 1}/{RunsPerScenarioEffective}...");
            nativeResults.Add(await _nativeRunner.CopyDirectoryAsync(sourceSubDir, nativeDestSubDir, 8, ct)); FlushPageCache();
        }

        var kopioAvg = AverageBenchmarkResult(kopioResults, "Small Files (KopioRapido)");
        var nativeAvg = AverageNativeResult(nativeResults);

        // The speedup is the same throughput ratio as the large-file case. For example, 9.8 MB in
        // 0.5 s is 19.5 MB/s; against a native 13 MB/s that gives 1.5, and KopioRapido is named
        // the winner.
        var speedup = nativeAvg.ThroughputMBps > 0 ? kopioAvg.ThroughputMBps / nativeAvg.ThroughputMBps : 0;
        var winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? nativeAvg.ToolName : "Tie";

        return new ComparisonResult
        {
            Scenario = "Many Small Files",
            Description = $"{SmallFileCount} files, {FormatBytes(SmallFileSize)} each, parallel mode",
            KopioRapidoResult = kopioAvg,
            NativeResult = nativeAvg,
            SpeedupFactor = speedup,
            Winner = winner,
            Analysis = AnalyzeSmallFilesResult(speedup, kopioAvg, nativeAvg)
        };
    }

    /// <summary>
    /// Returns a directory under the user profile if it lies on a different volume
    /// than the working directory, or null if it is on the same volume.
    /// </summary>
    private static string? TryGetOtherVolumeRoot(string workingDir)
    {
        // Any failure outside the rename, such as being unable to create the profile folder or the
        // probe folder, lands in the outer catch. It returns null, which the caller treats as "no
        // second volume" and skips the scenario.
        try
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The .kp-bench-vol folder stays in the user profile after the benchmark; only the
            // probe folders and per-run move destinations inside it are deleted.
            var benchVolumeDir = Path.Combine(userProfile, ".kp-bench-vol");
            if (!Directory.Exists(benchVolumeDir))
                Directory.CreateDirectory(benchVolumeDir);

            // Probe if it is the same volume by renaming a small dir.
            var probeSrc = Path.Combine(workingDir, "vol-probe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(probeSrc);
            var probeDst = Path.Combine(benchVolumeDir, "probe-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Directory.Move is a plain rename within one volume, and across volumes it throws
                // IOException, so success or failure of the rename shows whether both paths share
                // a volume. Any other exception type, such as UnauthorizedAccessException, reaches
                // the outer catch and returns null instead.
                Directory.Move(probeSrc, probeDst);
                // rename succeeded → same volume
                Directory.Delete(probeDst, true);
                return null;
            }
            catch (IOException)
            {
                return benchVolumeDir; // cross-volume confirmed
            }
            finally
            {
                // Whichever probe folder still exists is removed. After a successful rename that
                // is nothing, because probeDst was already deleted; after a cross-volume failure
                // it is probeSrc.
                try { if (Directory.Exists(probeSrc)) Directory.Delete(probeSrc, true); } catch { }
                try { if (Directory.Exists(probeDst)) Directory.Delete(probeDst, true); } catch { }
            }
        }
        catch { return null; }
    }

    private async Task<ComparisonResult> RunMoveCrossVolumeComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        // The probe is given the Source folder, so "other volume" here means a volume different
        // from the one holding the move sources.
        var otherVolumeRoot = TryGetOtherVolumeRoot(sourceDir);
        if (otherVolumeRoot == null)
            return new ComparisonResult
            {
                Scenario = "Move Cross-Volume (copy+delete)", Description = "No second volume available — skipped",
                KopioRapidoResult = new BenchmarkResult { ScenarioName = "Move Cross-Volume", Success = false, Notes = "no second volume" },
                NativeResult = new NativeCopyRunner.NativeCopyResult("mv","mv",0,0,0,0,false,"no second volume"),
                SpeedupFactor = 0, Winner = "N/A"
            };

        var srcKp = Path.Combine(sourceDir, "xvol_kp");
        var srcMv = Path.Combine(sourceDir, "xvol_mv");
        
        // Unique per-run destinations so a directory left over from an earlier run cannot collide.
        var dstKp = Path.Combine(otherVolumeRoot, "xvol_kp-" + Guid.NewGuid().ToString("N"));
        var dstMv = Path.Combine(otherVolumeRoot, "xvol_mv-" + Guid.NewGuid().ToString("N"));

        try
        {
        statusCallback?.Invoke("Generating cross-volume move fixture (200 x 256KB)...");
        // Each tool gets its own fixture because a move consumes its source. Each fixture holds
        // 200 × 256 KB = 52,428,800 bytes, which is 50 MB.
        await CreateManySmallFilesAsync(srcKp, 200, 262_144);
        await CreateManySmallFilesAsync(srcMv, 200, 262_144);
        FlushPageCache();

        // The strategy is chosen before the stopwatch starts, so analysis time never counts toward
        // KopioRapido's move time.
        var strategy = (await _intelligenceEngine.AnalyzeAndSelectStrategyAsync(srcKp, dstKp, ct)).Item4;
        var sw = Stopwatch.StartNew();
        var op = await _copyEngine.MoveAsync(srcKp, dstKp, credential: null, cancellationToken: ct, strategy: strategy);
        sw.Stop();
        // A move that does not complete records 0 seconds. That zeroes its throughput and forces
        // the speedup to 0 and the winner to N/A.
        double kpSeconds = op.Status == CopyStatus.Completed ? sw.Elapsed.TotalSeconds : 0;
        FlushPageCache();

        var nativeStopwatch = Stopwatch.StartNew();
        var mvOk = await RunNativeMoveAsync(srcMv, dstMv, ct);
        nativeStopwatch.Stop();
        // A failed native run records 0 seconds, as a failed Kopio run does.
        double mvSeconds = mvOk ? nativeStopwatch.Elapsed.TotalSeconds : 0;

        long total = 200L * 262_144;
        // TotalBytes is the nominal fixture size, not a figure reported by the engine. For
        // example, 50 MB moved in 0.5 s gives 100 MB/s.
        var kp = new BenchmarkResult { ScenarioName = "Move Cross-Volume", DurationSeconds = kpSeconds, TotalBytes = total, TotalFiles = 200, ThroughputMBps = kpSeconds > 0 ? (total / 1048576.0) / kpSeconds : 0, Success = op.Status == CopyStatus.Completed };
        var native = new NativeCopyRunner.NativeCopyResult("mv", "mv", mvSeconds, total, 200, mvSeconds > 0 ? (total / 1048576.0) / mvSeconds : 0, mvOk);
        // The speedup is a time ratio: native seconds divided by Kopio seconds, and 0, with no
        // winner, when either tool failed. The 0.0001 s floor avoids division by zero. For example,
        // mv taking 2.0 s against Kopio's 0.5 s gives 4.0, and anything above 1.1 names KopioRapido
        // the winner.
        double speedup = mvSeconds > 0 && kpSeconds > 0 ? mvSeconds / Math.Max(kpSeconds, 0.0001) : 0;
        return new ComparisonResult { Scenario = "Move Cross-Volume (copy+delete)", Description = $"Cross-volume move of 200 x {FormatBytes(262_144)}", KopioRapidoResult = kp, NativeResult = native, SpeedupFactor = speedup, Winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? "mv" : "Tie", Analysis = "Both tools copy then delete across filesystems; kp's copy engine + delete phase vs mv." };
        }
        finally
        {
            // Both destination trees are removed even after a failure or cancellation. Sources
            // that were not moved stay under Source and are removed with the working directory.
            try { Directory.Delete(dstKp, true); } catch { }
            try { Directory.Delete(dstMv, true); } catch { }
        }
    }

    private async Task<ComparisonResult> RunBiDirectionalComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        // Each tool gets its own pair of folders because a merge changes both sides, so the native
        // run would otherwise start from an already merged state.
        var aKp = Path.Combine(sourceDir, "bidir_a");
        var bKp = Path.Combine(destDir, "bidir_b");
        var aRs = Path.Combine(sourceDir, "bidir_ars");
        var bRs = Path.Combine(nativeDestDir, "bidir_brs");

        statusCallback?.Invoke($"Generating bidirectional fixture ({SmallFileCount} shared + {SmallFileCount/10} one-sided)...");
        // Each side receives file_00000 to file_00999 from separate calls, so the contents differ
        // but size and fixed mtime match. SmallFileCount / 20 gives 50 one-sided files per side in
        // their own subfolder, 100 in all. The rewrite calls then replace file_00000 to file_00049
        // on both sides with new content and later timestamps.
        foreach (var side in new[]{ (a:aKp,b:bKp),(a:aRs,b:bRs) })
        {
            await CreateManySmallFilesAsync(side.a, SmallFileCount, 65536);
            await CreateManySmallFilesAsync(side.b, SmallFileCount, 65536);
            // half of the one-sided files on each side
            await CreateManySmallFilesAsync(Path.Combine(side.a, "only_a"), SmallFileCount / 20, 65536);
            await CreateManySmallFilesAsync(Path.Combine(side.b, "only_b"), SmallFileCount / 20, 65536);
            // rewrite 50 files on each side with a later timestamp, b's the latest, so b's copies win
            await CreateManySmallFilesAsync(side.a, 50, 65536, new DateTime(2026, 2, 1, 12, 0, 0, DateTimeKind.Utc));
            await CreateManySmallFilesAsync(side.b, 50, 65536, new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        }
        FlushPageCache();

        var strategy = (await _intelligenceEngine.AnalyzeAndSelectStrategyAsync(aKp, bKp, ct)).Item4;
        var sw = Stopwatch.StartNew();
        var op = await _copyEngine.BiDirectionalSyncAsync(aKp, bKp, credential: null, cancellationToken: ct, strategy: strategy);
        sw.Stop();
        double kpSeconds = op.Status == CopyStatus.Completed ? sw.Elapsed.TotalSeconds : 0;
        FlushPageCache();

        var nativeStopwatch = Stopwatch.StartNew();
        var rsOk = await RunNativeBidirectionalAsync(aRs, bRs, ct);
        nativeStopwatch.Stop();
        double rsSeconds = rsOk ? nativeStopwatch.Elapsed.TotalSeconds : 0;

        // 1100 files × 64 KB = 72,089,600 bytes, about 68.75 MB. This is a nominal figure used for
        // throughput, not the number of bytes either tool actually transfers.
        long total = 1100L * 65536;
        var kp = new BenchmarkResult { ScenarioName = "Bidirectional", DurationSeconds = kpSeconds, TotalBytes = total, TotalFiles = 1_100, ThroughputMBps = kpSeconds > 0 ? (total / 1048576.0) / kpSeconds : 0, Success = op.Status == CopyStatus.Completed };
        var native = new NativeCopyRunner.NativeCopyResult("rsync x2", "rsync -a (both directions)", rsSeconds, total, 1_100, rsSeconds > 0 ? (total / 1048576.0) / rsSeconds : 0, rsOk);
        // Time ratio, as in the other single-run scenarios. For example, rsync taking 3.0 s
        // against KopioRapido's 1.5 s gives 2.0, and KopioRapido is named the winner.
        double speedup = rsSeconds > 0 && kpSeconds > 0 ? rsSeconds / Math.Max(kpSeconds, 0.0001) : 0;
        return new ComparisonResult { Scenario = "Bidirectional (merge)", Description = $"{SmallFileCount} shared + {SmallFileCount/10} one-sided files merged", KopioRapidoResult = kp, NativeResult = native, SpeedupFactor = speedup, Winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? "rsync" : "Tie", Analysis = "kp merges both directions in one pass; rsync needs two." };
    }

    private async Task<ComparisonResult> RunSyncDeltaComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        var srcKp = Path.Combine(sourceDir, "sync_kp"); var srcRs = Path.Combine(sourceDir, "sync_rs");
        var dstKp = Path.Combine(destDir, "sync_kp"); var dstRs = Path.Combine(nativeDestDir, "sync_rs");
        // The destinations exist before they are filled, so the fill calls below only add files to
        // them.
        Directory.CreateDirectory(dstKp); Directory.CreateDirectory(dstRs);
        statusCallback?.Invoke($"Generating sync fixture ({SmallFileCount} files, 10 changed)...");
        // Source and destination are filled by separate calls, so each file's content differs but
        // its 64 KB size and fixed mtime match. A size-plus-mtime comparison therefore treats all
        // 1000 pairs as unchanged until the next step touches ten of them.
        await CreateManySmallFilesAsync(srcKp, SmallFileCount, 65536);
        await CreateManySmallFilesAsync(srcRs, SmallFileCount, 65536);
        foreach (var (s,d) in new[]{(srcKp,dstKp),(srcRs,dstRs)}) {
            await CreateManySmallFilesAsync(d, SmallFileCount, 65536);
            // file_00000 to file_00009 in the source are overwritten with zeros and stamped with
            // the current time. That makes them newer than their destination copies, and they form
            // the whole delta.
            for (int i=0;i<10;i++) { var f=Path.Combine(s,$"file_{i:D5}.dat"); await File.WriteAllBytesAsync(f, new byte[65536]); File.SetLastWriteTimeUtc(f,DateTime.UtcNow); }
        }
        FlushPageCache();

        var strategy = (await _intelligenceEngine.AnalyzeAndSelectStrategyAsync(srcKp, dstKp, ct)).Item4;
        var sw = Stopwatch.StartNew();
        var op = await _copyEngine.SyncAsync(srcKp, dstKp, credential: null, cancellationToken: ct, strategy: strategy);
        sw.Stop();
        double kpSeconds = op.Status == CopyStatus.Completed ? sw.Elapsed.TotalSeconds : 0;
        FlushPageCache();

        var nativeStopwatch = Stopwatch.StartNew();
        var rsOk = await RunNativeSyncAsync(srcRs, dstRs, ct);
        nativeStopwatch.Stop();
        double rsSeconds = rsOk ? nativeStopwatch.Elapsed.TotalSeconds : 0;

        // Only the ten changed files count: 10 × 64 KB = 655,360 bytes, or 0.625 MB. For example,
        // a 0.05 s sync reports 12.5 MB/s.
        long total = 10L * 65536;
        var kp = new BenchmarkResult { ScenarioName = "Sync Delta", DurationSeconds = kpSeconds, TotalBytes = total, TotalFiles = 10, ThroughputMBps = kpSeconds > 0 ? (total / 1048576.0) / kpSeconds : 0, Success = op.Status == CopyStatus.Completed };
        var native = new NativeCopyRunner.NativeCopyResult("rsync", "rsync -a --update", rsSeconds, total, 10, rsSeconds > 0 ? (total / 1048576.0) / rsSeconds : 0, rsOk);
        double speedup = rsSeconds > 0 && kpSeconds > 0 ? rsSeconds / Math.Max(kpSeconds, 0.0001) : 0;
        return new ComparisonResult { Scenario = $"Sync Delta (10/{SmallFileCount} changed)", Description = $"{SmallFileCount} files, 10 changed — delta transfer", KopioRapidoResult = kp, NativeResult = native, SpeedupFactor = speedup, Winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? "rsync" : "Tie", Analysis = "Both tools skip identical files by size+mtime; delta transfer speed." };
    }

    private async Task<ComparisonResult> RunMirrorDeleteComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        var srcKp = Path.Combine(sourceDir, "mir_kp"); var srcRs = Path.Combine(sourceDir, "mir_rs");
        var dstKp = Path.Combine(destDir, "mir_kp"); var dstRs = Path.Combine(nativeDestDir, "mir_rs");
        Directory.CreateDirectory(dstKp); Directory.CreateDirectory(dstRs);
        statusCallback?.Invoke($"Generating mirror fixture ({SmallFileCount} files + 200 dest-only)...");
        await CreateManySmallFilesAsync(srcKp, SmallFileCount, 65536);
        await CreateManySmallFilesAsync(srcRs, SmallFileCount, 65536);
        // The destination gets file_00000 to file_01199, so file_01000 to file_01199 exist only
        // there and must be deleted. The first 1000 match the source by size and mtime.
        foreach (var (s,d) in new[]{(srcKp,dstKp),(srcRs,dstRs)})
            await CreateManySmallFilesAsync(d, SmallFileCount + 200, 65536);   // 200 extra dest-only
        FlushPageCache();

        var strategy = (await _intelligenceEngine.AnalyzeAndSelectStrategyAsync(srcKp, dstKp, ct)).Item4;
        var sw = Stopwatch.StartNew();
        var op = await _copyEngine.MirrorAsync(srcKp, dstKp, credential: null, cancellationToken: ct, strategy: strategy);
        sw.Stop();
        double kpSeconds = op.Status == CopyStatus.Completed ? sw.Elapsed.TotalSeconds : 0;
        FlushPageCache();

        var nativeStopwatch = Stopwatch.StartNew();
        var rsOk = await RunNativeMirrorAsync(srcRs, dstRs, ct);
        nativeStopwatch.Stop();
        double rsSeconds = rsOk ? nativeStopwatch.Elapsed.TotalSeconds : 0;

        // Throughput is based on all 1000 source files, 62.5 MB, even though the matching size and
        // mtime may leave nothing to copy.
        long total = (long)SmallFileCount * 65536;
        var kp = new BenchmarkResult { ScenarioName = "Mirror Delete", DurationSeconds = kpSeconds, TotalBytes = total, TotalFiles = SmallFileCount, ThroughputMBps = kpSeconds > 0 ? (total / 1048576.0) / kpSeconds : 0, Success = op.Status == CopyStatus.Completed };
        var native = new NativeCopyRunner.NativeCopyResult("rsync", "rsync -a --delete", rsSeconds, total, SmallFileCount, rsSeconds > 0 ? (total / 1048576.0) / rsSeconds : 0, rsOk);
        double speedup = rsSeconds > 0 && kpSeconds > 0 ? rsSeconds / Math.Max(kpSeconds, 0.0001) : 0;
        return new ComparisonResult { Scenario = "Mirror (with deletes)", Description = $"{SmallFileCount} files synced + 200 dest-only files deleted", KopioRapidoResult = kp, NativeResult = native, SpeedupFactor = speedup, Winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? "rsync" : "Tie", Analysis = "Exact mirror incl. deleting destination extras." };
    }

    private async Task<ComparisonResult> RunMoveComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        var srcKp = Path.Combine(sourceDir, "move_kp"); var srcMv = Path.Combine(sourceDir, "move_mv");
        // Destinations sit under Dest and NativeDest inside the same working directory as the
        // sources, so both tools can move the folders by renaming them.
        var dstKp = Path.Combine(destDir, "move_kp"); var dstMv = Path.Combine(nativeDestDir, "move_mv");
        statusCallback?.Invoke("Generating move fixture (200 x 256KB)...");
        await CreateManySmallFilesAsync(srcKp, 200, 262_144);
        await CreateManySmallFilesAsync(srcMv, 200, 262_144);
        // warm up the move path with a tiny same-volume rename
        var warmSrc = Path.Combine(sourceDir, "move_warmup"); var warmDst = Path.Combine(destDir, "move_warmup");
        Directory.CreateDirectory(warmSrc); File.WriteAllText(Path.Combine(warmSrc, "w.txt"), "w");
        await _copyEngine.MoveAsync(warmSrc, warmDst, credential: null, cancellationToken: ct);
        FlushPageCache();

        var strategy = (await _intelligenceEngine.AnalyzeAndSelectStrategyAsync(srcKp, dstKp, ct)).Item4;
        var sw = Stopwatch.StartNew();
        var op = await _copyEngine.MoveAsync(srcKp, dstKp, credential: null, cancellationToken: ct, strategy: strategy);
        sw.Stop();
        double kpSeconds = op.Status == CopyStatus.Completed ? sw.Elapsed.TotalSeconds : 0;
        FlushPageCache();

        var nativeStopwatch = Stopwatch.StartNew();
        var mvOk = await RunNativeMoveAsync(srcMv, dstMv, ct);
        nativeStopwatch.Stop();
        double mvSeconds = mvOk ? nativeStopwatch.Elapsed.TotalSeconds : 0;

        long total = 200L * 262_144;
        var kp = new BenchmarkResult { ScenarioName = "Move (same-volume)", DurationSeconds = kpSeconds, TotalBytes = total, TotalFiles = 200, ThroughputMBps = kpSeconds > 0 ? (total / 1048576.0) / kpSeconds : 0, Success = op.Status == CopyStatus.Completed };
        var native = new NativeCopyRunner.NativeCopyResult("mv", "mv", mvSeconds, total, 200, mvSeconds > 0 ? (total / 1048576.0) / mvSeconds : 0, mvOk);
        // For example, mv taking 0.02 s against KopioRapido's 0.01 s gives 2.0. With times this
        // small, the 0.0001 s floor is what keeps the division defined.
        double speedup = mvSeconds > 0 && kpSeconds > 0 ? mvSeconds / Math.Max(kpSeconds, 0.0001) : 0;
        return new ComparisonResult { Scenario = "Move Directory (rename)", Description = $"Same-volume move of 200 x {FormatBytes(262_144)} (rename fast path)", KopioRapidoResult = kp, NativeResult = native, SpeedupFactor = speedup, Winner = speedup == 0 ? "N/A" : speedup > 1.1 ? "KopioRapido" : speedup < 0.9 ? "mv" : "Tie", Analysis = "Both tools rename atomically on the same volume; parity is expected." };
    }

    // ════════════════════ Copy-on-Write Benchmark ════════════════════

    private async Task<ComparisonResult> RunCoWComparisonAsync(
        string sourceDir, Action<string>? statusCallback, CancellationToken ct)
    {
        // For CoW, we need source and destination on the SAME volume
        var sourcePath = Path.Combine(sourceDir, "cow_source.dat");
        var kopioDestPath = Path.Combine(sourceDir, "cow_kopio_copy.dat"); // Same directory!
        var nativeDestPath = Path.Combine(sourceDir, "cow_native_copy.dat");

        // 1,073,741,824 bytes. It is written into the Source folder, and both copies land next to
        // it.
        const long cowFileSize = 1L * 1024 * 1024 * 1024; // 1GB

        statusCallback?.Invoke("Generating 1GB CoW test file (same volume)...");
        await CreateTestFileAsync(sourcePath, cowFileSize, false);
        FlushPageCache();

        // KopioRapido with CoW
        CleanFile(kopioDestPath);
        statusCallback?.Invoke("KopioRapido CoW copy...");

        // A fixed CoW strategy bypasses the intelligence engine, so copy-on-write is requested
        // whatever the filesystem. Whether it actually happens is up to the copy engine, and that
        // is judged from the timing afterwards.
        var cowStrategy = new TransferStrategy
        {
            Mode = TransferMode.CopyOnWrite,
            UseNativeAPI = true,
            Reasoning = "CoW Benchmark"
        };

        // A single run with no averaging. The native copy follows straight after, with no cache
        // flush in between.
        var kopioResult = await RunKopioCopyWithStrategyAsync("CoW (KopioRapido)", sourcePath, kopioDestPath, cowStrategy, ct);

        // Native tool (should require full copy)
        CleanFile(nativeDestPath);
        statusCallback?.Invoke("Native tool full copy...");
        var nativeResult = await _nativeRunner.CopyFileAsync(sourcePath, nativeDestPath, ct);

        // Calculate effective speedup (time saved)
        var speedup = nativeResult.DurationSeconds > 0
            ? nativeResult.DurationSeconds / Math.Max(kopioResult.DurationSeconds, 0.001)
            : 0;

        // Check if CoW actually worked
        bool cowWorked = kopioResult.DurationSeconds < 1.0 && kopioResult.ThroughputMBps > 1000;

        // cowWorked requires both under 1 s and over 1000 MB/s. For example, 1 GB in 0.05 s is
        // 20,480 MB/s and counts as a clone, whereas an ordinary copy at 800 MB/s takes 1.28 s and
        // fails both tests. The speedup is a time ratio with a 0.001 s floor: native 4 s / 0.05 s
        // = 80.
        return new ComparisonResult
        {
            Scenario = "Copy-on-Write (Same Volume)",
            Description = $"{FormatBytes(cowFileSize)} on same volume - tests APFS/ReFS instant copy",
            KopioRapidoResult = kopioResult,
            NativeResult = nativeResult,
            SpeedupFactor = speedup,
            Winner = cowWorked ? "KopioRapido (CoW)" : "N/A - CoW not supported",
            Analysis = AnalyzeCoWResult(cowWorked, speedup, kopioResult, nativeResult)
        };
    }

    // ════════════════════ Resume/Delta Sync Benchmark ════════════════════

    private async Task<ComparisonResult> RunResumeComparisonAsync(
        string sourceDir, string destDir, string nativeDestDir, Action<string>? statusCallback, CancellationToken ct)
    {
        var sourcePath = Path.Combine(sourceDir, "resume_test.dat");
        var kopioDestPath = Path.Combine(destDir, "resume_test.dat");
        var nativeDestPath = Path.Combine(nativeDestDir, "resume_test.dat");

        const long resumeFileSize = 256L * 1024 * 1024; // 256MB

        statusCallback?.Invoke("Generating 256MB file for resume test...");
        await CreateTestFileAsync(sourcePath, resumeFileSize, false);

        // Create partial destination (first 50% already copied)
        statusCallback?.Invoke("Creating partial destination file (simulating 50% complete)...");
        // The first 50% of the source, 134,217,728 bytes or 128 MB, is written to the KopioRapido
        // destination only. The native destination is deleted and receives a full fresh copy.
        await CreatePartialFileAsync(sourcePath, kopioDestPath, 0.5);

        // KopioRapido Resume
        FlushPageCache();
        statusCallback?.Invoke("KopioRapido resume...");
        // The strategy comes from the intelligence engine, which is given the half-written
        // destination as its target.
        var kopioResult = await RunKopioCopyAsync("Resume (KopioRapido)", sourcePath, kopioDestPath, ct);

        // Native tool Overwrite (full copy as fallback)
        CleanFile(nativeDestPath);
        FlushPageCache();
        statusCallback?.Invoke("Native tool fresh copy (no resume)...");
        var nativeResult = await _nativeRunner.CopyFileAsync(sourcePath, nativeDestPath, ct);

        // Time ratio with a 0.001 s floor, and KopioRapido wins only above 1.3. For example,
        // native 1.0 s against KopioRapido 0.55 s gives 1.82, a win, while 0.8 s gives 1.25 and is
        // reported as Similar.
        var speedup = nativeResult.DurationSeconds > 0
            ? nativeResult.DurationSeconds / Math.Max(kopioResult.DurationSeconds, 0.001)
            : 0;

        return new ComparisonResult
        {
            Scenario = "Resume Interrupted Transfer",
            Description = $"Resume 50% complete {FormatBytes(resumeFileSize)} file - tests delta sync",
            KopioRapidoResult = kopioResult,
            NativeResult = nativeResult,
            SpeedupFactor = speedup,
            Winner = speedup > 1.3 ? "KopioRapido" : "Similar",
            Analysis = AnalyzeResumeResult(speedup, kopioResult, nativeResult)
        };
    }

    // ════════════════════ File Generation ════════════════════

    public async Task CreateTestFileAsync(string path, long size, bool compressible)
    {
        // The buffer is filled once and written over and over, so a 512 MB file is 128 copies of
        // the same 4 MB block. The last chunk is shortened when size is not a multiple: 10 MB is
        // written as 4, 4 and 2 MB. A size of 0 or less leaves an empty file.
        var bufferSize = 4 * 1024 * 1024; // 4MB chunks
        var buffer = new byte[bufferSize];

        if (compressible)
        {
            // Create text-like patterns for compression testing
            for (int i = 0; i < bufferSize; i++)
            {
                // Byte i holds i % 256, a 0 to 255 ramp that repeats through the buffer.
                buffer[i] = (byte)(i % 256);
            }
        }
        else
        {
            _random.NextBytes(buffer);
        }

        // The null-forgiving operator assumes the path has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize);

        var remaining = size;
        while (remaining > 0)
        {
            var toWrite = (int)Math.Min(remaining, bufferSize);
            await fs.WriteAsync(buffer, 0, toWrite);
            remaining -= toWrite;
        }
    }

    public async Task CreateManySmallFilesAsync(string directory, int count, long fileSize, DateTime? mtime = null)
    {
        Directory.CreateDirectory(directory);

        // One buffer is shared by every file of a call, so the files within a call are identical.
        // Separate calls produce different content of the same size.
        var buffer = new byte[fileSize];
        _random.NextBytes(buffer);

        // Create files in parallel for speed
        var tasks = Enumerable.Range(0, count).Select(async i =>
        {
            var path = Path.Combine(directory, $"file_{i:D5}.dat");
            await File.WriteAllBytesAsync(path, buffer);
            // A fixed mtime keeps file[i] identical across independently generated fixture trees.
            File.SetLastWriteTimeUtc(path, mtime ?? new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc));
        });

        await Task.WhenAll(tasks);
    }

    public async Task CreateCompressibleFilesAsync(string directory, int count, long avgSize)
    {
        Directory.CreateDirectory(directory);

        // Create text-like content that compresses well
        var sampleText = string.Join("\n", Enumerable.Range(0, SmallFileCount)
            .Select(i => $"Log entry {i}: This is a sample log line with timestamp {DateTime.Now:O} and some data value={_random.Next()}"));
        var sampleBytes = Encoding.UTF8.GetBytes(sampleText);

        var tasks = Enumerable.Range(0, count).Select(async i =>
        {
            var path = Path.Combine(directory, $"log_{i:D5}.txt");
            var fileContent = new StringBuilder();
            while (fileContent.Length < avgSize)
            {
                fileContent.AppendLine(sampleText);
            }
            await File.WriteAllTextAsync(path, fileContent.ToString());
        });

        await Task.WhenAll(tasks);
    }

    private async Task CreatePartialFileAsync(string sourcePath, string destPath, double completeRatio)
    {
        var sourceInfo = new FileInfo(sourcePath);
        // The length is truncated to whole bytes: for 256 MB at 0.5 this gives 134,217,728. A
        // ratio of 0 leaves an empty file, and File.Create truncates any existing destination
        // first.
        var bytesToCopy = (long)(sourceInfo.Length * completeRatio);

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

        await using var sourceStream = File.OpenRead(sourcePath);
        await using var destStream = File.Create(destPath);

        var buffer = new byte[1024 * 1024];
        var remaining = bytesToCopy;

        while (remaining > 0)
        {
            var toRead = (int)Math.Min(remaining, buffer.Length);
            var read = await sourceStream.ReadAsync(buffer, 0, toRead);
            // Stops early if the source turns out shorter than expected, rather than looping
            // forever on zero-byte reads.
            if (read == 0) break;

            await destStream.WriteAsync(buffer, 0, read);
            remaining -= read;
        }
    }

    // ════════════════════ Copy Operations ════════════════════

    private async Task<BenchmarkResult> RunKopioCopyAsync(string scenarioName, string source, string dest, CancellationToken ct, bool parallel = false)
    {
        // Let the intelligence engine pick the strategy; fall back to a fixed one if analysis fails.
        TransferStrategy strategy;
        // Any exception from analysis switches to a fixed fallback strategy, so a failing analysis
        // still produces a timed copy rather than a failed run.
        try { strategy = (await _intelligenceEngine.AnalyzeAndSelectStrategyAsync(source, dest, ct)).Item4; }
        catch { strategy = parallel ? TransferStrategy.ParallelModerate("Benchmark - Parallel fallback")
                                 : TransferStrategy.Sequential("Benchmark - Sequential fallback"); }
        return await RunKopioCopyWithStrategyAsync(scenarioName, source, dest, strategy, ct);
    }

    private async Task<BenchmarkResult> RunKopioCopyWithStrategyAsync(string scenarioName, string source, string dest,
        TransferStrategy strategy, CancellationToken ct)
    {
        // The stopwatch covers only CopyAsync, because the strategy was already chosen.
        var sw = Stopwatch.StartNew();

        try
        {
            // Use pre-computed strategy directly (skip re-analysis / engine-selection overhead)
            var operation = await _copyEngine.CopyAsync(source, dest, cancellationToken: ct, strategy: strategy);

            sw.Stop();
            // A non-completed status is turned into an exception so that the single catch below
            // builds every failure result, keeping the elapsed time and the error message.
            if (operation.Status != CopyStatus.Completed)
            {
                throw new Exception($"Operation failed: {operation.ErrorMessage}");
            }

            // Bytes and files come from the operation's own counters. For example, 512 MB in 1.6 s
            // gives 320 MB/s.
            return new BenchmarkResult
            {
                ScenarioName = scenarioName,
                OperationId = operation.Id,
                DurationSeconds = sw.Elapsed.TotalSeconds,
                TotalBytes = operation.BytesTransferred,
                TotalFiles = operation.FilesTransferred,
                ThroughputMBps = (operation.BytesTransferred / 1048576.0) / sw.Elapsed.TotalSeconds,
                Success = true
            };
        }
        catch (Exception ex)
        {
            // A failure record sets no bytes, files or throughput, so those keep their defaults.
            // Exceptions thrown by CopyAsync end up here as well.
            return new BenchmarkResult
            {
                ScenarioName = scenarioName,
                DurationSeconds = sw.Elapsed.TotalSeconds,
                Success = false,
                Notes = ex.Message
            };
        }
    }

    // ════════════════════ Analysis Helpers ════════════════════

    private string AnalyzeLargeFileResult(double speedup, BenchmarkResult kopio, NativeCopyRunner.NativeCopyResult native)
    {
        // Speedup 0 is checked first, so 1/speedup below is never a division by zero. For example,
        // 0.5 reports the native tool as "2.00x faster". The 1.2 and 0.8 thresholds are wider than
        // the 1.1 and 0.9 used to name the winner.
        if (speedup == 0)
            return "No comparison: every run of one of the tools failed.";
        if (speedup > 1.2)
            return $"KopioRapido is {speedup:F2}x faster, likely due to native API optimizations and adaptive buffering.";
        else if (speedup < 0.8)
            return $"{native.ToolName} is {1/speedup:F2}x faster. Large sequential files often perform similarly with mature tools.";
        else
            return "Performance is similar - both tools achieve near-maximum disk throughput for large sequential files.";
    }

    private string AnalyzeSmallFilesResult(double speedup, BenchmarkResult kopio, NativeCopyRunner.NativeCopyResult native)
    {
        if (speedup == 0)
            return "No comparison: every run of one of the tools failed.";
        // KopioRapido is credited only above 1.5 here, and the native tool below 0.8.
        if (speedup > 1.5)
            return $"KopioRapido is {speedup:F2}x faster with many small files, benefiting from small file fast-path optimizations.";
        else if (speedup < 0.8)
            return $"{native.ToolName} with parallel threads ({native.ToolName}) handles small files more efficiently.";
        else
            return "Both tools handle small file parallelization effectively.";
    }

    private string AnalyzeCoWResult(bool cowWorked, double speedup, BenchmarkResult kopio, NativeCopyRunner.NativeCopyResult native)
    {
        // The message depends only on cowWorked; the speedup is printed as a whole number, for
        // example "80x".
        if (cowWorked)
            return $"Copy-on-Write achieved ~instant copy ({kopio.DurationSeconds:F3}s vs {native.DurationSeconds:F2}s). " +
                   $"Effective speedup: {speedup:F0}x. CoW only copies metadata, not data.";
        else
            return "Copy-on-Write not supported on this filesystem/volume. APFS (macOS) or ReFS (Windows) required for instant copy.";
    }

    private string AnalyzeResumeResult(double speedup, BenchmarkResult kopio, NativeCopyRunner.NativeCopyResult native)
    {
        // A speedup above 1.5 reports a delta-sync gain, and anything else, including 0, gets the
        // "similar" message.
        if (speedup > 1.5)
            return $"Delta sync achieved {speedup:F2}x speedup by only transferring changed portions. " +
                   $"KopioRapido: {kopio.DurationSeconds:F2}s, Full copy: {native.DurationSeconds:F2}s";
        else
            return "Resume performance similar to fresh copy - delta sync may not have activated or file was fully rewritten.";
    }

    // ════════════════════ Utility Methods ════════════════════

    private List<BenchmarkScenario> GetScenariosToRun(BenchmarkScenario scenario)
    {
        // The order of the All list is the order in which scenarios run and appear in the report.
        return scenario switch
        {
            BenchmarkScenario.All => new List<BenchmarkScenario>
            {
                BenchmarkScenario.LargeFile,
                BenchmarkScenario.SmallFiles,
                BenchmarkScenario.CoW,
                BenchmarkScenario.Resume,
                BenchmarkScenario.Move,
                BenchmarkScenario.MoveCrossVolume,
                BenchmarkScenario.SyncDelta,
                BenchmarkScenario.MirrorDelete,
                BenchmarkScenario.BiDirectional
            },
            _ => new List<BenchmarkScenario> { scenario }
        };
    }

    /// <summary>
    /// Averages each field over the successful runs only, casting byte and file counts down to
    /// whole numbers. If no run succeeded, the first run is returned. That never meets an empty
    /// list, because the callers always pass 3 or 5 results.
    /// </summary>
    private BenchmarkResult AverageBenchmarkResult(List<BenchmarkResult> results, string name)
    {
        var successful = results.Where(r => r.Success).ToList();
        if (!successful.Any()) return results.First();

        var avg = new BenchmarkResult { ScenarioName = name };
        avg.DurationSeconds = successful.Average(r => r.DurationSeconds);
        avg.TotalBytes = (long)successful.Average(r => r.TotalBytes);
        avg.TotalFiles = (int)successful.Average(r => r.TotalFiles);
        avg.ThroughputMBps = successful.Average(r => r.ThroughputMBps);
        avg.Success = true;
        avg.Notes = $"Average of {successful.Count} runs (stddev: {CalcStdDev(successful.Select(r => r.ThroughputMBps)):F1} MB/s)";

        return avg;
    }

    private NativeCopyRunner.NativeCopyResult AverageNativeResult(List<NativeCopyRunner.NativeCopyResult> results)
    {
        // ToolName and CommandLine are taken from the first successful run. The notes carry the
        // success count and the throughput standard deviation, in the same form as the KopioRapido
        // side.
        var successful = results.Where(r => r.Success).ToList();
        if (!successful.Any()) return results.First();

        var toolName = successful.First().ToolName;
        var cmdLine = successful.First().CommandLine;
        var duration = successful.Average(r => r.DurationSeconds);
        var bytes = (long)successful.Average(r => r.BytesCopied);
        var files = (int)successful.Average(r => r.FilesCopied);
        var throughput = successful.Average(r => r.ThroughputMBps);

        return new NativeCopyRunner.NativeCopyResult(
            toolName, cmdLine, duration, bytes, files, throughput,
            true, null, $"Average of {successful.Count} runs (stddev: {CalcStdDev(successful.Select(r => r.ThroughputMBps)):F1} MB/s)");
    }

    /// <summary>
    /// Sample standard deviation, dividing by n − 1; fewer than two values give 0. For example,
    /// 300, 320 and 340 have a mean of 320, squared deviations summing to 800, 800 / 2 = 400, and a
    /// result of 20.
    /// </summary>
    private double CalcStdDev(IEnumerable<double> values)
    {
        var list = values.ToList();
        if (list.Count < 2) return 0;
        var avg = list.Average();
        var sum = list.Sum(v => Math.Pow(v - avg, 2));
        return Math.Sqrt(sum / (list.Count - 1));
    }

    /// <summary>
    /// Up to three attempts with 500 ms pauses between them. Only IOException is retried, and the
    /// third one is rethrown. A missing path is a no-op. Thread.Sleep blocks the calling thread
    /// during the pauses.
    /// </summary>
    private void CleanDirectory(string path)
    {
        if (!Directory.Exists(path)) return;
        for (int i = 0; i < 3; i++)
        {
            try
            {
                Directory.Delete(path, true);
                break;
            }
            catch (IOException)
            {
                if (i == 2) throw;
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Same retry rule as CleanDirectory, applied to a single file.
    /// </summary>
    private void CleanFile(string path)
    {
        if (!File.Exists(path)) return;
        for (int i = 0; i < 3; i++)
        {
            try
            {
                File.Delete(path);
                break;
            }
            catch (IOException)
            {
                if (i == 2) throw;
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 262,144
    /// gives "256.0 KB" and 1,073,741,824 gives "1.0 GB". Values below 1024, including negative
    /// ones, stay in bytes.
    /// </summary>
    private string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        var i = 0;
        var dblBytes = (double)bytes;

        while (dblBytes >= 1024 && i < sizes.Length - 1)
        {
            dblBytes /= 1024;
            i++;
        }

        return $"{dblBytes:F1} {sizes[i]}";
    }

    /// <summary>
    /// Multi-line text shown inside the markdown code block; GetEnvironmentInfo carries the same
    /// facts as keyed values for JSON.
    /// </summary>
    private string GetSystemInfo()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
        sb.AppendLine($"Architecture: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"Processor Count: {Environment.ProcessorCount}");
        sb.AppendLine($".NET Version: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        return sb.ToString();
    }

    /// <summary>
    /// Any platform that is neither Windows nor OSX is reported as Linux.
    /// </summary>
    private Dictionary<string, string> GetEnvironmentInfo()
    {
        return new Dictionary<string, string>
        {
            ["OS"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            ["Architecture"] = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ["ProcessorCount"] = Environment.ProcessorCount.ToString(),
            ["DotNetVersion"] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            ["MachineName"] = Environment.MachineName,
            ["Platform"] = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "Windows" :
                          System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "macOS" : "Linux"
        };
    }

    private string GetMethodology()
    {
        // The probed run count is embedded in the text, and lines are joined with CRLF.
        return $"Benchmark Methodology:\r\n" +
               $"- Each scenario runs {RunsPerScenarioEffective} times (probe-adaptive), results averaged\r\n" +
               $"- Standard deviation calculated for throughput measurements\r\n" +
               $"- Test files generated with random data (incompressible) unless testing compression\r\n" +
               $"- Disk cache effects minimized by using unique files per run\r\n" +
               $"- Native tool comparison: RoboCopy (Windows), cp/rsync (macOS/Linux)\r\n" +
               $"- All tests run on same storage hardware for fair comparison";
    }

    /// <summary>
    /// Formats results as markdown for inclusion in documentation.
    /// </summary>
    public string FormatResultsAsMarkdown(BenchmarkSummary summary)
    {
        // Makes two passes over the results: first a summary table with one row per scenario, then
        // a detail section for each.
        var md = new StringBuilder();

        md.AppendLine("# KopioRapido Benchmark Results");
        md.AppendLine();
        md.AppendLine($"**Date:** {summary.RunDate:yyyy-MM-dd HH:mm:ss} UTC");
        md.AppendLine();

        md.AppendLine("## System Information");
        md.AppendLine("```");
        md.AppendLine(summary.SystemInfo);
        md.AppendLine("```");
        md.AppendLine();

        md.AppendLine("## Methodology");
        md.AppendLine(summary.Methodology);
        md.AppendLine();

        md.AppendLine("## Results");
        md.AppendLine();
        md.AppendLine("| Scenario | KopioRapido | Native Tool | Speedup | Winner |");
        md.AppendLine("|----------|-------------|-------------|---------|--------|");

        foreach (var result in summary.Results)
        {
            // A failed KopioRapido side shows "Failed"; a missing or failed native side shows
            // "N/A". A speedup of 0 also shows "N/A".
            var kopioResult = result.KopioRapidoResult.Success ?
                $"{result.KopioRapidoResult.ThroughputMBps:F1} MB/s" : "Failed";
            var nativeResult = result.NativeResult?.Success == true ?
                $"{result.NativeResult.ThroughputMBps:F1} MB/s" : "N/A";
            var speedup = result.SpeedupFactor > 0 ? $"{result.SpeedupFactor:F2}x" : "N/A";

            md.AppendLine($"| {result.Scenario} | {kopioResult} | {nativeResult} | {speedup} | {result.Winner} |");
        }

        md.AppendLine();
        md.AppendLine("## Detailed Analysis");
        md.AppendLine();

        foreach (var result in summary.Results)
        {
            md.AppendLine($"### {result.Scenario}");
            md.AppendLine();
            md.AppendLine($"**Description:** {result.Description}");
            md.AppendLine();
            md.AppendLine($"**Analysis:** {result.Analysis}");
            md.AppendLine();

            if (result.KopioRapidoResult.Notes?.Length > 0)
                md.AppendLine($"*KopioRapido notes: {result.KopioRapidoResult.Notes}*");

            // Native raw output is included only when it has between 1 and 199 characters, which
            // keeps long tool logs out of the report.
            if (result.NativeResult?.RawOutput?.Length > 0 && result.NativeResult.RawOutput.Length < 200)
                md.AppendLine($"*Native tool notes: {result.NativeResult.RawOutput}*");

            md.AppendLine();
        }

        return md.ToString();
    }

    /// <summary>
    /// Formats results as JSON for programmatic processing.
    /// </summary>
    public string FormatResultsAsJson(BenchmarkSummary summary)
    {
        // Indented output with camelCase property names.
        return System.Text.Json.JsonSerializer.Serialize(summary, new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });
    }
}
