/*
 * Checks how the analysis side sorts two folder trees, turns that comparison into a plan for each
 * operation type, and picks a transfer strategy from file counts and sizes. CompareAsync builds
 * one fixed pair of trees and returns both the comparison and the helper that made it, because
 * BuildSyncPlan takes that same result as input. The last two tests run the benchmark suite: once
 * from the command line with a comparison against rsync, and once through the service with a token
 * that is already cancelled.
 */
using System.Text.Json;
using KopioRapido.Core;
using KopioRapido.Core.Models;
using KopioRapido.Models;
using Xunit;

namespace KopioRapido.Tests;

public class AnalysisTests
{
    /// <summary>
    /// Old is the earlier time and New the later one, so files written with them have a clear newer
    /// side.
    /// </summary>
    private static readonly DateTime Old = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime New = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Two trees that differ in every way, plus a file the filter excludes on both sides.</summary>
    private static async Task<(FileComparisonResult, IFileComparisonHelper)> CompareAsync(Engine e)
    {
        // Each comparison category appears: source-only, destination-only at two depths,
        // identical, and newer on either side. Sizes keep the byte totals easy to check: only-src
        // 1 byte, src-newer 3, only-dst 2, x.txt 3.
        e.Write("src/only-src.txt", "s");
        e.Write("dst/only-dst.txt", "dd");
        e.Write("dst/extra/deep/x.txt", "xxx");
        e.Write("src/same/s.txt", "same");
        e.Write("dst/same/s.txt", "same");
        e.Write("src/src-newer.txt", "new", New);
        e.Write("dst/src-newer.txt", "old", Old);
        e.Write("src/dst-newer.txt", "old", Old);
        e.Write("dst/dst-newer.txt", "newer", New);
        // Each .tmp file exists on one side only, so the exclude pattern must keep it out of every
        // list, including source-only and destination-only.
        e.Write("src/skip.tmp", "excluded");
        e.Write("dst/skip2.tmp", "excluded");
        var helper = e.Get<IFileComparisonHelper>();
        var filter = new TransferFilter { ExcludePatterns = new[] { "*.tmp" } };
        return (await helper.CompareDirectoriesAsync(e.PathOf("src"), e.PathOf("dst"), filter), helper);
    }

    [Fact]
    public async Task ComparisonSortsEveryFile()
    {
        using var e = new Engine();
        var (c, _) = await CompareAsync(e);
        Assert.Equal(new[] { "only-src.txt" }, c.SourceOnly);
        // Lists come back in path order, which puts the nested extra/deep/x.txt before
        // only-dst.txt.
        Assert.Equal(new[] { "extra/deep/x.txt", "only-dst.txt" }, c.DestinationOnly);
        Assert.Equal(new[] { "same/s.txt" }, c.Identical);
        Assert.Equal(new[] { "src-newer.txt" }, c.SourceNewer);
        Assert.Equal(new[] { "dst-newer.txt" }, c.DestinationNewer);
        // Directories are listed parent first. The folder same is absent because it exists on both
        // sides.
        Assert.Equal(new[] { "extra", "extra/deep" }, c.DestinationOnlyDirectories);
    }

    [Fact]
    public async Task EachOperationTypeGetsItsPlan()
    {
        using var e = new Engine();
        var (c, helper) = await CompareAsync(e);
        // All four plans come from the one comparison c, so they differ only by operation type.
        SyncPlan Plan(CopyOperationType type) => helper.BuildSyncPlan(e.PathOf("src"), e.PathOf("dst"), c, type);

        var sync = Plan(CopyOperationType.Sync);
        Assert.Equal(new[] { "only-src.txt", "src-newer.txt" }, sync.FilesToCopy);
        Assert.Empty(sync.FilesToCopyBack);
        Assert.Empty(sync.FilesToDelete);
        // Sync skips same/s.txt and dst-newer.txt, whose destination copy is newer. The bytes are
        // only-src 1 + src-newer 3 = 4.
        Assert.Equal(2, sync.FilesSkipped);
        Assert.Equal(4, sync.BytesToCopy);

        var mirror = Plan(CopyOperationType.Mirror);
        // Mirror makes the destination match the source, so dst-newer.txt is overwritten even
        // though the destination copy is newer.
        Assert.Equal(new[] { "only-src.txt", "src-newer.txt", "dst-newer.txt" }, mirror.FilesToCopy);
        Assert.Equal(new[] { "extra/deep/x.txt", "only-dst.txt" }, mirror.FilesToDelete);
        // Directory deletes run in the reverse of the comparison's order, child before parent, so
        // each folder is empty before it is removed.
        Assert.Equal(new[] { "extra/deep", "extra" }, mirror.DirectoriesToDelete);
        // x.txt 3 + only-dst.txt 2 = 5 bytes.
        Assert.Equal(5, mirror.BytesToDelete);

        var bidirectional = Plan(CopyOperationType.BiDirectionalSync);
        Assert.Equal(new[] { "only-src.txt", "src-newer.txt" }, bidirectional.FilesToCopy);
        // Copy-back takes the destination-only files first, then the destination-newer one.
        // Nothing is deleted on either side.
        Assert.Equal(new[] { "extra/deep/x.txt", "only-dst.txt", "dst-newer.txt" }, bidirectional.FilesToCopyBack);
        Assert.Empty(bidirectional.FilesToDelete);

        var copy = Plan(CopyOperationType.Copy);
        // Copy ignores times, takes every source file including the identical and older ones,
        // lists them in plain path order, and skips none.
        Assert.Equal(new[] { "dst-newer.txt", "only-src.txt", "same/s.txt", "src-newer.txt" }, copy.FilesToCopy);
        Assert.Equal(0, copy.FilesSkipped);
    }

    [Fact]
    public async Task StrategyIsParallelForManySmallFilesAndSequentialForOneLargeFile()
    {
        using var e = new Engine();
        // A thousand 4-byte files make the many-small-files case. One file of 8 * 1024 * 1024
        // bytes makes the single-large-file case.
        for (var i = 0; i < 1000; i++) e.Write($"small/f{i:D4}.txt", "tiny");
        e.WriteBytes("large/big.bin", 8 * 1024 * 1024, seed: 3);
        var intelligence = e.Get<ITransferIntelligenceEngine>();

        var (src, dst, files, parallel) = await intelligence.AnalyzeAndSelectStrategyAsync(e.PathOf("small"), e.PathOf("out1"));
        Assert.Equal(1000, files.TotalFiles);
        Assert.Equal(TransferMode.Parallel, parallel.Mode);
        Assert.True(parallel.MaxConcurrentFiles > 1);
        Assert.Contains("1000 mostly small files", parallel.Reasoning);
        var message = intelligence.GenerateUserFriendlyMessage(src, dst, files, parallel);
        // For this tree the message is expected to name eight files at a time and to include the
        // strategy's reasoning word for word.
        Assert.Contains("Parallel, 8 file(s) at a time", message);
        Assert.Contains(parallel.Reasoning, message);

        // A single file given as the source, rather than a folder, counts as one file.
        var (src2, dst2, files2, sequential) = await intelligence.AnalyzeAndSelectStrategyAsync(e.PathOf("large/big.bin"), e.PathOf("out2"));
        Assert.Equal(1, files2.TotalFiles);
        Assert.Equal(1, sequential.MaxConcurrentFiles);
        Assert.Equal(4096, sequential.BufferSizeKB);
        // 8 * 1024 * 1024 bytes shows as 8.00 MB, so MB here means 1024 × 1024 bytes.
        Assert.Contains("1 file(s), largest 8.00 MB", sequential.Reasoning);
        Assert.Contains(sequential.Reasoning, intelligence.GenerateUserFriendlyMessage(src2, dst2, files2, sequential));
    }

    [Fact]
    public void ComparisonBenchmarkScenarioPrintsBothTools()
    {
        using var kp = new Kp();
        // The --json run's first result must report a successful KopioRapido run with a positive
        // duration and an rsync comparison. The work folder must be gone afterwards.
        var (exit, output, error) = kp.Run("benchmark", "--compare", "--scenario", "SyncDelta", "--work-dir", kp.PathOf("bench"), "--json");
        // The error text is the assertion message, so a nonzero exit shows why it failed.
        Assert.True(exit == 0, error);
        var result = JsonDocument.Parse(output).RootElement.GetProperty("results")[0];
        Assert.StartsWith("Sync Delta", result.GetProperty("scenario").GetString());
        Assert.True(result.GetProperty("kopioRapidoResult").GetProperty("success").GetBoolean());
        Assert.True(result.GetProperty("kopioRapidoResult").GetProperty("durationSeconds").GetDouble() > 0);
        Assert.Equal("rsync", result.GetProperty("nativeResult").GetProperty("toolName").GetString());
        Assert.False(Directory.Exists(kp.PathOf("bench")));

        (exit, output, _) = kp.Run("benchmark", "--compare", "--scenario", "Network", "--work-dir", kp.PathOf("bench[1]"));
        // The work folder name contains square brackets and must appear literally in the
        // plain-text output of the Network scenario.
        Assert.True(exit == 0, output);
        Assert.Contains("bench[1]", output);
    }

    [Fact]
    public async Task BenchmarkSuiteStopsWhenCancelled()
    {
        using var e = new Engine();
        var suite = e.Get<KopioRapido.Core.Services.BenchmarkService>();
        // The token is cancelled before the call, so the suite must stop at once. ThrowsAnyAsync
        // also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => suite.RunBenchmarkSuiteAsync(e.PathOf("bench"), new CancellationToken(true), _ => { }));
        // Even when cancelled, the suite leaves no work folder behind.
        Assert.False(Directory.Exists(e.PathOf("bench")));
    }
}
