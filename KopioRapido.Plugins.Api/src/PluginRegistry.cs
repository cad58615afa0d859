namespace KopioRapido.Plugins.Api;

/// <summary>
/// The @plugin-releases registry file (registry.json).
/// </summary>
public class PluginRegistry
{
    /// <summary>
    /// Map of plugin name → registry entry.
    /// </summary>
    public Dictionary<string, PluginRegistryEntry> Plugins { get; init; } = new();
}
