namespace KopioRapido.Plugins.Api;

/// <summary>
/// Plugin manifest, loaded from plugin.json.
/// Added by the host at load time; plugins are encouraged not to modify this.
/// </summary>
public class PluginInfo
{
    /// <summary>
    /// Machine-readable name (lowercase, hyphenated). Used as the scope prefix
    /// in config entries and for plugin resolution.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Semantic version, e.g. "1.0.0".</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>Target API version this plugin was built against.</summary>
    public string ApiVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Minimum KopioRapido.Plugins.Api version this plugin requires to run.
    /// Host will warn if this exceeds the host's ApiVersion.
    /// </summary>
    public string RequiredApiVersion { get; set; } = "1.0.0";

    /// <summary>Human-readable description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>The .NET class that implements IKopioRapidoPlugin.</summary>
    public string EntryPoint { get; init; } = string.Empty;

    /// <summary>
    /// Plugin type: "cli-command", "transfer-strategy", "auth-service",
    /// "file-handler", "remote-transport", or ";" for multiple.
    /// </summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>
    /// List of capability tokens this plugin registers with the host.
    /// </summary>
    public string[] Capabilities { get; init; } = [];

    /// <summary>Author or organization.</summary>
    public string Author { get; init; } = string.Empty;

    /// <summary>Source repository URL.</summary>
    public string Repository { get; init; } = string.Empty;

    /// <summary>
    /// Set to false to prevent kopio update from updating this plugin.
    /// </summary>
    public bool AutoUpdate { get; init; } = true;

    /// <summary>
    /// Optional OS sandbox permissions for this plugin.
    /// </summary>
    public PluginPermissions Permissions { get; init; } = new();

    /// <summary>
    /// Absolute path to the plugin directory on disk.
    /// Added by the host at load time.
    /// </summary>
    public string? Path { get; set; }

    /// <summary>
    /// If this plugin was loaded from the @plugin-releases registry,
    /// this is the specific version that was installed.
    /// </summary>
    public string? PinnedVersion { get; set; }

    /// <summary>
    /// Whether this plugin is enabled in the current host configuration.
    /// Set by the host resolver based on plugins-enabled config.
    /// External plugin authors should not need to manage this.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Display form only, built from Name, Version and Author. With the default empty strings it
    /// renders as " v by ", so nothing should parse or key on this text. Use Name for lookups and
    /// config scoping, and Version for comparisons. Note that Version, Description, Author and the
    /// other init-only fields are fixed once the manifest is deserialized. Path, PinnedVersion,
    /// Enabled and the two API version fields stay settable because the host fills or adjusts them
    /// after loading. Keep that split if fields are added, since plugin code holding this object
    /// would otherwise see values change underneath it.
    /// </summary>
    public override string ToString() => $"{Name} v{Version} by {Author}";
}
