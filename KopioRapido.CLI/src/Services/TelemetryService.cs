using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace KopioRapido.CLI.Services;

/// <summary>
/// Anonymous, opt-out usage aggregation: counts and byte totals only. The CLI
/// accumulates per-day totals locally and flushes once per process to the
/// project endpoint (best-effort).
///
/// Opt-out:
///   KP_TELEMETRY=off              env var, disables permanently for the shell
///   "telemetry": false            in ~/.config/kopiorapido/config.json
///
/// What gets sent: install_id (random per install, opaque), command bucket
/// (the raw text of a command line can contain filesystem paths or user@host
/// URIs, so only a fixed vocabulary is recognized), transport type
/// (local/p2p/s3/internxt), bytes and files totals for completed transfers,
/// and the names of loaded plugins. Never sent: paths, hostnames,
/// credentials, file contents.
/// </summary>
public sealed class TelemetryService : ITelemetryService
{
    private readonly string _statePath;
    private readonly HttpClient _http;
    private DayState _state;
    private readonly string _version;
    private readonly string _platform;
    private readonly string _os;
    private readonly string _channel;
    private const string EndpointDefault = "https://api.telemetry.example/t";
    public bool Enabled { get; }
    private readonly object _gate = new();
    /// <summary>
    /// Names of the plugins that actually loaded, trimmed to 64 characters.
    /// Empty array when none loaded.
    /// </summary>
    private string[] _plugins = Array.Empty<string>();

    public TelemetryService()
    {
        Enabled = IsEnabled();
        _plugins = Array.Empty<string>();
        var root = Path.Combine(KopioRapido.Core.Configuration.ConfigPaths.ConfigRoot(), "kopiorapido");
        // If the directory cannot be created, the later read and write of the state file fail
        // quietly inside their own catch blocks.
        try { Directory.CreateDirectory(root); } catch { }
        _statePath = Path.Combine(root, "telemetry.json");
        _version = VersionString();
        _platform = PlatformString();
        _os = OsString();
        _channel = DetectChannel();
        // The client timeout matches the token in FlushAsync, so the send is limited to about four
        // seconds either way.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        _state = Load();
    }

    private static bool IsEnabled()
    {
        var env = Environment.GetEnvironmentVariable("KP_TELEMETRY");
        if (!string.IsNullOrWhiteSpace(env))
        {
            var v = env.Trim().ToLowerInvariant();
            // The environment variable wins over the config file. A value outside both lists falls
            // through to the config check.
            if (v is "off" or "0" or "false" or "no") return false;
            if (v is "on" or "1" or "true" or "yes") return true;
        }
        try
        {
            var path = Path.Combine(KopioRapido.Core.Configuration.ConfigPaths.ConfigRoot(), "kopiorapido", "config.json");
            if (File.Exists(path))
            {
                // Parse errors are swallowed by the catch below, so a broken config file leaves
                // telemetry on.
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("telemetry", out var t))
                    return t.ValueKind != JsonValueKind.False;
            }
        }
        catch { }
        // Telemetry is on by default, including when the config file cannot be read or parsed.
        return true;
    }

    private DayState Load()
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        try
        {
            if (File.Exists(_statePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_statePath));
                var el = doc.RootElement;
                var s = new DayState
                {
                    InstallId = el.TryGetProperty("install_id", out var id) ? (id.GetString() ?? "") : "",
                    Date = el.TryGetProperty("date", out var dt) ? (dt.GetString() ?? "") : "",
                };
                if (el.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
                    foreach (var p in u.EnumerateObject())
                        s.Usage[p.Name] = p.Value.GetInt64();
                if (el.TryGetProperty("transport", out var tr) && tr.ValueKind == JsonValueKind.Object)
                    foreach (var p in tr.EnumerateObject())
                    {
                        var t = new TransportTotals();
                        if (p.Value.TryGetProperty("bytes", out var b)) t.Bytes = b.GetInt64();
                        if (p.Value.TryGetProperty("files", out var f)) t.Files = f.GetInt64();
                        if (p.Value.TryGetProperty("ops", out var o)) t.Ops = o.GetInt64();
                        s.Transport[p.Name] = t;
                    }
                // A missing or empty install_id means a fresh id, and it also clears the date so
                // the loaded counts are kept under today's date.
                if (string.IsNullOrEmpty(s.InstallId)) { s.InstallId = Guid.NewGuid().ToString(); s.Date = today; }
                else if (s.Date != today) { s.Usage = new(); s.Transport = new(); s.Date = today; }
                return s;
            }
        }
        catch { }
        return new DayState { InstallId = Guid.NewGuid().ToString(), Date = today };
    }

    private void Save()
    {
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                install_id = _state.InstallId,
                date = _state.Date,
                usage = _state.Usage,
                transport = _state.Transport.ToDictionary(
                    kv => kv.Key, kv => new { bytes = kv.Value.Bytes, files = kv.Value.Files, ops = kv.Value.Ops }),
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_statePath, payload);
        }
        catch { }
        // The plugin list is intentionally not persisted: it is set in
        // memory once per process and sent with the usage data.
    }

    public void RecordCommand(string command)                 // core verbs + ops
    {
        if (!Enabled) return;
        lock (_gate)
        {
            var key = SanitizeKey(command, isOp: true);
            _state.Usage.TryGetValue(key, out var n);
            // The cap stops a single counter from growing without limit, e.g. a stored 1,000,000
            // stays at 1,000,000 after another call.
            _state.Usage[key] = Math.Min(n + 1, 1_000_000);
        }
    }

    public void RecordTransfer(string operationType, string transport,
                                long bytes, long files)
    {
        if (!Enabled) return;
        lock (_gate)
        {
            var key = SanitizeKey(transport, isOp: false);
            if (!_state.Transport.TryGetValue(key, out var t))
            {
                t = new TransportTotals();
                _state.Transport[key] = t;
            }
            // Negative inputs count as zero, so a bad caller cannot shrink a total, and the cap
            // keeps the sum well under long.MaxValue.
            t.Bytes = Math.Min(t.Bytes + Math.Max(0L, bytes), 1_000_000_000_000_000);
            t.Files = Math.Min(t.Files + Math.Max(0L, files), 1_000_000_000);
            // Ops goes up by one for each call, even when bytes and files are zero.
            t.Ops = Math.Min(t.Ops + 1, 1_000_000_000);
        }
    }

    /// <summary>Called by Program after the plugins are loaded. Blank
    /// entries are dropped; each name is trimmed to 64 characters.</summary>
    public void SetPlugins(IEnumerable<string> plugins)
    {
        // The array is replaced as a whole rather than changed in place, so FlushAsync reading
        // _plugins outside the lock sees either the old list or the new one.
        lock (_gate) _plugins = plugins
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim().Substring(0, Math.Min(p.Trim().Length, 64)))
            .ToArray();
    }

    /// <summary>
    /// The two safe dimensions live here, never as raw input:
    /// - "command bucket" (see RecordCommand callers) or core verb
    /// - transport type: exactly the set the server allows
    /// Anything else collapses to "other" so no path
    /// or user@host can ride along in a new verb and out over the wire.
    /// </summary>
    private static string SanitizeKey(string? value, bool isOp)
    {
        // A null value becomes "other" here, so callers never need to check for null.
        var raw = (value ?? "other").Trim().ToLowerInvariant();
        // The cut to 24 characters happens before the match, so only short values can match, and a
        // longer value cut down to a known word is sent as that word.
        if (raw.Length > 24) raw = raw[..24];
        return isOp
            ? raw switch
            {
                "copy" or "move" or "sync" or "bidirectional-sync"
                or "list" or "mirror" or "resume" or "p2p" or "plugin"
                or "benchmark" or "completion" or "help" => raw,
                _ => "other",
            }
            : raw switch
            {
                "local" or "p2p" or "s3"
                or "internxt" => raw,
                _ => "other",
            };
    }

    public async Task FlushAsync()
    {
        if (!Enabled) return;
        DayState snapshot;
        lock (_gate)
        {
            // The old DayState is swapped out under the lock, so a record call made during the
            // POST lands in the fresh state and is not lost or counted twice.
            snapshot = _state;
            // start counting from zero after this flush
            _state = new DayState { InstallId = snapshot.InstallId, Date = snapshot.Date };
            // Totals are saved as zero before the send, so a failed or timed-out POST drops this
            // batch instead of resending it on a later run.
            Save();
        }
        // The reset happens before this check, so a run that recorded nothing still rewrites the
        // state file with empty totals and sends no request.
        if (snapshot.Usage.Count == 0 && snapshot.Transport.Count == 0) return;

        var body = new Dictionary<string, object?>
        {
            ["install_id"] = snapshot.InstallId,
            ["version"] = _version,
            ["platform"] = _platform,
            ["os"] = _os,
            ["channel"] = _channel,
            ["plugins"] = _plugins,
            ["usage"] = snapshot.Usage.Select(kv => new { op = kv.Key, n = kv.Value }).ToArray(),
            ["transport"] = snapshot.Transport.Select(kv => new
            {
                type = kv.Key,
                bytes = kv.Value.Bytes,
                files = kv.Value.Files,
                ops = kv.Value.Ops,
            }).ToArray(),
        };
        // The URL override takes an empty or whitespace value as given, and the POST then fails
        // inside the catch.
        var url = Environment.GetEnvironmentVariable("KP_TELEMETRY_URL") ?? EndpointDefault;
        try
        {
            // The per-request token limits how long a flush can block the process on exit.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var resp = await _http.PostAsJsonAsync(url, body, cts.Token);
            // The throw is caught right below, so a status that is not a success is ignored the
            // same way a network error is.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"telemetry {resp.StatusCode}");
        }
        catch { }
    }

    private static string VersionString()
    {
        try
        {
            // informational version carries v<major>.<minor>.<patch>+<sha>;
            // fall back to AssemblyVersion when it is missing or too long
            var asm = Assembly.GetExecutingAssembly();
            var info = (asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
                .Split('+')[0].Trim();
            if (info.StartsWith("v", StringComparison.OrdinalIgnoreCase)) info = info[1..];
            // A version longer than 32 characters or empty after cleanup falls back to
            // AssemblyVersion, e.g. "v1.2.3+abc" gives "1.2.3".
            return info.Length is > 0 and <= 32
                ? info
                : (asm.GetName().Version?.ToString() ?? "");
        }
        catch { return ""; }
    }

    private static string PlatformString()
    {
        // runtime identifier: win-x64, osx-arm64, linux-x64, ...
        var rid = RuntimeInformation.RuntimeIdentifier;
        if (!string.IsNullOrEmpty(rid)) return rid;
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        return $"{os}-{arch}";
    }

    private static string OsString()
    {
        if (OperatingSystem.IsWindows()) return "Windows";
        if (OperatingSystem.IsMacOS()) return "macOS";
        if (OperatingSystem.IsLinux() || RuntimeInformation.OSDescription.Contains("Linux", StringComparison.OrdinalIgnoreCase))
            return "Linux";
        return "Other";
    }

    // Never send a path or version-specific filename; one fixed token per
    // install channel. A developer override always lets you sort your own
    // rows out in the aggregate numbers.
    private static string DetectChannel()
    {
        var env = Environment.GetEnvironmentVariable("KP_TELEMETRY_CHANNEL");
        // The override is sent as given after trimming and lowercasing, without the fixed-token
        // check the path-based channels get.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim().ToLowerInvariant();
        string path;
        try { path = Environment.ProcessPath ?? ""; } catch { path = ""; }
        var p = path.Replace('\\', '/').ToLowerInvariant();
        if (p.Contains("windowsapps"))   return "winget";
        if (p.Contains("/scoop/"))       return "scoop";
        if (p.Contains("/chocolatey/"))  return "choco";
        if (p.Contains("/cellar/kopiorapido") || (p.Contains("/kopiorapido/") && (p.Contains("/homebrew/") || p.Contains("linuxbrew"))))
            return "homebrew";
        if (!OperatingSystem.IsWindows())
        {
            // a brew symlink resolves through the Cellar; this catches the
            // setup where ProcessPath is the stable bin link
            try
            {
                // This follows the whole chain of links, so a link pointing to another link still
                // resolves into the Cellar.
                var resolved = File.ResolveLinkTarget(Environment.ProcessPath ?? "", true)?.FullName
                    .Replace('\\', '/').ToLowerInvariant() ?? "";
                if (resolved.Contains("/cellar/kopiorapido")) return "homebrew";
            }
            catch { }
        }
        // These checks run after the package-manager checks, so an installed build whose path also
        // contains one of these parts is still reported by its manager.
        if (p.Contains("/kopiorapido.cor") || p.Contains("/kopiorapido.core") || p.Contains("/tests/")) return "dev";
        return "zip";
    }

    private sealed class DayState
    {
        public string InstallId { get; set; } = "";
        public string Date { get; set; } = "";
        public Dictionary<string, long> Usage { get; set; } = new();
        public Dictionary<string, TransportTotals> Transport { get; set; } = new();
    }
    private sealed class TransportTotals
    {
        public long Bytes { get; set; }
        public long Files { get; set; }
        public long Ops { get; set; }
    }
}
