using KopioRapido.Plugins.Api;

namespace KopioRapido.Plugins.Host;

/// <summary>
/// The plugin.json file as stored on disk. Enabled and AutoUpdate are true when the file leaves
/// them out, matching the defaults of PluginInfo.
/// </summary>
public class PluginJsonModel
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? ApiVersion { get; set; }
    public string? RequiredApiVersion { get; set; }
    public string? Description { get; set; }
    public string? EntryPoint { get; set; }
    public string? Type { get; set; }
    public string[]? Capabilities { get; set; }
    public string? Author { get; set; }
    public string? Repository { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public PluginPermissions? Permissions { get; set; }
    public bool Enabled { get; set; } = true;
    public string? PinnedVersion { get; set; }
}
