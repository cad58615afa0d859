/*
 * STAND-IN for the plugin registry and the usage-telemetry endpoint that kp talks to, which
 * cannot be reached from this machine. It listens on 127.0.0.1 only:
 *   GET  /registry.json       {"plugins": {...}} built from the plugin zips in a folder: for each
 *                             name, the newest version's name, version, description and type from
 *                             the plugin.json inside, an absolute url on this server and
 *                             "sha256:" with the zip's checksum
 *   GET  /plugins/FILE.zip    that zip
 *   POST /t                   a telemetry payload; each one is appended as a line to the
 *                             telemetry log and printed
 * Start: dotnet run --project stubs/RegistryServer -- --port 5080 --plugins DIR [--telemetry-log FILE]
 * Then:  KP_REGISTRY_URL=http://127.0.0.1:5080/registry.json KP_TELEMETRY_URL=http://127.0.0.1:5080/t
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KopioRapido.Stubs;

/// <summary>
/// Serves a registry document, plugin zips and a telemetry sink over HttpListener on the loopback
/// address. Start launches one background loop that takes requests one at a time, so a slow handler
/// delays the next one. The loop closes each response whatever the handler did, and a handler
/// exception is only logged. The registry is rebuilt from the zips on every request, keeping the
/// highest parsed version for each name. _gate keeps appends to the telemetry log and reads from
/// TelemetryReceived from overlapping.
/// </summary>
public sealed class RegistryServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _pluginsDirectory;
    private readonly string _telemetryLog;
    private readonly object _gate = new();

    public RegistryServer(int port, string pluginsDirectory, string? telemetryLog = null)
    {
        Port = port;
        _pluginsDirectory = Path.GetFullPath(pluginsDirectory);
        _telemetryLog = telemetryLog ?? Path.Combine(_pluginsDirectory, "telemetry.jsonl");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    public string RegistryUrl => $"http://127.0.0.1:{Port}/registry.json";

    public string TelemetryUrl => $"http://127.0.0.1:{Port}/t";

    /// <summary>The telemetry payloads received so far, one JSON document a line.</summary>
    public string[] TelemetryReceived()
    {
        lock (_gate) return File.Exists(_telemetryLog) ? File.ReadAllLines(_telemetryLog) : Array.Empty<string>();
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { await HandleAsync(context); }
                catch (Exception ex) { Console.Error.WriteLine($"registry stub: {ex.Message}"); }
                finally { context.Response.Close(); }
            }
        });
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;

        if (request.HttpMethod == "GET" && path == "/registry.json")
        {
            await WriteAsync(response, "application/json", Encoding.UTF8.GetBytes(BuildRegistry().ToJsonString()));
        }
        else if (request.HttpMethod == "GET" && path.StartsWith("/plugins/") && path.EndsWith(".zip"))
        {
            var file = Path.Combine(_pluginsDirectory, Path.GetFileName(Uri.UnescapeDataString(path)));
            if (File.Exists(file)) await WriteAsync(response, "application/zip", await File.ReadAllBytesAsync(file));
            else response.StatusCode = 404;
        }
        else if (request.HttpMethod == "POST" && path == "/t")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(await reader.ReadToEndAsync())!.ToJsonString();
            lock (_gate) File.AppendAllText(_telemetryLog, body + Environment.NewLine);
            Console.WriteLine($"telemetry: {body}");
            response.StatusCode = 204;
        }
        else
        {
            response.StatusCode = 404;
        }
    }

    private JsonObject BuildRegistry()
    {
        var newest = new Dictionary<string, (Version Version, JsonObject Entry)>();
        foreach (var zip in Directory.GetFiles(_pluginsDirectory, "*.zip"))
        {
            using var archive = ZipFile.OpenRead(zip);
            var manifest = archive.GetEntry("plugin.json");
            if (manifest == null) continue;
            using var stream = manifest.Open();
            var json = JsonNode.Parse(stream)!.AsObject();
            string? Field(string name) => json.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.GetValue<string>();
            var name = Field("name");
            var version = Field("version");
            if (name == null || version == null || !Version.TryParse(version, out var parsed)) continue;
            if (newest.TryGetValue(name, out var known) && known.Version >= parsed) continue;
            newest[name] = (parsed, new JsonObject
            {
                ["name"] = name,
                ["version"] = version,
                ["description"] = Field("description") ?? string.Empty,
                ["type"] = Field("type") ?? string.Empty,
                ["url"] = $"http://127.0.0.1:{Port}/plugins/{Uri.EscapeDataString(Path.GetFileName(zip))}",
                ["checksum"] = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip)))
            });
        }

        var plugins = new JsonObject();
        foreach (var (name, (_, entry)) in newest) plugins[name] = entry;
        return new JsonObject { ["plugins"] = plugins };
    }

    private static async Task WriteAsync(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    public static void Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var port = int.Parse(Option("--port") ?? "5080");
        var plugins = Option("--plugins") ?? Directory.GetCurrentDirectory();
        using var server = new RegistryServer(port, plugins, Option("--telemetry-log"));
        server.Start();
        Console.WriteLine($"Registry:  {server.RegistryUrl} (zips in {Path.GetFullPath(plugins)})");
        Console.WriteLine($"Telemetry: {server.TelemetryUrl}");
        Console.WriteLine("Press Ctrl+C to stop.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
