/*
 * STAND-IN for the remote-transport plugins (sftp, cloud drives, ...) that cannot be had on this
 * machine. It serves the "folder:" scheme over a local folder: the one named by "root" in a
 * settings.json beside plugin.json, else "root" under the plugin's data directory. Initialize
 * registers it with the host's ITransportRegistry; `kp folder-transport [PATH]` lists a folder of it.
 */
using System.Text.Json;
using KopioRapido.Plugins.Api;

namespace KopioRapido.Stubs;

public sealed class FolderTransportPlugin : IKopioRapidoPlugin, IPluginCommandHandler, IPluginContextAware, ISchemeTransport
{
    private PluginConfig _config = new();
    private string _root = Path.Combine(Path.GetTempPath(), "folder-transport");

    /// <summary>The plugin.json the host installed, read when the host hands over the context.</summary>
    public PluginInfo Info { get; private set; } = new() { Name = "folder-transport" };

    public string CommandPath => "folder-transport";
    public string Description => "List a folder of the folder: transport";
    public string Scheme => "folder";
    public string DisplayName => "Folder transport (stand-in)";
    public bool IsAuthenticated => true;
    public string? StatusMessage => $"Serving {_root}";

    public void SetContext(PluginConfig config)
    {
        _config = config;
        var manifest = Path.Combine(config.PluginDirectory ?? string.Empty, "plugin.json");
        if (File.Exists(manifest))
            Info = JsonSerializer.Deserialize<PluginInfo>(File.ReadAllText(manifest), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Info;
    }

    public Task Initialize(IServiceProvider services)
    {
        LoadSettings();
        (services.GetService(typeof(ITransportRegistry)) as ITransportRegistry)?.Register(this);
        return Task.CompletedTask;
    }

    public Task OnReload()
    {
        LoadSettings();
        return Task.CompletedTask;
    }

    public Task<PluginCapabilities> GetCapabilities() =>
        Task.FromResult(PluginCapabilities.CliCommand | PluginCapabilities.RemoteTransport);

    Task IKopioRapidoPlugin.Dispose() => Task.CompletedTask;

    public void Dispose() { }

    public async Task<int> HandleAsync(string[] args, CancellationToken ct = default)
    {
        var path = args.Length > 0 ? args[0] : "/";
        if (await StatAsync(path, ct) is not { Kind: TransportEntryKind.Directory })
        {
            Console.Error.WriteLine($"folder:{path} is not a folder");
            return 1;
        }
        Console.WriteLine($"folder:{path} ({ToLocal(path)})");
        foreach (var entry in await ListAsync(path, ct))
            Console.WriteLine(entry.Kind == TransportEntryKind.Directory ? $"  {entry.Name}/" : $"  {entry.Name}  {entry.Size} bytes");
        return 0;
    }

    /// <summary>Returns null for a missing path, which the host's transfer code reads as "not found".</summary>
    public Task<TransportEntry> StatAsync(string path, CancellationToken ct = default)
    {
        var local = ToLocal(path);
        TransportEntry? entry = Directory.Exists(local) ? Entry(path, new DirectoryInfo(local))
            : File.Exists(local) ? Entry(path, new FileInfo(local)) : null;
        return Task.FromResult(entry!);
    }

    public Task<IReadOnlyList<TransportEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        var entries = new DirectoryInfo(ToLocal(path)).EnumerateFileSystemInfos()
            .OrderBy(i => i.Name, StringComparer.Ordinal)
            .Select(i => Entry(path.TrimEnd('/') + "/" + i.Name, i))
            .ToList();
        return Task.FromResult<IReadOnlyList<TransportEntry>>(entries);
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ToLocal(path));
        return Task.CompletedTask;
    }

    public Task UploadFileAsync(string localPath, string remotePath, IProgress<long>? progress = null, CancellationToken ct = default) =>
        CopyAsync(localPath, ToLocal(remotePath), progress);

    public Task DownloadFileAsync(string remotePath, string localPath, IProgress<long>? progress = null, CancellationToken ct = default) =>
        CopyAsync(ToLocal(remotePath), localPath, progress);

    public Task DeleteAsync(string path, bool recursive, CancellationToken ct = default)
    {
        var local = ToLocal(path);
        if (Directory.Exists(local)) Directory.Delete(local, recursive);
        else File.Delete(local);
        return Task.CompletedTask;
    }

    public Task MoveAsync(string sourcePath, string destPath, CancellationToken ct = default)
    {
        var source = ToLocal(sourcePath);
        var destination = ToLocal(destPath);
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
        return Task.CompletedTask;
    }

    private static Task CopyAsync(string from, string to, IProgress<long>? progress)
    {
        File.Copy(from, to, overwrite: true);
        File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
        progress?.Report(new FileInfo(to).Length);
        return Task.CompletedTask;
    }

    private void LoadSettings()
    {
        var dataDirectory = string.IsNullOrEmpty(_config.DataDirectory)
            ? Path.Combine(Path.GetDirectoryName(typeof(FolderTransportPlugin).Assembly.Location)!, "data")
            : _config.DataDirectory;
        _root = Path.Combine(dataDirectory, "root");
        var settings = Path.Combine(Path.GetDirectoryName(dataDirectory)!, "settings.json");
        if (File.Exists(settings)
            && JsonDocument.Parse(File.ReadAllText(settings)).RootElement.TryGetProperty("root", out var root)
            && root.GetString() is { Length: > 0 } configured)
        {
            _root = configured;
        }
        Directory.CreateDirectory(_root);
    }

    /// <summary>Maps a transport path onto the root folder, refusing paths that climb out of it.</summary>
    private string ToLocal(string path)
    {
        var root = Path.GetFullPath(_root);
        var local = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
        if (local != root && !local.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException($"'{path}' lies outside the transport's folder");
        return local;
    }

    private static TransportEntry Entry(string path, FileSystemInfo info) => new()
    {
        Name = info.Name,
        Path = path,
        Kind = info is DirectoryInfo ? TransportEntryKind.Directory : TransportEntryKind.File,
        Size = info is FileInfo file ? file.Length : 0,
        LastModifiedUtc = info.LastWriteTimeUtc
    };
}
