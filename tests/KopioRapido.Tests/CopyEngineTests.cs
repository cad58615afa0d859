/*
 * Runs the copy engine's operations end to end on real files: copy, move on one volume and across
 * two, sync, mirror, bidirectional sync, resume after cancel, delta sync, verification and
 * filtering. Each test builds small trees through e and calls one ICopyEngine method. It then
 * checks the returned operation's status and counters against the files on disk. Cancellation and
 * the changed-byte case act from InlineProgress callbacks and pass TransferStrategy.Sequential.
 * The move tests expect Linux: stat -c for inode numbers, and /dev/shm as a second volume.
 */
using System.Diagnostics;
using KopioRapido.Core;
using KopioRapido.Core.Models;
using KopioRapido.Models;
using Xunit;

namespace KopioRapido.Tests;

public class CopyEngineTests
{
    /// <summary>
    /// Old is the earlier time and New the later one; files written with them decide which side
    /// counts as newer.
    /// </summary>
    private static readonly DateTime Old = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime New = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>A tree of several levels: two small files, one above the delta-sync size, a junk file.</summary>
    private static void MakeTree(Engine e, string root)
    {
        // a.txt is 5 bytes and b.txt is 6; those sizes make up the byte total checked in
        // CopyCopiesTreeWithoutJunk.
        e.Write($"{root}/a.txt", "alpha");
        e.Write($"{root}/sub/b.txt", "bravo!");
        e.WriteBytes($"{root}/sub/deep/big.bin", (int)FileCopyEngine.DeltaSyncMinBytes + 12345, seed: 1);
        e.Write($"{root}/.DS_Store", "junk");
    }

    private static string Inode(string path)
    {
        // Reads the inode number with stat -c %i. Equal numbers before and after a move show the
        // file was renamed rather than rewritten.
        var stat = Process.Start(new ProcessStartInfo("stat", $"-c %i {path}") { RedirectStandardOutput = true })!;
        stat.WaitForExit();
        return stat.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public async Task CopyCopiesTreeWithoutJunk()
    {
        using var e = new Engine();
        MakeTree(e, "src");

        var op = await e.Get<ICopyEngine>().CopyAsync(e.PathOf("src"), e.PathOf("dst"));

        Assert.Equal(CopyStatus.Completed, op.Status);
        // Three files are transferred, not four, because .DS_Store is left out. The byte total is
        // 5 + 6 + the size of big.bin.
        Assert.Equal(3, op.FilesTransferred);
        Assert.Equal(5 + 6 + FileCopyEngine.DeltaSyncMinBytes + 12345, op.BytesTransferred);
        Assert.Equal(3, op.CompletedFiles.Count);
        Assert.Equal("bravo!", e.Read("dst/sub/b.txt"));
        Assert.Equal(File.ReadAllBytes(e.PathOf("src/sub/deep/big.bin")), File.ReadAllBytes(e.PathOf("dst/sub/deep/big.bin")));
        // The copy's last write time must equal Old, even though a.txt was written without passing
        // a time.
        Assert.Equal(Old, File.GetLastWriteTimeUtc(e.PathOf("dst/a.txt")));
        Assert.False(File.Exists(e.PathOf("dst/.DS_Store")));
        // Each operation writes a log named by its id under StateDirectory/Logs.
        Assert.True(File.Exists(Path.Combine(e.StateDirectory, "Logs", $"{op.Id}.log")));
    }

    [Fact]
    public async Task MoveOnOneVolumeRenames()
    {
        using var e = new Engine();
        e.Write("src/a.txt", "alpha");
        e.Write("src/sub/b.txt", "bravo");
        // The inode is read before the move, while the file is still at its source path.
        var inode = Inode(e.PathOf("src/sub/b.txt"));

        var op = await e.Get<ICopyEngine>().MoveAsync(e.PathOf("src"), e.PathOf("moved"));

        Assert.Equal(CopyStatus.Completed, op.Status);
        Assert.Equal(2, op.FilesTransferred);
        // The emptied source folder is removed as well.
        Assert.False(Directory.Exists(e.PathOf("src")));
        Assert.Equal(inode, Inode(e.PathOf("moved/sub/b.txt")));
    }

    [Fact]
    public async Task MoveAcrossVolumesCopiesThenDeletesSource()
    {
        using var e = new Engine();
        var other = Directory.CreateTempSubdirectory("kp-xvol-").FullName;
        var source = Path.Combine("/dev/shm", "kp-xvol-" + Guid.NewGuid().ToString("N"));
        // /dev/shm is expected to be a different filesystem from the temp folder, which makes this
        // a real cross-volume move.
        Assert.True(Directory.Exists("/dev/shm"), "a second volume (/dev/shm) is needed");
        try
        {
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "bravo");
            File.WriteAllText(Path.Combine(source, "Thumbs.db"), "junk");
            var destination = Path.Combine(other, "moved");
            // destination does not exist yet, so IsSameFilesystem must handle a path that is still
            // to be created. /dev/shm must also differ from /dev.
            Assert.False(EdgeCaseHelper.IsSameFilesystem(source, destination));
            Assert.False(EdgeCaseHelper.IsSameFilesystem(source, "/dev"));
            Assert.True(EdgeCaseHelper.IsSameFilesystem(other, destination));

            var op = await e.Get<ICopyEngine>().MoveAsync(source, destination);

            Assert.Equal(CopyStatus.Completed, op.Status);
            Assert.Equal("bravo", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(source, "a.txt")));
            // The moved files and the emptied sub folder are gone from the source.
            Assert.False(Directory.Exists(Path.Combine(source, "sub")));
            // The junk file was not moved, so the source folder stays with it alone.
            Assert.Equal(new[] { "Thumbs.db" }, Directory.GetFileSystemEntries(source).Select(Path.GetFileName));
        }
        finally
        {
            // The test created both folders itself, so it removes them whether or not the
            // assertions passed.
            Directory.Delete(source, true);
            Directory.Delete(other, true);
        }
    }

    [Fact]
    public async Task SyncCopiesMissingAndNewerAndSkipsTheRest()
    {
        using var e = new Engine();
        // The cases are: identical, newer at the source, newer at the destination, and missing at
        // the destination. extra.txt exists only at the destination.
        e.Write("src/same.txt", "same");
        e.Write("dst/same.txt", "same");
        e.Write("src/newer.txt", "new text", New);
        e.Write("dst/newer.txt", "old", Old);
        e.Write("src/older.txt", "src", Old);
        e.Write("dst/older.txt", "dest", New);
        e.Write("src/missing.txt", "missing");
        e.Write("dst/extra.txt", "extra");

        var op = await e.Get<ICopyEngine>().SyncAsync(e.PathOf("src"), e.PathOf("dst"));

        Assert.Equal(CopyStatus.Completed, op.Status);
        // Transferred: newer.txt and missing.txt. Skipped: same.txt, and older.txt whose
        // destination copy is newer. Sync deletes nothing, so extra.txt stays.
        Assert.Equal((2, 2, 0), (op.FilesTransferred, op.FilesSkipped, op.FilesDeleted));
        Assert.Equal("new text", e.Read("dst/newer.txt"));
        Assert.Equal("dest", e.Read("dst/older.txt"));
        Assert.Equal("missing", e.Read("dst/missing.txt"));
        Assert.True(File.Exists(e.PathOf("dst/extra.txt")));
    }

    [Fact]
    public async Task MirrorDeletesExtrasButLeavesFilteredFiles()
    {
        using var e = new Engine();
        e.Write("src/a.txt", "alpha");
        // The destination a.txt is both newer and different, yet mirror replaces it with the
        // source content.
        e.Write("dst/a.txt", "changed", New);
        e.Write("dst/extra.txt", "extra");
        e.Write("dst/gone/x.txt", "x");
        e.Write("dst/kept/app.log", "excluded");
        // Because *.log is excluded, kept/app.log is left alone even though it has no source
        // counterpart.
        var filter = new TransferFilter { ExcludePatterns = new[] { "*.log" } };

        var op = await e.Get<ICopyEngine>().MirrorAsync(e.PathOf("src"), e.PathOf("dst"), filter: filter);

        Assert.Equal(CopyStatus.Completed, op.Status);
        Assert.Equal("alpha", e.Read("dst/a.txt"));
        Assert.False(File.Exists(e.PathOf("dst/extra.txt")));
        Assert.False(Directory.Exists(e.PathOf("dst/gone")));
        // The kept folder survives because it still holds the filtered file, while gone is
        // removed.
        Assert.True(File.Exists(e.PathOf("dst/kept/app.log")));
        Assert.Equal(3, op.FilesDeleted);
    }

    [Fact]
    public async Task BiDirectionalSyncMergesAndNewerWins()
    {
        using var e = new Engine();
        e.Write("a/only-a.txt", "from a");
        e.Write("b/only-b.txt", "from b");
        e.Write("a/shared1.txt", "a wins", New);
        e.Write("b/shared1.txt", "b old", Old);
        e.Write("a/shared2.txt", "a old", Old);
        e.Write("b/shared2.txt", "b wins", New);

        var op = await e.Get<ICopyEngine>().BiDirectionalSyncAsync(e.PathOf("a"), e.PathOf("b"));

        Assert.Equal(CopyStatus.Completed, op.Status);
        // Four copies: only-a to b, only-b to a, shared1 from a to b, and shared2 from b to a.
        Assert.Equal(4, op.FilesTransferred);
        foreach (var side in new[] { "a", "b" })
        {
            Assert.Equal("from a", e.Read($"{side}/only-a.txt"));
            Assert.Equal("from b", e.Read($"{side}/only-b.txt"));
            Assert.Equal("a wins", e.Read($"{side}/shared1.txt"));
            Assert.Equal("b wins", e.Read($"{side}/shared2.txt"));
        }
    }

    [Fact]
    public async Task CancelledCopyResumesWithTheRemainingFilesOnly()
    {
        using var e = new Engine();
        for (var i = 0; i < 20; i++) e.Write($"src/f{i:D2}.txt", $"file {i}");
        var engine = e.Get<ICopyEngine>();
        var copied = 0;
        // Only reports that carry a file name are counted. At the fifth one, the callback cancels
        // the operation by its id.
        var progress = new InlineProgress(p => { if (p.FileName.Length > 0 && ++copied == 5) engine.CancelOperation(p.OperationId); });

        var first = await engine.CopyAsync(e.PathOf("src"), e.PathOf("dst"), progress, default, TransferStrategy.Sequential("test"));
        Assert.Equal(CopyStatus.Cancelled, first.Status);
        var done = first.CompletedFiles.Select(f => f.RelativePath).ToList();
        // The fifth file may or may not be recorded as complete before the cancel takes effect,
        // hence 4 or 5.
        Assert.InRange(done.Count, 4, 5);
        // A completed file removed now must stay removed: resume skips what was done.
        File.Delete(e.PathOf($"dst/{done[0]}"));

        // Resume gets only the id, so the paths and the list of completed files must come from
        // what the first run recorded.
        var resumed = await engine.ResumeAsync(first.Id);

        Assert.Equal(CopyStatus.Completed, resumed.Status);
        Assert.Equal(first.Id, resumed.Id);
        // The count covers the whole operation, files done both before and after the cancel, and
        // the id stays the same.
        Assert.Equal(20, resumed.FilesTransferred);
        Assert.False(File.Exists(e.PathOf($"dst/{done[0]}")));
        // 19 = 20 source files minus the one deleted, which resume did not copy again.
        Assert.Equal(19, Directory.GetFiles(e.PathOf("dst")).Length);
    }

    [Fact]
    public async Task ResumedMirrorKeepsItsFilter()
    {
        using var e = new Engine();
        // Each .txt has a .log twin that the filter excludes, and own.log exists only at the
        // destination.
        for (var i = 0; i < 10; i++) { e.Write($"src/f{i}.txt", $"file {i}"); e.Write($"src/f{i}.log", "log"); }
        e.Write("dst/own.log", "mine");
        var engine = e.Get<ICopyEngine>();
        var copied = 0;
        // Here the cancel comes at the third named report.
        var progress = new InlineProgress(p => { if (p.FileName.Length > 0 && ++copied == 3) engine.CancelOperation(p.OperationId); });
        var filter = new TransferFilter { ExcludePatterns = new[] { "*.log" } };

        var first = await engine.MirrorAsync(e.PathOf("src"), e.PathOf("dst"), progress, default, TransferStrategy.Sequential("test"), filter);
        Assert.Equal(CopyStatus.Cancelled, first.Status);
        var resumed = await engine.ResumeAsync(first.Id);

        Assert.Equal(CopyStatus.Completed, resumed.Status);
        // Both sides are sorted because GetFiles returns no set order. The expected set shows the
        // resumed mirror still excludes *.log: it copies no source log and keeps own.log.
        Assert.Equal(Enumerable.Range(0, 10).Select(i => $"f{i}.txt").Append("own.log").Order(),
            Directory.GetFiles(e.PathOf("dst")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DeltaSyncCompletesHalfWrittenFile()
    {
        using var e = new Engine();
        // The source is 3 * 1024 * 1024 = 3145728 bytes, and the destination gets its first
        // 1572864 bytes.
        var source = e.WriteBytes("src/big.bin", 3 * 1024 * 1024, seed: 7);
        var bytes = File.ReadAllBytes(source);
        Directory.CreateDirectory(e.PathOf("dst"));
        File.WriteAllBytes(e.PathOf("dst/big.bin"), bytes[..(bytes.Length / 2)]);

        // The source is a single file and the destination a folder, so the copy targets
        // dst/big.bin, where the partial copy already sits.
        var op = await e.Get<ICopyEngine>().CopyAsync(source, e.PathOf("dst"));

        Assert.Equal(CopyStatus.Completed, op.Status);
        Assert.Equal(bytes, File.ReadAllBytes(e.PathOf("dst/big.bin")));
        var log = File.ReadAllText(Path.Combine(e.StateDirectory, "Logs", $"{op.Id}.log"));
        // 3145728 - 1572864 = 1572864 of 3145728 bytes are written, only the missing tail, so the
        // existing first half is kept, not rewritten.
        Assert.Contains($"Delta sync big.bin: {bytes.Length - bytes.Length / 2} of {bytes.Length} bytes written", log);

        // Its block hash is XxHash64 for every length of tail.
        for (var length = 0; length <= 100; length++)
        {
            // The project's XxHash64, fed one Append, must give the same digest as
            // System.IO.Hashing for every length from 0 to 100, the empty input included.
            var hash = new KopioRapido.Core.Hashing.XxHash64();
            hash.Append(bytes.AsSpan(0, length));
            Assert.Equal(System.IO.Hashing.XxHash64.HashToUInt64(bytes.AsSpan(0, length)), hash.Digest());
        }
    }

    [Fact]
    public async Task VerifyCatchesChangedByte()
    {
        using var e = new Engine();
        e.Write("src/a.txt", "alpha");
        e.Write("src/b.txt", "bravo");
        var strategy = TransferStrategy.Sequential("test");
        // This turns on verification for this strategy only.
        strategy.VerifyAfterCopy = true;
        // Change one byte of b.txt's copy after it is written and before it is verified.
        var progress = new InlineProgress(p =>
        {
            // "brav0" has the same length as "bravo", so a size check alone would not catch the
            // change.
            if (p.FileName == "b.txt") File.WriteAllText(p.DestinationPath, "brav0");
        });

        var op = await e.Get<ICopyEngine>().CopyAsync(e.PathOf("src"), e.PathOf("dst"), progress, default, strategy);

        Assert.Equal(CopyStatus.Failed, op.Status);
        Assert.Contains("b.txt", op.ErrorMessage);
        Assert.Contains("verification failed", op.ErrorMessage);
        // a.txt is verified and recorded as complete. The failed b.txt is not recorded, and the
        // error message names it.
        Assert.Equal(1, op.FilesVerified);
        Assert.Equal(new[] { "a.txt" }, op.CompletedFiles.Select(f => f.RelativePath));
    }

    [Fact]
    public async Task FilterKeepsAndDropsTheRightFiles()
    {
        using var e = new Engine();
        e.Write("src/keep.txt", "keep me");
        e.Write("src/docs/note.txt", "note here");
        e.Write("src/docs/tiny.txt", "x");
        e.Write("src/cache/c.txt", "cached!!");
        e.Write("src/image.png", "png data");
        var filter = new TransferFilter { IncludePatterns = new[] { "*.txt" }, ExcludePatterns = new[] { "cache/**" }, MinSizeBytes = 2 };

        var op = await e.Get<ICopyEngine>().CopyAsync(e.PathOf("src"), e.PathOf("dst"), filter: filter);

        Assert.Equal(CopyStatus.Completed, op.Status);
        var copied = Directory.GetFiles(e.PathOf("dst"), "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(e.PathOf("dst"), f)).Order();
        // *.txt also takes docs/note.txt, so include patterns match below the root. Paths are
        // sorted before comparing.
        Assert.Equal(new[] { "docs/note.txt", "keep.txt" }, copied);
    }
}
