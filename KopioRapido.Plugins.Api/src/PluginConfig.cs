namespace KopioRapido.Plugins.Api;

/// <summary>
/// Per-plugin configuration context the host fills in at load time.
/// </summary>
public class PluginConfig
{
    /// <summary>Plugin name from the manifest.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Absolute path to the plugin directory, when known.</summary>
    public string? PluginDirectory { get; set; }

    /// <summary>Folder the plugin may write its own data to.</summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>Whether the plugin is enabled in the host configuration.</summary>
    public bool Enabled { get; set; }
}
