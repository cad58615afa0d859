/*
 * Wraps the registry JSON, whose "plugins" object maps each plugin name to its entry.
 */
using System.Text.Json.Serialization;
using KopioRapido.Plugins.Api;

namespace KopioRapido.Plugins.Host;

public class RegistryResponse
{
    [JsonPropertyName("plugins")]
    public Dictionary<string, PluginRegistryEntry>? Plugins { get; set; }
}
