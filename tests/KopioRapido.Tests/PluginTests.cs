/*
 * Drives the built kp as a separate process through plugin install, update, checksum, toggle, pin,
 * remove, transfer, telemetry, template and dev-watch scenarios, all against a RegistryServer on a
 * loopback port. The constructor packs version 1.0.0 of folder-transport into the served folder
 * and points KP_REGISTRY_URL and KP_TELEMETRY_URL at that server, so every test starts with that
 * version on offer but nothing installed. Tests that need a newer release call Serve again before
 * running update. Each test gets its own Kp home and server, and Dispose stops the server before
 * deleting the home.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using KopioRapido.Stubs;
using Xunit;

namespace KopioRapido.Tests;

/// <summary>
/// Plugin jobs against the stand-in registry server on this machine, serving the stand-in
/// folder-transport plugin as the registry would.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private const string Plugin = "folder-transport";
    private readonly Kp _kp = new();
    private readonly RegistryServer _server;

    public PluginTests()
    {
        // The served folder has to exist before RegistryServer is given it and before Serve writes
        // the first zip into it.
        Directory.CreateDirectory(_kp.PathOf("served"));
        _server = new RegistryServer(FreePort(), _kp.PathOf("served"));
        _server.Start();
        _kp.Environment["KP_REGISTRY_URL"] = _server.RegistryUrl;
        _kp.Environment["KP_TELEMETRY_URL"] = _server.TelemetryUrl;
        // Every test begins with 1.0.0 available from the server and no plugin installed in the
        // home.
        Serve("1.0.0");
    }

    public void Dispose()
    {
        _server.Dispose();
        _kp.Dispose();
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused loopback port; the listener is
    /// stopped at once so the number can be handed to a server that binds it again.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Packs the built stand-in plugin under the given version into the served folder.</summary>
    private string Serve(string version)
    {
        var zip = _kp.PathOf($"served/{Plugin}-{version}.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "FolderTransport.dll"), "FolderTransport.dll");
        // A plugin's build output holds its own copy of the plugin API.
        archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "KopioRapido.Plugins.Api.dll"), "KopioRapido.Plugins.Api.dll");
        // The built manifest holds "1.0.0" as a quoted literal, and replacing that string sets the
        // version the zip advertises; Serve("1.1.0") writes folder-transport-1.1.0.zip whose
        // plugin.json carries "1.1.0".
        var manifest = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Plugin, "plugin.json")).Replace("\"1.0.0\"", $"\"{version}\"");
        // The writer is declared after the archive, so it is disposed first and the manifest entry
        // is flushed before the archive is finalized on return.
        using var writer = new StreamWriter(archive.CreateEntry("plugin.json").Open());
        writer.Write(manifest);
        return zip;
    }

    private string InstalledManifest => File.ReadAllText(Path.Combine(_kp.PluginsDirectory, Plugin, "plugin.json"));

    [Fact]
    public void AddInstallsListsAndRunsThePluginCommand()
    {
        // With --registry the list shows what the server offers, before anything is installed.
        var (exit, output, _) = _kp.Run("plugin", "list", "--registry");
        Assert.Equal(0, exit);
        Assert.Contains(Plugin, output);

        (exit, output, _) = _kp.Run("plugin", "add", Plugin);
        Assert.True(exit == 0, output);
        Assert.Contains("installed successfully", output);

        (exit, output, _) = _kp.Run("plugin", "list");
        Assert.Contains("Loaded", output);
        (exit, output, _) = _kp.Run("plugin", "status", Plugin);
        Assert.Contains("Enabled: True", output);

        // The file is placed under the plugin's data/root folder so that /docs resolves to it; the
        // listing reports 5 bytes, the length of "hello".
        _kp.Write($"home/.config/kopiorapido/plugins/{Plugin}/data/root/docs/readme.txt", "hello");
        (exit, output, _) = _kp.Run(Plugin, "/docs");
        Assert.Equal(0, exit);
        Assert.Contains("readme.txt  5 bytes", output);
        // /missing has nothing under data/root, so the plugin command exits 1.
        Assert.Equal(1, _kp.Run(Plugin, "/missing").ExitCode);
    }

    [Fact]
    public void UpdateInstallsTheNewerServedVersion()
    {
        Assert.Equal(0, _kp.Run("plugin", "add", Plugin).ExitCode);
        // Serving 1.1.0 beside 1.0.0 gives update a newer version to install.
        Serve("1.1.0");

        var (exit, output, _) = _kp.Run("plugin", "update", Plugin);
        Assert.Equal(0, exit);
        Assert.Contains("updated to v1.1.0", output);
        Assert.Contains("\"1.1.0\"", InstalledManifest);

        // An update whose plugin fails to initialize is not reported as done.
        File.WriteAllText(Path.Combine(_kp.PluginsDirectory, Plugin, "settings.json"), "{broken");
        // settings.json now holds invalid JSON, so the 1.2.0 install cannot initialize the plugin
        // and update must exit 1 instead of reporting success.
        Serve("1.2.0");
        (exit, output, _) = _kp.Run("plugin", "update", Plugin);
        Assert.Equal(1, exit);
        Assert.Contains("Failed to initialize plugin", output);
    }

    [Fact]
    public async Task WrongChecksumFailsTheInstall()
    {
        // The zip URL points at the main server's real archive, so the only change from a normal
        // install is the checksum listed in the registry entry.
        var zipUrl = $"http://127.0.0.1:{_server.Port}/plugins/{Plugin}-1.0.0.zip";
        using var registry = new HttpListener();
        var port = FreePort();
        registry.Prefixes.Add($"http://127.0.0.1:{port}/");
        registry.Start();
        // Answers exactly one request with a registry document whose folder-transport entry
        // carries the checksum written here; the task is awaited after Run so the handler has
        // finished before the assertions.
        var served = Task.Run(async () =>
        {
            var context = await registry.GetContextAsync();
            var body = Encoding.UTF8.GetBytes($"{{\"plugins\":{{\"{Plugin}\":{{\"url\":\"{zipUrl}\",\"version\":\"1.0.0\",\"checksum\":\"sha256:{new string('0', 64)}\"}}}}}}");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        _kp.Environment["KP_REGISTRY_URL"] = $"http://127.0.0.1:{port}/registry.json";

        var (exit, output, _) = _kp.Run("plugin", "add", Plugin);
        await served;

        Assert.Equal(1, exit);
        Assert.Contains("Checksum mismatch", output);
        // A checksum mismatch must leave no plugin folder behind.
        Assert.False(Directory.Exists(Path.Combine(_kp.PluginsDirectory, Plugin)));
    }

    [Fact]
    public void ToggleFlipsPinIsShownAndRemoveDeletes()
    {
        Assert.Equal(0, _kp.Run("plugin", "add", Plugin).ExitCode);

        Assert.Equal(0, _kp.Run("plugin", "toggle", Plugin, "off").ExitCode);
        Assert.Contains("Disabled", _kp.Run("plugin", "list").Output);
        // Toggle without a state flips the current one, here from disabled back to loaded; "maybe"
        // is not an accepted state and exits 1.
        Assert.Equal(0, _kp.Run("plugin", "toggle", Plugin).ExitCode);
        Assert.Contains("Loaded", _kp.Run("plugin", "list").Output);
        Assert.Equal(1, _kp.Run("plugin", "toggle", Plugin, "maybe").ExitCode);

        // The pin is stored in the installed plugin.json and shown by status.
        Assert.Equal(0, _kp.Run("plugin", "pin", Plugin, "1.0.0").ExitCode);
        Assert.Contains("\"PinnedVersion\": \"1.0.0\"", InstalledManifest);
        Assert.Contains("Pinned to version: 1.0.0", _kp.Run("plugin", "status", Plugin).Output);

        Assert.Equal(0, _kp.Run("plugin", "remove", Plugin).ExitCode);
        Assert.False(Directory.Exists(Path.Combine(_kp.PluginsDirectory, Plugin)));
    }

    [Fact]
    public void SchemeTransfersGoBothWays()
    {
        Assert.Equal(0, _kp.Run("plugin", "add", Plugin).ExitCode);
        // settings.json sets the plugin's root to the remote folder, so folder:/in resolves to
        // remote/in on disk.
        File.WriteAllText(Path.Combine(_kp.PluginsDirectory, Plugin, "settings.json"), $"{{\"root\": \"{_kp.PathOf("remote")}\"}}");
        _kp.Write("dir/a.txt", "alpha");
        _kp.Write("dir/sub/b.txt", "bravo");

        var (exit, output, _) = _kp.Run("copy", "./dir", "folder:/in", "--plain");
        Assert.True(exit == 0, output);
        Assert.Contains("Files copied: 2", output);
        Assert.Equal("bravo", File.ReadAllText(_kp.PathOf("remote/in/sub/b.txt")));

        (exit, output, _) = _kp.Run("copy", "folder:/in", "./back", "--plain");
        Assert.Equal(0, exit);
        Assert.Equal("alpha", File.ReadAllText(_kp.PathOf("back/a.txt")));

        // Sync keeps a remote extra, mirror deletes it; a mirror into a new folder plans fine.
        _kp.Write("remote/in/extra.txt", "extra");
        Assert.Equal(0, _kp.Run("sync", "./dir", "folder:/in").ExitCode);
        Assert.True(File.Exists(_kp.PathOf("remote/in/extra.txt")));
        Assert.Equal(0, _kp.Run("mirror", "./dir", "folder:/in").ExitCode);
        Assert.False(File.Exists(_kp.PathOf("remote/in/extra.txt")));
        // The destination folder does not exist yet; the analyze run only plans against it and
        // must still exit 0.
        Assert.Equal(0, _kp.Run("mirror", "folder:/in", "./fresh", "--analyze").ExitCode);

        // A move takes only what the filter lets through, both ways; a single file is moved too.
        _kp.Write("dir/sub/keep.log", "log");
        Assert.Equal(0, _kp.Run("move", "./dir", "folder:/mv", "--exclude", "*.log").ExitCode);
        // With *.log excluded, only keep.log is left in the source tree; every other file has been
        // moved out.
        Assert.Equal(new[] { "keep.log" }, Directory.GetFiles(_kp.PathOf("dir"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        _kp.Write("remote/mv/sub/keep.log", "log");
        Assert.Equal(0, _kp.Run("move", "folder:/mv", "./moved", "--exclude", "*.log").ExitCode);
        Assert.Equal("bravo", File.ReadAllText(_kp.PathOf("moved/sub/b.txt")));
        Assert.Equal(new[] { "keep.log" }, Directory.GetFiles(_kp.PathOf("remote/mv"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        _kp.Write("one.txt", "one");
        // folder:/ as the destination moves a single file into the plugin root and removes it
        // locally.
        Assert.Equal(0, _kp.Run("move", "./one.txt", "folder:/").ExitCode);
        Assert.False(File.Exists(_kp.PathOf("one.txt")));

        // A scheme no plugin provides makes the copy fail with exit 1.
        Assert.Equal(1, _kp.Run("copy", "./dir", "nosuch:/in").ExitCode);
    }

    [Fact]
    public void TelemetryIsFlushedUnlessTurnedOff()
    {
        // With telemetry on, one list run sends one body holding {"op":"list","n":1}; after
        // switching off, a second run adds nothing, so the server still holds exactly one.
        _kp.Environment["KP_TELEMETRY"] = "on";
        Assert.Equal(0, _kp.Run("list", ".").ExitCode);
        var received = _server.TelemetryReceived();
        Assert.Single(received);
        Assert.Contains("{\"op\":\"list\",\"n\":1}", received[0]);

        _kp.Environment["KP_TELEMETRY"] = "off";
        Assert.Equal(0, _kp.Run("list", ".").ExitCode);
        Assert.Single(_server.TelemetryReceived());
    }

    [Fact]
    public void NewCreatesAProjectFromTheTemplate()
    {
        var (exit, _, _) = _kp.Run("plugin", "new", "word-count", "--output", _kp.Root);
        Assert.Equal(0, exit);
        var project = _kp.PathOf("word-count");
        Assert.Contains("\"entryPoint\": \"WordCount.dll\"", File.ReadAllText(Path.Combine(project, "plugin.json")));
        Assert.Contains("class WordCountPlugin", File.ReadAllText(Path.Combine(project, "MyPlugin.cs")));
        Assert.Contains("<AssemblyName>WordCount</AssemblyName>", File.ReadAllText(Path.Combine(project, "PluginTemplate.csproj")));
        Assert.True(File.Exists(Path.Combine(project, "api", "IKopioRapidoPlugin.cs")));
        Assert.True(File.Exists(Path.Combine(project, "api", "KopioRapido.Plugins.Api.csproj")));
        // A second new into the now existing word-count folder exits 1.
        Assert.Equal(1, _kp.Run("plugin", "new", "word-count", "--output", _kp.Root).ExitCode);
    }

    [Fact]
    public async Task DevReloadsThePluginWhenAFileChanges()
    {
        Assert.Equal(0, _kp.Run("plugin", "add", Plugin).ExitCode);
        using var dev = _kp.Start("plugin", "dev", Plugin);
        var output = new StringBuilder();
        // OutputDataReceived fires on a thread-pool thread, so appends and reads of the buffer
        // share one lock.
        dev.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        dev.BeginOutputReadLine();
        string Seen() { lock (output) return output.ToString(); }
        try
        {
            // One deadline covers both waits, so the test waits at most 30 seconds in total for
            // "Watching" and then "reload" before the assertion decides.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!Seen().Contains("Watching") && DateTime.UtcNow < deadline) await Task.Delay(100);
            // Any new file in the plugin folder counts as a change; this one has square brackets
            // in its name.
            File.WriteAllText(Path.Combine(_kp.PluginsDirectory, Plugin, "changed[1].txt"), "x");
            while (!Seen().Contains("reload") && DateTime.UtcNow < deadline) await Task.Delay(100);
            Assert.Contains("Silent reload", Seen());
        }
        finally
        {
            // dev runs until stopped, so its process tree is killed even when an assertion fails.
            dev.Kill(entireProcessTree: true);
        }
    }
}
