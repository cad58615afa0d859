/*
 * Reads and writes the plugin.json file in a plugin directory. ReadManifest checks the required
 * fields, fills defaults for optional ones and returns a PluginInfo. ReadManifestJson returns the
 * raw PluginJsonModel as stored, and WriteManifest saves such a model back to disk. Both readers
 * match JSON property names case-insensitively, so "entryPoint" and "EntryPoint" bind the same
 * way. The reads never throw: each problem becomes a null return, and only ReadManifest logs why.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using KopioRapido.Plugins.Api;

namespace KopioRapido.Plugins.Host;

public class PluginManifestReader
{
    private readonly ILogger _logger;

    public PluginManifestReader(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns null, with a log entry, when the file is absent, the content is the JSON literal
    /// null, name, version or entryPoint is missing, or reading or parsing throws.
    /// </summary>
    public PluginInfo? ReadManifest(string pluginDirectory)
    {
        var manifestPath = Path.Combine(pluginDirectory, "plugin.json");
        
        if (!File.Exists(manifestPath))
        {
            _logger.LogWarning("No plugin.json found in {PluginDir}", pluginDirectory);
            return null;
        }

        try
        {
            var json = File.ReadAllText(manifestPath);
            var options = new JsonSerializerOptions { 
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
            
            // Deserialize yields null when the file holds the literal null rather than an object.
            var pluginJson = JsonSerializer.Deserialize<PluginJsonModel>(json, options);
            if (pluginJson == null)
            {
                _logger.LogWarning("Failed to deserialize plugin.json in {PluginDir}", pluginDirectory);
                return null;
            }

            // Validate required fields
            if (string.IsNullOrEmpty(pluginJson.Name))
            {
                _logger.LogWarning("Missing required field 'name' in plugin.json");
                return null;
            }
            // IsNullOrEmpty treats "" the same as an absent field here and for name and
            // entryPoint, but a whitespace-only value passes the check.
            if (string.IsNullOrEmpty(pluginJson.Version))
            {
                _logger.LogWarning("Missing required field 'version' in plugin.json");
                return null;
            }
            if (string.IsNullOrEmpty(pluginJson.EntryPoint))
            {
                _logger.LogWarning("Missing required field 'entryPoint' in plugin.json");
                return null;
            }

            // A missing permissions object, or any missing entry inside it, defaults to "none".
            var permissions = new PluginPermissions
            {
                Filesystem = pluginJson.Permissions?.Filesystem ?? "none",
                Network = pluginJson.Permissions?.Network ?? "none",
                Process = pluginJson.Permissions?.Process ?? "none"
            };

            // A manifest with only name, version and entryPoint comes out with ApiVersion and
            // RequiredApiVersion "1.0.0", Type "CliCommand", Author "Unknown", no capabilities and
            // empty description and repository. AutoUpdate, Enabled and PinnedVersion are copied
            // unchanged.
            var info = new PluginInfo
            {
                Name = pluginJson.Name,
                Version = pluginJson.Version,
                ApiVersion = pluginJson.ApiVersion ?? "1.0.0",
                RequiredApiVersion = pluginJson.RequiredApiVersion ?? "1.0.0",
                Description = pluginJson.Description ?? string.Empty,
                EntryPoint = pluginJson.EntryPoint,
                Type = pluginJson.Type ?? "CliCommand",
                Capabilities = pluginJson.Capabilities ?? Array.Empty<string>(),
                Author = pluginJson.Author ?? "Unknown",
                Repository = pluginJson.Repository ?? string.Empty,
                AutoUpdate = pluginJson.AutoUpdate,
                Permissions = permissions,
                Enabled = pluginJson.Enabled,
                PinnedVersion = pluginJson.PinnedVersion
            };

            return info;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading plugin manifest in {PluginDir}", pluginDirectory);
            return null;
        }
    }
    
    /// <summary>
    /// Gives the model without validation or defaults. A missing file and a parse error both return
    /// null with no log, so the caller cannot tell them apart.
    /// </summary>
    public PluginJsonModel? ReadManifestJson(string pluginDirectory)
    {
        var manifestPath = Path.Combine(pluginDirectory, "plugin.json");
        
        if (!File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(manifestPath);
            var options = new JsonSerializerOptions { 
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
            
            return JsonSerializer.Deserialize<PluginJsonModel>(json, options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the directory first so a new plugin can be written, then replaces any existing
    /// plugin.json. Null properties are left out of the indented output.
    /// </summary>
    public void WriteManifest(string pluginDirectory, PluginJsonModel manifest)
    {
        Directory.CreateDirectory(pluginDirectory);
        var manifestPath = Path.Combine(pluginDirectory, "plugin.json");
        var options = new JsonSerializerOptions { 
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        var json = JsonSerializer.Serialize(manifest, options);
        File.WriteAllText(manifestPath, json);
    }
}
