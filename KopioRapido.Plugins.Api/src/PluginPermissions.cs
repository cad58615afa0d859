namespace KopioRapido.Plugins.Api;

/// <summary>
/// Optional OS-level sandbox permissions declared by a plugin.
/// Actual sandbox enforcement is platform-specific and may not be fully
/// implemented in all OS environments. "none" = unrestricted.
/// </summary>
public class PluginPermissions
{
    /// <summary>
    /// Filesystem access scope. One of: none, read, read-write, full.
    /// Default: none.
    /// </summary>
    public string Filesystem { get; set; } = "none";

    /// <summary>
    /// Network access scope. One of: none, read, read-write, full.
    /// Default: none.
    /// </summary>
    public string Network { get; set; } = "none";

    /// <summary>
    /// Process execution scope. One of: none, read, read-write, full.
    /// Default: none.
    /// </summary>
    public string Process { get; set; } = "none";
}
