/*
 * Calls Core services and the plugin host directly, without running any command: the secrets
 * store, app configuration, performance history, device id, metadata index, benchmark export, the
 * native copy runner and plugin auto-update. Two services come from e.Get; the rest are built with
 * new and pointed at paths under e. The plugin test starts a local registry on a free loopback
 * port. It installs one version of a plugin, then serves a newer archive for ApplyAutoUpdatesAsync
 * to find.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using KopioRapido.CLI.Output;
using KopioRapido.Core.Configuration;
using KopioRapido.Core.Services;
using KopioRapido.Models;
using KopioRapido.Plugins.Host;
using KopioRapido.Services;
using KopioRapido.Stubs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Xunit;

namespace KopioRapido.Tests;

/// <summary>The calls Core and the plugin host offer a caller, outside any command.</summary>
public class CallerTests
{
    [Fact]
    public async Task SecretsAreSetReadAndRemoved()
    {
        using var e = new Engine();
        // A second instance on the same folder reads the value back, which shows it is stored on
        // disk and not only in memory.
        var secrets = new SecretsService(e.PathOf("secrets"));
        await secrets.SetAsync("token", "s3cret");
        Assert.Equal("s3cret", await new SecretsService(e.PathOf("secrets")).GetAsync("token"));
        // The store file must not contain the secret as plain text.
        Assert.DoesNotContain("s3cret", File.ReadAllText(e.PathOf("secrets/secrets.bin")));
        // The key stays beside the store: the store alone, copied elsewhere, reads as empty.
        Directory.CreateDirectory(e.PathOf("copy"));
        File.Copy(e.PathOf("secrets/secrets.bin"), e.PathOf("copy/secrets.bin"));
        Assert.Null(await new SecretsService(e.PathOf("copy")).GetAsync("token"));
        await secrets.RemoveAsync("token");
        // After removal, a lookup returns null rather than throwing.
        Assert.Null(await secrets.GetAsync("token"));
    }

    [Fact]
    public void AppConfigurationNeedsItsBaseDirectoryAndTypesTheRest()
    {
        // Config builds an in-memory configuration from key and value pairs, so each case sets
        // only the keys it needs.
        IConfiguration Config(params (string, string)[] values) =>
            new ConfigurationBuilder().AddInMemoryCollection(values.ToDictionary(v => v.Item1, v => (string?)v.Item2)).Build();

        // Without Storage:BaseDirectory, the constructor throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new AppConfigurationService(Config()));
        IAppConfigurationService settings = new AppConfigurationService(Config(("Storage:BaseDirectory", "/data/kp"), ("Storage:MaxLogRetentionDays", "7")));
        // The string "7" is read as the int 7. The unset file size limit and the application name
        // fall back to their defaults.
        Assert.Equal(("/data/kp", 7, 104857600L, "KopioRapido"),
            (settings.StorageBaseDirectory, settings.MaxLogRetentionDays, settings.MaxLogFileBytes, settings.ApplicationName));
    }

    [Fact]
    public async Task HistoricalPerformanceAveragesSamples()
    {
        using var e = new Engine();
        var history = e.Get<IHistoricalPerformanceService>();
        await history.RecordPerformanceAsync("vol-a", "vol-b", TransferMode.Parallel, false, 100);
        await history.RecordPerformanceAsync("vol-a", "vol-b", TransferMode.Parallel, false, 200);
        // A sample of 900 is recorded for the volume id "Unknown", and the assertions below expect
        // no average back for that id.
        await history.RecordPerformanceAsync("Unknown", "vol-b", TransferMode.Parallel, false, 900);
        await history.RecordPerformanceAsync("vol-c", "vol-b", TransferMode.Parallel, false, 50);
        // (100 + 200) / 2 = 150. The single vol-c sample averages to itself.
        Assert.Equal(150, await history.GetAverageSpeedAsync("vol-a", "vol-b", TransferMode.Parallel, false));
        Assert.Equal(50, await history.GetAverageSpeedAsync("vol-c", "vol-b", TransferMode.Parallel, false));
        // Averages are kept per mode. vol-a has Parallel samples only, so CopyOnWrite has no
        // average.
        Assert.Null(await history.GetAverageSpeedAsync("vol-a", "vol-b", TransferMode.CopyOnWrite, false));
        Assert.Null(await history.GetAverageSpeedAsync("Unknown", "vol-b", TransferMode.Parallel, false));
    }

    [Fact]
    public void DeviceIdIsStable()
    {
        var id = new DeviceFingerprinter().GetDeviceId();
        Assert.False(string.IsNullOrWhiteSpace(id));
        // Two separate instances must give the same id.
        Assert.Equal(id, new DeviceFingerprinter().GetDeviceId());
    }

    [Fact]
    public async Task MetadataIndexerIndexesScansAndAnswersQueries()
    {
        using var e = new Engine();
        var indexer = e.Get<IMetadataIndexer>();
        var file = e.Write("tree/a.txt", "alpha");
        e.Write("tree/sub/b.txt", "bravo");

        // a.txt is indexed by hand with its 5-byte size before the scan covers the whole tree.
        await indexer.UpdateIndexAsync(file, 5, File.GetLastWriteTimeUtc(file));
        await indexer.ScanDirectoryAsync(e.PathOf("tree"));
        // Scan entries may appear after ScanDirectoryAsync returns, so the test polls every 50 ms,
        // for up to 10 seconds, until the tree holds two entries.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while ((await indexer.GetIndexedDirectoryAsync(e.PathOf("tree"))).Count < 2 && DateTime.UtcNow < deadline)
            await Task.Delay(50);

        var indexed = await indexer.GetIndexedFileAsync(file);
        Assert.NotNull(indexed);
        Assert.Equal(5, indexed.Size);
        // The stored hash is a 64-character string.
        Assert.Equal(64, indexed.Hash?.Length);
        Assert.Equal(2, (await indexer.GetIndexedDirectoryAsync(e.PathOf("tree"))).Count);
    }

    [Fact]
    public async Task BenchmarkResultsExportToJsonAndCsv()
    {
        using var e = new Engine();
        var results = new List<BenchmarkResult>
        {
            new() { ScenarioName = "Large, file", Success = true, DurationSeconds = 2, ThroughputMBps = 256, TotalBytes = 512, TotalFiles = 1, Notes = "say \"fast\"" }
        };
        var exporter = new PerformanceReportExporter();
        // The file extension picks the format: .json and .csv are written, and .txt throws
        // ArgumentException.
        await exporter.ExportBenchmarkToFileAsync(results, e.PathOf("bench.json"));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // fi-FI uses a comma as its decimal separator. The expected 2.00 and 256.00 show that
        // numbers are written with a dot regardless of culture. The finally restores the culture
        // so no other code runs under it.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");
        try { await exporter.ExportBenchmarkToFileAsync(results, e.PathOf("bench.csv")); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        var json = JsonDocument.Parse(File.ReadAllText(e.PathOf("bench.json"))).RootElement;
        Assert.Equal(256, json.GetProperty("Results")[0].GetProperty("ThroughputMBps").GetDouble());
        // Index 1 is the first row after the header. The name containing a comma is quoted, and
        // the quotes inside the notes are doubled within a quoted field.
        Assert.Equal("\"Large, file\",True,2.00,256.00,512,1,\"say \"\"fast\"\"\"", File.ReadAllLines(e.PathOf("bench.csv"))[1]);
        await Assert.ThrowsAsync<ArgumentException>(() => exporter.ExportBenchmarkToFileAsync(results, e.PathOf("bench.txt")));
    }

    [Fact]
    public async Task NativeRunnerSyncsADirectory()
    {
        using var e = new Engine();
        e.Write("src/a.txt", "alpha");
        e.Write("src/sub/b.txt", "bravo");
        // ErrorMessage becomes the assertion message. The nested file's content shows that
        // subfolders are synced too.
        var result = await new NativeCopyRunner().SyncDirectoryAsync(e.PathOf("src"), e.PathOf("dst"));
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("bravo", e.Read("dst/sub/b.txt"));
    }

    [Fact]
    public async Task AutoUpdatesUpdateLoadedPlugins()
    {
        using var e = new Engine();
        var served = Directory.CreateDirectory(e.PathOf("served")).FullName;
        // Serve writes a plugin archive named by version. It holds the test build's
        // FolderTransport.dll and its plugin.json, with "1.0.0" replaced by the given version.
        void Serve(string version)
        {
            using var archive = ZipFile.Open(Path.Combine(served, $"folder-transport-{version}.zip"), ZipArchiveMode.Create);
            archive.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "FolderTransport.dll"), "FolderTransport.dll");
            using var writer = new StreamWriter(archive.CreateEntry("plugin.json").Open());
            writer.Write(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "folder-transport", "plugin.json")).Replace("\"1.0.0\"", $"\"{version}\""));
        }
        // Listening on port 0 lets the OS pick a free port. The listener is then stopped so the
        // registry server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new RegistryServer(port, served);
        server.Start();
        Serve("1.0.0");

        var plugins = e.PathOf("plugins");
        var logger = (ILogger)e.Services.GetService(typeof(ILogger))!;
        // The manager reads KP_REGISTRY_URL when it is built; no other test of this process reads it.
        Environment.SetEnvironmentVariable("KP_REGISTRY_URL", server.RegistryUrl);
        using var manager = new PluginManager(e.Services, logger, plugins);
        // The variable is cleared right after the manager is built, so it does not stay set for
        // the rest of the process.
        Environment.SetEnvironmentVariable("KP_REGISTRY_URL", null);
        Assert.True((await manager.InstallPluginAsync("folder-transport")).IsSuccess);
        // The registry offers 1.1.0 only after the 1.0.0 install, so the update step has a newer
        // version to find.
        Serve("1.1.0");

        await manager.ApplyAutoUpdatesAsync();

        Assert.Contains("\"1.1.0\"", File.ReadAllText(Path.Combine(plugins, "folder-transport", "plugin.json")));
        // Both the plugin.json on disk and the loaded plugin's Info must show the new version, so
        // the update also reloads the running plugin.
        Assert.Equal("1.1.0", manager.GetPlugin("folder-transport")!.Info.Version);
    }
}
