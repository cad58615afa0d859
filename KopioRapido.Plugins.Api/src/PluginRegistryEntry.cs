namespace KopioRapido.Plugins.Api;

/// <summary>
/// One plugin in the registry file: where to download it and what it is.
/// </summary>
public class PluginRegistryEntry
{
    /// <summary>Download URL of the plugin zip, absolute or relative to the registry's downloads base.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Version the registry serves.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>SHA-256 of the zip, as hex with or without a "sha256:" prefix.</summary>
    public string? Checksum { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;
}
