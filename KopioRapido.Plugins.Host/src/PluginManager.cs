/*
 * Wraps PluginLoader with the host-side steps around loading: choosing the plugins directory,
 * running each plugin's Initialize with the service provider, and installing, updating, removing
 * and toggling plugins against a registry client and the on-disk manifests. Each plugin lives in a
 * subfolder whose name is the key the loader uses, while the manifest inside supplies name,
 * version and enabled flag. Install and update unload a running plugin before downloading into its
 * folder and load it afterwards, so a failed download or load leaves it unloaded. Exceptions from
 * the registry client or file operations are not caught in those paths.
 */
using KopioRapido.Plugins.Api;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace KopioRapido.Plugins.Host;

public class PluginManager : IDisposable
{
    private readonly PluginLoader _loader;
    private readonly PluginRegistryClient _registryClient;
    private readonly ILogger _logger;
    private readonly string _pluginsDirectory;
    private readonly IServiceProvider _services;
    private bool _initialized;

    /// <summary>
    /// HttpClient must be registered in services, since GetRequiredService throws otherwise; the
    /// same registration is resolved again for each loaded plugin.
    /// </summary>
    public PluginManager(IServiceProvider services, ILogger logger, string? pluginsDirectory = null)
    {
        _services = services;
        _logger = logger;
        // With KP_CONFIG_HOME set to /cfg the directory becomes /cfg/kopiorapido/plugins.
        _pluginsDirectory = pluginsDirectory ?? Path.Combine(ResolveConfigRoot(), "kopiorapido", "plugins");
        _loader = new PluginLoader(logger, _pluginsDirectory);
        _registryClient = new PluginRegistryClient(services.GetRequiredService<HttpClient>(), logger);
    }

    public async Task InitializeAsync()
    {
        // Repeated calls return at once, so the log line appears only on the first call.
        if (_initialized) return;
        _logger.LogInformation("Plugin manager initialized");
        _initialized = true;
    }

    public bool IsLoaded(string pluginName) => _loader.IsLoaded(pluginName);

    public IKopioRapidoPlugin? GetPlugin(string pluginName) => _loader.GetPlugin(pluginName);

    public IEnumerable<string> GetLoadedPlugins() => _loader.GetLoadedPlugins();

    public async Task LoadEnabledPluginsAsync()
    {
        await InitializeAsync();
        // Folder names are the plugin keys; the loader's constructor already created this
        // directory, so enumeration does not fail on a fresh setup.
        var dirs = Directory.GetDirectories(_pluginsDirectory);
        foreach (var dir in dirs)
        {
            var pluginName = Path.GetFileName(dir);
            if (_loader.IsLoaded(pluginName)) continue;
            // Reading the manifest here skips disabled plugins and folders without a manifest
            // before any load is attempted.
            var info = new PluginManifestReader(_logger).ReadManifest(dir);
            if (info != null && info.Enabled)
            {
                try
                {
                    // A failed load comes back as a result and is not inspected here; the catch
                    // covers only thrown exceptions, such as one from creating the data directory.
                    LoadPlugin(pluginName);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load plugin at startup: {PluginName}", pluginName);
                }
            }
        }
    }

    public PluginLoadResult LoadPlugin(string pluginName, string? version = null)
    {
        var result = _loader.LoadPlugin(pluginName, version);
        if (result.IsSuccess)
        {
            // Both are non-null on Success, because the Success factory always sets them.
            var plugin = result.Plugin!;
            var info = result.Info!;
            var host = new PluginHostService();

            // DataDirectory is the same path the loader gave context-aware plugins, since both
            // join the plugins directory, plugin name and data; it is created before Initialize so
            // the plugin can write there.
            var config = new PluginConfig
            {
                Name = info.Name,
                PluginDirectory = info.Path,
                DataDirectory = Path.Combine(_pluginsDirectory, pluginName, "data"),
                Enabled = info.Enabled
            };
            Directory.CreateDirectory(config.DataDirectory);

            host.Config = config;
            host.Logger = _logger;
            host.HttpClient = _services.GetRequiredService<HttpClient>();

            try
            {
                // An Initialize failure unloads the plugin again and the load reports the failure.
                plugin.Initialize(_services).Wait();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize plugin: {PluginName}", pluginName);
                _loader.UnloadPlugin(pluginName);
                // Wait wraps the plugin's exception in an AggregateException; GetBaseException
                // reaches the innermost one so the message names the real cause.
                return PluginLoadResult.Failed($"Failed to initialize plugin: {ex.GetBaseException().Message}");
            }
        }
        // Other loader results pass through untouched, so AlreadyLoaded and Disabled reach callers
        // as they are and Initialize does not run again for a plugin that is already loaded.
        return result;
    }

    /// <summary>
    /// A full reload goes to the loader directly and does not pass through the Initialize and
    /// data-directory steps of LoadPlugin above.
    /// </summary>
    public PluginReloadResult ReloadPlugin(string pluginName) => _loader.ReloadPlugin(pluginName);

    public PluginUnloadResult UnloadPlugin(string pluginName) => _loader.UnloadPlugin(pluginName);

    public async Task<RegistryInstallResult> InstallPluginAsync(string pluginName, string? version = null)
    {
        // The registry is fetched before anything is unloaded, so an unknown name leaves a running
        // plugin untouched.
        var entries = await _registryClient.FetchRegistryAsync();
        if (!entries.TryGetValue(pluginName, out var entry))
        {
            return RegistryInstallResult.Failed($"Plugin '{pluginName}' not found in registry");
        }

        // Unloaded before the download so the folder contents can be replaced; from here on any
        // failure leaves the plugin unloaded.
        if (_loader.IsLoaded(pluginName))
        {
            _loader.UnloadPlugin(pluginName);
        }

        if (version != null)
        {
            _logger.LogDebug("Registry entry version {Version}, requested {Requested}", entry.Version, version);
        }

        var pluginDir = Path.Combine(_pluginsDirectory, pluginName);
        var dlResult = await _registryClient.DownloadPluginAsync(pluginName, entry, pluginDir);
        if (!dlResult.IsSuccess)
        {
            return RegistryInstallResult.Failed($"Download failed: {dlResult.ErrorMessage}");
        }

        // Loading runs Initialize as well; a plugin whose manifest is disabled comes back Disabled
        // and is reported here as a load failure with an empty message.
        var loadResult = LoadPlugin(pluginName);
        if (!loadResult.IsSuccess)
        {
            return RegistryInstallResult.Failed($"Load failed: {loadResult.ErrorMessage}");
        }

        _logger.LogInformation("Plugin installed: {PluginName} v{Version}", pluginName, entry.Version);
        return RegistryInstallResult.Success(pluginName, entry.Version);
    }

    /// <summary>
    /// A loaded plugin is unloaded before its folder is deleted. The folder is found by matching
    /// the manifest Name, which can differ from the folder name, with the folder named pluginName
    /// as the fallback. Success is returned even when no folder existed, while a failed delete
    /// throws instead of returning Failed.
    /// </summary>
    public async Task<RegistryRemoveResult> RemovePluginAsync(string pluginName)
    {
        if (_loader.IsLoaded(pluginName))
        {
            _loader.UnloadPlugin(pluginName);
        }

        var installed = GetInstalledPlugins().FirstOrDefault(p => p.Name == pluginName);
        var pluginDir = installed?.Path;

        if (string.IsNullOrEmpty(pluginDir))
        {
            pluginDir = Path.Combine(_pluginsDirectory, pluginName);
        }

        if (Directory.Exists(pluginDir))
        {
            Directory.Delete(pluginDir, recursive: true);
        }

        _logger.LogInformation("Plugin removed: {PluginName}", pluginName);
        return RegistryRemoveResult.Success();
    }

    public async Task<RegistryUpdateResult> UpdatePluginAsync(string pluginName, string installedVersion)
    {
        // No pinned version is passed here, so a pin in the manifest does not affect this check.
        var check = await _registryClient.CheckForUpdateAsync(pluginName, installedVersion, null);
        if (!check.HasUpdate)
        {
            return RegistryUpdateResult.UpToDate();
        }

        var entries = await _registryClient.FetchRegistryAsync();
        if (!entries.TryGetValue(pluginName, out var entry))
        {
            return RegistryUpdateResult.Failed("Plugin not found in registry");
        }

        var pluginDir = Path.Combine(_pluginsDirectory, pluginName);
        if (_loader.IsLoaded(pluginName))
        {
            _loader.UnloadPlugin(pluginName);
        }

        var dlResult = await _registryClient.DownloadPluginAsync(pluginName, entry, pluginDir);
        if (!dlResult.IsSuccess)
        {
            return RegistryUpdateResult.Failed($"Download failed: {dlResult.ErrorMessage}");
        }

        var loadResult = LoadPlugin(pluginName);
        if (!loadResult.IsSuccess)
        {
            return RegistryUpdateResult.Failed($"Load failed: {loadResult.ErrorMessage}");
        }

        _logger.LogInformation("Plugin updated: {PluginName} {Installed} -> {New}", pluginName, installedVersion, entry.Version);
        return RegistryUpdateResult.Success(pluginName, installedVersion, entry.Version);
    }

    public async Task<Dictionary<string, UpdateCheckResult>> CheckAllUpdatesAsync()
    {
        var results = new Dictionary<string, UpdateCheckResult>();

        // Iterates the loader's live key set; nothing in the loop loads or unloads, so the
        // collection stays unchanged across the awaits.
        foreach (var pluginName in _loader.GetLoadedPlugins())
        {
            // Version and pin come from the plugin instance's Info; a null instance or Info gives
            // a Failed entry instead of a registry call.
            var info = _loader.GetPlugin(pluginName)?.Info;
            if (info == null)
            {
                results[pluginName] = UpdateCheckResult.Failed("No manifest found");
                continue;
            }

            results[pluginName] = await _registryClient.CheckForUpdateAsync(pluginName, info.Version, info.PinnedVersion);
        }

        return results;
    }

    public async Task<RegistryToggleResult> TogglePluginAsync(string pluginName, bool enabled)
    {
        // Found by manifest name but loaded and unloaded below by pluginName as folder key, so the
        // two agree only when folder and manifest names match.
        var installed = GetInstalledPlugins().FirstOrDefault(p => p.Name == pluginName);
        var pluginDir = installed?.Path;

        if (string.IsNullOrEmpty(pluginDir))
        {
            return RegistryToggleResult.Failed($"Plugin not found: {pluginName}");
        }

        // ReadManifest validates first; ReadManifestJson then supplies the writable model that is
        // saved with the new flag.
        var info = new PluginManifestReader(_logger).ReadManifest(pluginDir);
        if (info == null)
        {
            return RegistryToggleResult.Failed("Invalid plugin manifest");
        }

        var manifests = new PluginManifestReader(_logger);
        var model = manifests.ReadManifestJson(pluginDir);
        if (model == null)
        {
            return RegistryToggleResult.Failed("Invalid plugin manifest");
        }

        // The flag is persisted before loading, so after a failed load the manifest stays enabled
        // and LoadEnabledPluginsAsync will try the plugin again.
        model.Enabled = enabled;
        manifests.WriteManifest(pluginDir, model);

        if (enabled)
        {
            if (!_loader.IsLoaded(pluginName))
            {
                var loadResult = LoadPlugin(pluginName);
                if (!loadResult.IsSuccess)
                {
                    return RegistryToggleResult.Failed($"Load failed: {loadResult.ErrorMessage}");
                }
            }
        }
        else
        {
            if (_loader.IsLoaded(pluginName))
            {
                _loader.UnloadPlugin(pluginName);
            }
        }

        _logger.LogInformation("Plugin toggled: {PluginName} -> {Enabled}", pluginName, enabled);
        return RegistryToggleResult.Success();
    }

    /// <summary>
    /// Folders without a readable manifest are left out; Name comes from the manifest, while
    /// IsLoaded is looked up by folder name.
    /// </summary>
    public List<InstalledPluginInfo> GetInstalledPlugins()
    {
        var results = new List<InstalledPluginInfo>();
        var dirs = Directory.GetDirectories(_pluginsDirectory);
        foreach (var dir in dirs)
        {
            var pluginName = Path.GetFileName(dir);
            var info = new PluginManifestReader(_logger).ReadManifest(dir);
            if (info != null)
            {
                results.Add(new InstalledPluginInfo
                {
                    Name = info.Name,
                    Version = info.Version,
                    Type = info.Type,
                    Description = info.Description,
                    Author = info.Author,
                    Enabled = info.Enabled,
                    IsLoaded = _loader.IsLoaded(pluginName),
                    Path = dir
                });
            }
        }
        return results;
    }

    public async Task ApplyAutoUpdatesAsync()
    {
        // Only plugins that are currently loaded get checked, since CheckAllUpdatesAsync walks the
        // loader's entries.
        var results = await CheckAllUpdatesAsync();
        foreach (var (pluginName, check) in results)
        {
            if (check.Status != UpdateStatus.Available) continue;

            _logger.LogDebug("Auto-updating plugin {PluginName} from {Current} to {Available}",
                pluginName, check.CurrentVersion, check.AvailableVersion);

            var info = _loader.GetPlugin(pluginName)?.Info;
            // The debug line above is written even for plugins with AutoUpdate off; only
            // AutoUpdate equal to true goes on, and a null Info counts as off.
            if (info?.AutoUpdate != true) continue;

            // The update result is not examined here, and UpdatePluginAsync runs its own update
            // check again before downloading.
            await UpdatePluginAsync(pluginName, check.CurrentVersion!);
        }
    }

    private static string ResolveConfigRoot()
    {
        // The first non-empty value wins: KP_CONFIG_HOME, then XDG_CONFIG_HOME, then the platform
        // application-data folder, then .config under the user profile.
        foreach (var envVar in new[] { "KP_CONFIG_HOME", "XDG_CONFIG_HOME" })
        {
            var value = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrEmpty(value))
                return value;
        }
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(appData))
            return appData;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
    }

    public string PluginsDirectory => _pluginsDirectory;

    public void Dispose()
    {
        // Copied with ToList because each unload removes a key; the loader's Dispose then finds
        // nothing left to unload.
        foreach (var plugin in _loader.GetLoadedPlugins().ToList())
        {
            _loader.UnloadPlugin(plugin);
        }
        _loader.Dispose();
    }
}
