/*
 * Checks the command line's top-level behaviour through exit codes and printed text: version,
 * help, list, shell completion, the plugin command and resume. Each run yields an exit code,
 * output text and error text, and the tests assert on those.
 */
using System.Text.Json;
using Xunit;

namespace KopioRapido.Tests;

public class CliTests
{
    [Fact]
    public void VersionPrintsLogoAndVersion()
    {
        using var kp = new Kp();
        var (exit, output, _) = kp.Run("--version");
        Assert.Equal(0, exit);
        // The logo is drawn with block characters, so their presence shows it was printed.
        Assert.Contains("██", output);
        Assert.Contains("KopioRapido CLI v1.0.0", output);
    }

    [Fact]
    public void HelpIsPrintedWithoutServices()
    {
        using var kp = new Kp();
        var (exit, output, _) = kp.Run("--help");
        Assert.Equal(0, exit);
        Assert.Contains("bidirectional-sync", output);

        (exit, output, _) = kp.Run("copy", "-h");
        Assert.Equal(0, exit);
        Assert.Contains("--strategy", output);
        // Neither help request may create the database file under the home folder, which shows
        // help is answered without setting up services.
        Assert.False(File.Exists(Path.Combine(kp.Home, ".local", "share", "KopioRapido", "kopio.db")));
    }

    [Fact]
    public void ListShowsFolderPlainRecursiveAndAsJson()
    {
        using var kp = new Kp();
        kp.Write("tree/a.txt", "a");
        kp.Write("tree/sub/b.txt", "bb");
        kp.Write("tree/sub/deep/c.txt", "ccc");

        var (exit, output, _) = kp.Run("list", "tree");
        Assert.Equal(0, exit);
        Assert.Contains("a.txt", output);
        // Without -r, only the top level is listed.
        Assert.DoesNotContain("sub/b.txt", output);

        (exit, output, _) = kp.Run("list", "tree", "-r", "--depth", "2", "-v");
        Assert.Equal(0, exit);
        Assert.Contains("sub/b.txt", output);
        // --depth 2 reaches sub/b.txt but not sub/deep/c.txt, so the folder's own entries count as
        // level 1. -v adds sizes, such as 2B for the two-byte b.txt.
        Assert.DoesNotContain("sub/deep/c.txt", output);
        Assert.Contains("2B", output);

        (exit, output, _) = kp.Run("list", "tree", "--json");
        Assert.Equal(0, exit);
        var entries = JsonDocument.Parse(output).RootElement.EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();
        // The JSON form lists only the top level, the file a.txt and the folder sub, in name
        // order.
        Assert.Equal(new[] { "a.txt", "sub" }, entries);

        // A folder that does not exist gives exit code 1.
        Assert.Equal(1, kp.Run("list", "missing").ExitCode);
    }

    [Fact]
    public void CompletionPrintsScriptsAndRejectsBadShells()
    {
        using var kp = new Kp();
        foreach (var shell in new[] { "bash", "zsh", "powershell" })
        {
            var (exit, output, _) = kp.Run("completion", shell);
            Assert.Equal(0, exit);
            Assert.Contains("copy", output);
        }
        Assert.Contains("compdef _kp kp", kp.Run("completion", "zsh").Output);
        // A missing shell argument exits with 2, while an unsupported shell exits with 1, so the
        // two errors can be told apart.
        Assert.Equal(2, kp.Run("completion").ExitCode);
        Assert.Equal(1, kp.Run("completion", "fish").ExitCode);
    }

    [Fact]
    public void PluginHelpAndEmptyList()
    {
        using var kp = new Kp();
        var (exit, output, _) = kp.Run("plugin");
        Assert.Equal(0, exit);
        Assert.Contains("kp plugin add", output);

        (exit, output, _) = kp.Run("plugin", "list");
        Assert.Equal(0, exit);
        // With no plugins installed, list still exits 0 and says so.
        Assert.Contains("No plugins installed", output);
    }

    [Fact]
    public void ResumeOfUnknownOperationFails()
    {
        using var kp = new Kp();
        var (exit, output, _) = kp.Run("resume", "no-such-id");
        Assert.Equal(1, exit);
        // The not-found message is expected in the output text.
        Assert.Contains("not found", output);
    }
}
