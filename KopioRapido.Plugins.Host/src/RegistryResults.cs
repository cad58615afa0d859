/*
 * Result and listing types returned by PluginManager: InstalledPluginInfo is a manifest snapshot
 * of one plugin folder, and each result class pairs a status with an optional message and is built
 * only through its static factories.
 */
namespace KopioRapido.Plugins.Host;

public class InstalledPluginInfo
{
    /// <summary>
    /// Empty-string defaults keep these members non-null when an initializer leaves them unset.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Author { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    /// <summary>
    /// Taken from the loader at listing time, so it goes stale as soon as a plugin is loaded or
    /// unloaded.
    /// </summary>
    public bool IsLoaded { get; init; }
    /// <summary>
    /// The plugin's folder, which RemovePluginAsync and TogglePluginAsync use in place of
    /// rebuilding it from the name.
    /// </summary>
    public string Path { get; init; } = string.Empty;
}

public class RegistryInstallResult
{
    /// <summary>
    /// Success carries name and version, while Failed carries only ErrorMessage and leaves both of
    /// them null.
    /// </summary>
    public bool IsSuccess => Status == InstallStatus.Success;

    private RegistryInstallResult(InstallStatus status, string? errorMessage = null, string? pluginName = null, string? version = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
        PluginName = pluginName;
        Version = version;
    }

    public InstallStatus Status { get; }
    public string? ErrorMessage { get; }
    public string? PluginName { get; }
    public string? Version { get; }

    public static RegistryInstallResult Success(string pluginName, string version) =>
        new(InstallStatus.Success, pluginName: pluginName, version: version);

    public static RegistryInstallResult Failed(string errorMessage) =>
        new(InstallStatus.Failed, errorMessage: errorMessage);
}

public class RegistryRemoveResult
{
    public bool IsSuccess => Status == RemoveStatus.Success;

    private RegistryRemoveResult(RemoveStatus status, string? errorMessage = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
    }

    public RemoveStatus Status { get; }
    public string? ErrorMessage { get; }

    public static RegistryRemoveResult Success() => new(RemoveStatus.Success);
    public static RegistryRemoveResult Failed(string errorMessage) => new(RemoveStatus.Failed, errorMessage);
}
