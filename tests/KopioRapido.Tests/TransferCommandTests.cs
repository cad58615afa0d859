/*
 * Runs each transfer command of the built kp (copy, move, sync, mirror, bidirectional-sync,
 * filters, analyze, export, json and resume) as a new process against files written into a fresh
 * Kp home, then checks exit codes, printed summaries and the tree left on disk. Exit 0 is expected
 * for success, 1 for a failed operation and 2 for a usage error. MakeTree supplies a three-file
 * source with one .log two folders deep. The resume test also drives the copy engine in-process to
 * leave an interrupted operation in a state folder.
 */
using System.Text.Json;
using KopioRapido.Core;
using KopioRapido.Models;
using Xunit;

namespace KopioRapido.Tests;

public class TransferCommandTests
{
    /// <summary>
    /// Old equals the last-write time Kp.WriteFile applies by default, so a file written without a
    /// time matches Old; New is later, for files meant to be newer.
    /// </summary>
    private static readonly DateTime Old = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime New = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    private static void MakeTree(Kp kp)
    {
        kp.Write("src/a.txt", "alpha");
        kp.Write("src/sub/b.txt", "bravo");
        kp.Write("src/sub/deep/c.log", "charlie");
    }

    [Fact]
    public void CopyCopiesTreeAndPrintsSummary()
    {
        using var kp = new Kp();
        MakeTree(kp);
        var (exit, output, _) = kp.Run("copy", "src", "dst", "--plain");
        Assert.Equal(0, exit);
        Assert.Contains("Operation Id:", output);
        Assert.Contains("Files copied: 3", output);
        Assert.Contains("OK Copy Completed", output);
        Assert.Equal("charlie", File.ReadAllText(kp.PathOf("dst/sub/deep/c.log")));
    }

    [Fact]
    public void MoveMovesTreeAway()
    {
        using var kp = new Kp();
        MakeTree(kp);
        var (exit, output, _) = kp.Run("move", "src", "moved", "--plain");
        Assert.Equal(0, exit);
        Assert.Contains("OK Move Completed", output);
        Assert.False(Directory.Exists(kp.PathOf("src")));
        Assert.Equal("bravo", File.ReadAllText(kp.PathOf("moved/sub/b.txt")));
    }

    [Fact]
    public void SyncCopiesOnlyNewAndNewer()
    {
        using var kp = new Kp();
        MakeTree(kp);
        // a.txt matches in content and default time and is skipped; b.txt is older than the source
        // and replaced; c.log is missing and copied, giving 2 copied and 1 skipped, while
        // extra.txt stays because sync deletes nothing.
        kp.Write("dst/a.txt", "alpha");
        kp.Write("dst/sub/b.txt", "stale", Old.AddDays(-1));
        kp.Write("dst/extra.txt", "extra");
        var (exit, output, _) = kp.Run("sync", "src", "dst", "--plain");
        Assert.Equal(0, exit);
        Assert.Contains("Files copied: 2, skipped: 1, deleted: 0", output);
        Assert.Equal("bravo", File.ReadAllText(kp.PathOf("dst/sub/b.txt")));
        Assert.True(File.Exists(kp.PathOf("dst/extra.txt")));
    }

    [Fact]
    public void MirrorMakesDestinationIdentical()
    {
        using var kp = new Kp();
        MakeTree(kp);
        kp.Write("dst/extra.txt", "extra");
        kp.Write("dst/old/x.txt", "x");
        // Mirror must remove both stray files under dst; the summary is expected to report 3
        // deletions.
        var (exit, output, _) = kp.Run("mirror", "src", "dst", "--plain");
        Assert.Equal(0, exit);
        Assert.Contains("Files copied: 3, skipped: 0, deleted: 3", output);
        Assert.Equal(new[] { "a.txt", "sub/b.txt", "sub/deep/c.log" },
            Directory.GetFiles(kp.PathOf("dst"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(kp.PathOf("dst"), f)).Order());
    }

    [Fact]
    public void BiDirectionalSyncMergesBothSides()
    {
        using var kp = new Kp();
        kp.Write("one/a.txt", "from one");
        kp.Write("two/b.txt", "from two");
        kp.Write("one/both.txt", "older", Old);
        // both.txt exists on both sides, and the copy with the later time wins: a.txt goes to two,
        // b.txt to one and two's both.txt over one's, 3 copies in all.
        kp.Write("two/both.txt", "newer", New);
        var (exit, output, _) = kp.Run("bidirectional-sync", "one", "two", "--plain");
        Assert.Equal(0, exit);
        Assert.Contains("Files copied: 3", output);
        Assert.Equal("from two", File.ReadAllText(kp.PathOf("one/b.txt")));
        Assert.Equal("from one", File.ReadAllText(kp.PathOf("two/a.txt")));
        Assert.Equal("newer", File.ReadAllText(kp.PathOf("one/both.txt")));
    }

    [Fact]
    public void FilterOptionsDropTheRightFiles()
    {
        using var kp = new Kp();
        MakeTree(kp);
        // big.txt is 200 bytes, over --max-size 100; c.log fails --extensions txt and sits under
        // sub/deep; .DS_Store fails the extension list, so only a.txt and sub/b.txt arrive.
        kp.Write("src/sub/big.txt", new string('x', 200));
        kp.Write("src/.DS_Store", "junk");
        var (exit, _, _) = kp.Run("copy", "src", "dst", "--plain", "--extensions", "txt", "--exclude", "sub/deep/*", "--max-size", "100");
        Assert.Equal(0, exit);
        Assert.Equal(new[] { "a.txt", "sub/b.txt" },
            Directory.GetFiles(kp.PathOf("dst"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(kp.PathOf("dst"), f)).Order());

        // With no other filter, --skip-junk false is what lets .DS_Store through.
        Assert.Equal(0, kp.Run("copy", "src", "all", "--plain", "--skip-junk", "false").ExitCode);
        Assert.True(File.Exists(kp.PathOf("all/.DS_Store")));
    }

    [Fact]
    public void AnalyzeChangesNothingAndPrintsThePlan()
    {
        using var kp = new Kp();
        MakeTree(kp);
        kp.Write("dst/extra.txt", "extra");
        var (exit, output, _) = kp.Run("mirror", "src", "dst", "--analyze", "--verbose", "--plain");
        Assert.Equal(0, exit);
        Assert.Contains("Would copy:   3 file(s)", output);
        Assert.Contains("Would delete: 1 file(s)", output);
        Assert.Contains("delete    extra.txt", output);
        Assert.Contains("Strategy:", output);
        // Only the pre-existing extra.txt is left in dst, so the analyze run neither wrote nor
        // deleted anything.
        Assert.Equal(new[] { kp.PathOf("dst/extra.txt") }, Directory.GetFiles(kp.PathOf("dst"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void SingleFileAnalyzeSaysWhatTheRunDoes()
    {
        using var kp = new Kp();
        kp.Write("f.txt", "same");
        kp.Write("dir/f.txt", "same");
        // f.txt and dir/f.txt match in content and default time, so sync would skip while copy
        // would still copy.
        Assert.Contains("Would skip:   1 file(s)", kp.Run("sync", "f.txt", "dir", "--analyze", "--plain").Output);
        Assert.Contains("Would copy:   1 file(s)", kp.Run("copy", "f.txt", "dir", "--analyze", "--plain").Output);
        // With the destination newer, sync still skips, and the real run leaves "newer" in place.
        kp.Write("dir/f.txt", "newer", New);
        Assert.Contains("Would skip:   1 file(s)", kp.Run("sync", "f.txt", "dir", "--analyze", "--plain").Output);
        Assert.Equal(0, kp.Run("sync", "f.txt", "dir", "--plain").ExitCode);
        Assert.Equal("newer", File.ReadAllText(kp.PathOf("dir/f.txt")));
        // bidirectional-sync plans to carry the newer destination file back to the source; being
        // an analyze run, it leaves the source at "same".
        Assert.Contains("(1 back to the source)", kp.Run("bidirectional-sync", "f.txt", "dir", "--analyze", "--plain").Output);
        Assert.Equal("same", File.ReadAllText(kp.PathOf("f.txt")));
    }

    [Fact]
    public void ExportWritesJsonAndCsvReports()
    {
        using var kp = new Kp();
        MakeTree(kp);
        Assert.Equal(0, kp.Run("copy", "src", "dst", "--plain", "--export", "report.json").ExitCode);
        var report = JsonDocument.Parse(File.ReadAllText(kp.PathOf("report.json"))).RootElement;
        Assert.Equal("Completed", report.GetProperty("Operation").GetProperty("Status").GetString());
        Assert.Equal(3, report.GetProperty("Transfer").GetProperty("FilesTransferred").GetInt32());

        // fi_FI writes decimals with a comma; each CSV line must still split into exactly two
        // fields, label and value.
        kp.Environment["LC_ALL"] = "fi_FI.UTF-8";
        Assert.Equal(0, kp.Run("copy", "src", "dst2", "--plain", "--export", "report.csv").ExitCode);
        Assert.Contains("Files Transferred,3", File.ReadAllLines(kp.PathOf("report.csv")));
        Assert.All(File.ReadAllLines(kp.PathOf("report.csv")), line => Assert.Equal(2, line.Split(',').Length));

        // An unsupported export extension is a usage error (exit 2) raised before any copying, so
        // dst3 is never created.
        var (exit, output, _) = kp.Run("copy", "src", "dst3", "--export", "report.txt");
        Assert.Equal(2, exit);
        Assert.Contains("Use .json or .csv", output);
        Assert.False(Directory.Exists(kp.PathOf("dst3")));
    }

    [Fact]
    public void JsonPrintsOnlyTheOperation()
    {
        using var kp = new Kp();
        MakeTree(kp);
        // With --json standard output must parse as one JSON document, and Status is the numeric
        // value of CopyStatus.
        var (exit, output, _) = kp.Run("copy", "src", "dst", "--json");
        Assert.Equal(0, exit);
        var operation = JsonDocument.Parse(output).RootElement;
        Assert.Equal((int)CopyStatus.Completed, operation.GetProperty("Status").GetInt32());
        Assert.Equal(3, operation.GetProperty("FilesTransferred").GetInt32());
    }

    [Fact]
    public void UsageErrorsAndMissingSource()
    {
        using var kp = new Kp();
        MakeTree(kp);
        // An unknown --strategy and a missing destination argument both exit 2; a missing source
        // exits 1 with a message and creates no destination.
        Assert.Equal(2, kp.Run("copy", "src", "dst", "--strategy", "bogus").ExitCode);
        Assert.Equal(2, kp.Run("copy", "src").ExitCode);
        var (exit, output, _) = kp.Run("sync", "nowhere", "dst");
        Assert.Equal(1, exit);
        Assert.Contains("Source path does not exist", output);
        Assert.False(Directory.Exists(kp.PathOf("dst")));
    }

    [Fact]
    public async Task ResumeFinishesAnInterruptedOperationFromItsStateDirectory()
    {
        using var kp = new Kp();
        // The source folder name contains square brackets.
        for (var i = 0; i < 10; i++) kp.Write($"src[1]/f{i}.txt", $"file {i}");
        var state = kp.PathOf("state");
        string id;
        // The interrupted run: cancelled after three files, with its state in the state folder.
        await using (var services = (IAsyncDisposable)KopioRapido.CLI.ServiceConfiguration.ConfigureServices(state))
        {
            var engine = (ICopyEngine)((IServiceProvider)services).GetService(typeof(ICopyEngine))!;
            using var cts = new CancellationTokenSource();
            var files = 0;
            // InlineProgress runs on the copying thread; counting only reports that carry a file
            // name, it cancels on the third, so the operation ends Cancelled with files still
            // left.
            var operation = await engine.CopyAsync(kp.PathOf("src[1]"), kp.PathOf("dst"),
                new InlineProgress(p => { if (p.FileName.Length > 0 && ++files == 3) cts.Cancel(); }), cts.Token, TransferStrategy.Sequential("test"));
            Assert.Equal(CopyStatus.Cancelled, operation.Status);
            id = operation.Id;
        }

        // Without --state-dir, resume cannot find the id in the temporary home and exits 1; with
        // it, the remaining files are copied and all ten end up in dst.
        Assert.Equal(1, kp.Run("resume", id).ExitCode);
        var (exit, output, _) = kp.Run("resume", id, "--state-dir", state);
        Assert.Equal(0, exit);
        Assert.Contains("Operation completed", output);
        Assert.Equal(10, Directory.GetFiles(kp.PathOf("dst")).Length);
    }
}
