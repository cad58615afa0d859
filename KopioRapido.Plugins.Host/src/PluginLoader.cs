/*
 * Loads plugin assemblies from the subfolders of one plugins directory, each into its own
 * collectible load context, and keeps the live instances in a dictionary keyed by folder name.
 * LoadPlugin reads the folder's manifest, checks the enabled flag and version pin, loads the entry
 * DLL, creates the first concrete type that implements the plugin interface and records it.
 * UnloadPlugin disposes the instance, drops the entry and unloads the context. ReloadPlugin first
 * tries the plugin's own reload hook and otherwise unloads and loads again. Outcomes come back as
 * small status objects instead of exceptions.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using KopioRapido.Plugins.Api;

namespace KopioRapido.Plugins.Host;

public class PluginLoader : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _pluginsDirectory;
    private readonly PluginManifestReader _manifestReader;
    /// <summary>
    /// Keyed by the folder name passed to LoadPlugin, not by the manifest name; an entry exists
    /// only for a plugin whose instance was created and whose context has not been unloaded.
    /// </summary>
    private readonly Dictionary<string, PluginAssemblyContext> _loadedPlugins = new();

    public PluginLoader(ILogger logger, string pluginsDirectory)
    {
        _logger = logger;
        _pluginsDirectory = pluginsDirectory;
        _manifestReader = new PluginManifestReader(logger);
        // CreateDirectory does nothing if the folder exists; creating it here lets PluginManager
        // enumerate the same path without a missing-directory exception.
        Directory.CreateDirectory(_pluginsDirectory);
    }

    public PluginLoadResult LoadPlugin(string pluginName, string? version = null)
    {
        // The plugin name is used directly as the folder name, so "foo" maps to the "foo"
        // subfolder of the plugins directory.
        var pluginDir = Path.Combine(_pluginsDirectory, pluginName);
        if (!Directory.Exists(pluginDir))
        {
            _logger.LogWarning("Plugin directory not found: {PluginDir}", pluginDir);
            return PluginLoadResult.Failed($"Plugin directory not found: {pluginName}");
        }

        // The manifest is read before the already-loaded check so that the AlreadyLoaded and
        // Disabled results can carry its info; null means no usable manifest.
        var info = _manifestReader.ReadManifest(pluginDir);
        if (info == null)
        {
            return PluginLoadResult.Failed($"Invalid plugin manifest in {pluginName}");
        }

        if (_loadedPlugins.ContainsKey(pluginName))
        {
            _logger.LogDebug("Plugin already loaded: {PluginName}", pluginName);
            return PluginLoadResult.AlreadyLoaded(info);
        }

        if (!info.Enabled)
        {
            _logger.LogDebug("Plugin is disabled: {PluginName}", pluginName);
            return PluginLoadResult.Disabled(info);
        }

        // The pin rejects only when both sides are set and differ: pinned 2.0.0 with a request for
        // 2.1.0 fails, while a null request or no pin loads whatever the folder holds.
        if (info.PinnedVersion != null && version != null && info.PinnedVersion != version)
        {
            _logger.LogWarning("Plugin version mismatch: pinned={Pinned}, requested={Requested}", info.PinnedVersion, version);
            return PluginLoadResult.Failed($"Plugin {pluginName} pinned to {info.PinnedVersion}, not {version}");
        }

        var entryDll = Path.Combine(pluginDir, info.EntryPoint);
        if (!File.Exists(entryDll))
        {
            return PluginLoadResult.Failed($"Entry point not found: {info.EntryPoint}");
        }

        // This constructor only creates a fresh collectible load context for the entry DLL; the
        // record stored later is a second wrapper around the same context plus the instance.
        var context = new PluginAssemblyContext(entryDll, pluginDir);
        try
        {
            var assembly = context.LoadAssembly();
            // GetTypes can throw when a dependency cannot be loaded, which lands in the catch
            // below; among the types returned, the first concrete implementer wins and any other
            // is ignored.
            var pluginType = assembly.GetTypes().FirstOrDefault(t =>
                typeof(IKopioRapidoPlugin).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

            if (pluginType == null)
            {
                // Nothing from the assembly is kept, so the context is unloaded before returning.
                context.Context.Unload();
                return PluginLoadResult.Failed("No plugin type found implementing IKopioRapidoPlugin");
            }

            // Needs a public parameterless constructor; without one Activator throws and the catch
            // unloads the context.
            var instance = (IKopioRapidoPlugin)Activator.CreateInstance(pluginType)!;
            // Context-aware plugins receive their folder and a data subfolder before the instance
            // is recorded; the data folder itself is not created here.
            if (instance is IPluginContextAware contextAware)
            {
                contextAware.SetContext(new PluginConfig
                {
                    Name = info.Name,
                    PluginDirectory = pluginDir,
                    DataDirectory = Path.Combine(pluginDir, "data"),
                    Enabled = info.Enabled
                });
            }

            // These values are set on the same manifest object that goes into both the stored
            // record and the success result; missing API versions default to 1.0.0.
            info.Path = pluginDir;
            info.ApiVersion ??= "1.0.0";
            info.RequiredApiVersion ??= "1.0.0";

            // The ContainsKey check above keeps this assignment from replacing a live entry.
            _loadedPlugins[pluginName] = new PluginAssemblyContext(instance, context.Context, info, pluginType, entryDll);
            _logger.LogInformation("Plugin loaded: {PluginName} v{Version}", pluginName, info.Version);

            return PluginLoadResult.Success(instance, info);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load plugin: {PluginName}", pluginName);
            // Any exception after the context was created, including one from SetContext, unloads
            // it and becomes a Failed result instead of propagating.
            context.Context.Unload();
            return PluginLoadResult.Failed($"Failed to load plugin: {ex.Message}");
        }
    }

    public PluginReloadResult ReloadPlugin(string pluginName)
    {
        if (!_loadedPlugins.TryGetValue(pluginName, out var existing))
        {
            return PluginReloadResult.Failed($"Plugin not loaded: {pluginName}");
        }

        var existingInstance = existing.Plugin;
        var existingType = existing.PluginType;

        // Stored records come from the instance constructor; this guards against a null instance
        // or type before reflection uses them.
        if (existingInstance == null || existingType == null)
        {
            return PluginReloadResult.Failed($"Plugin instance not found: {pluginName}");
        }

        // The silent path is taken when the plugin type has a public method named OnReload; Wait
        // blocks and rethrows a failure wrapped in an AggregateException, which the catch turns
        // into a fall-through to the full reload.
        if (existingType.GetMethod("OnReload") != null)
        {
            try
            {
                _logger.LogDebug("Attempting silent reload via OnReload for {PluginName}", pluginName);
                existingInstance.OnReload().Wait();
                _logger.LogInformation("Plugin reloaded silently: {PluginName}", pluginName);
                return PluginReloadResult.SilentReload();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "OnReload failed for {PluginName}, falling back to full reload", pluginName);
            }
        }

        _logger.LogDebug("Performing full reload for {PluginName}", pluginName);
        // The old instance is disposed and its entry removed before reloading, as UnloadPlugin
        // does, so that LoadPlugin does not return AlreadyLoaded. On a failed reload the plugin
        // stays unloaded and untracked. Unload only starts collection; the assemblies are freed
        // once nothing outside the context still references the old instance or its types.
        UnloadPlugin(pluginName);

        var loadResult = LoadPlugin(pluginName);
        // Only a Success load counts; AlreadyLoaded, Disabled and Failed all become Failed, and
        // since a Disabled result carries no message the text then ends after the colon.
        return loadResult.IsSuccess
            ? PluginReloadResult.FullReload()
            : PluginReloadResult.Failed($"Full reload failed: {loadResult.ErrorMessage}");
    }

    public PluginUnloadResult UnloadPlugin(string pluginName)
    {
        if (!_loadedPlugins.TryGetValue(pluginName, out var existing))
        {
            return PluginUnloadResult.Failed($"Plugin not loaded: {pluginName}");
        }

        try
        {
            // Dispose returns a task that is waited on; an exception there is only logged, so the
            // entry is still removed and the context unloaded.
            existing.Plugin?.Dispose().Wait();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing plugin: {PluginName}", pluginName);
        }

        // After removal GetPlugin and IsLoaded no longer see the plugin, even though its
        // assemblies are freed only later.
        _loadedPlugins.Remove(pluginName);
        existing.Context.Unload();

        _logger.LogInformation("Plugin unloaded: {PluginName}", pluginName);
        return PluginUnloadResult.Success();
    }

    public IKopioRapidoPlugin? GetPlugin(string pluginName)
    {
        return _loadedPlugins.TryGetValue(pluginName, out var ctx) ? ctx.Plugin : null;
    }

    /// <summary>
    /// Returns the live key collection; a caller that unloads while enumerating must copy it first,
    /// as Dispose does.
    /// </summary>
    public IEnumerable<string> GetLoadedPlugins() => _loadedPlugins.Keys;

    public bool IsLoaded(string pluginName) => _loadedPlugins.ContainsKey(pluginName);

    public void Dispose()
    {
        // ToList copies the keys because UnloadPlugin removes entries, and changing a Dictionary
        // while enumerating its keys throws.
        foreach (var pluginName in _loadedPlugins.Keys.ToList())
        {
            UnloadPlugin(pluginName);
        }
    }
}

/// <summary>
/// Status decides which optional members are set: Success has Plugin and Info, AlreadyLoaded and
/// Disabled have only Info, and Failed has only ErrorMessage; the private constructor leaves the
/// factories as the only way to build one.
/// </summary>
public class PluginLoadResult
{
    public bool IsSuccess => Status == LoadStatus.Success;
    public bool IsAlreadyLoaded => Status == LoadStatus.AlreadyLoaded;
    public bool IsDisabled => Status == LoadStatus.Disabled;

    private PluginLoadResult(LoadStatus status, IKopioRapidoPlugin? plugin = null, PluginInfo? info = null, string? errorMessage = null)
    {
        Status = status;
        Plugin = plugin;
        Info = info;
        ErrorMessage = errorMessage;
    }

    public LoadStatus Status { get; }
    public IKopioRapidoPlugin? Plugin { get; }
    public PluginInfo? Info { get; }
    public string? ErrorMessage { get; }

    public static PluginLoadResult Success(IKopioRapidoPlugin plugin, PluginInfo info) =>
        new(LoadStatus.Success, plugin: plugin, info: info);

    public static PluginLoadResult AlreadyLoaded(PluginInfo info) =>
        new(LoadStatus.AlreadyLoaded, info: info);

    public static PluginLoadResult Disabled(PluginInfo info) =>
        new(LoadStatus.Disabled, info: info);

    public static PluginLoadResult Failed(string errorMessage) =>
        new(LoadStatus.Failed, errorMessage: errorMessage);
}

public class PluginReloadResult
{
    /// <summary>
    /// Both reload kinds count as success; callers tell them apart by Status.
    /// </summary>
    public bool IsSuccess => Status == ReloadStatus.SilentReload || Status == ReloadStatus.FullReload;

    private PluginReloadResult(ReloadStatus status, string? errorMessage = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
    }

    public ReloadStatus Status { get; }
    public string? ErrorMessage { get; }

    public static PluginReloadResult SilentReload() => new(ReloadStatus.SilentReload);
    public static PluginReloadResult FullReload() => new(ReloadStatus.FullReload);
    public static PluginReloadResult Failed(string errorMessage) => new(ReloadStatus.Failed, errorMessage);
}

public class PluginUnloadResult
{
    public bool IsSuccess => Status == UnloadStatus.Success;

    private PluginUnloadResult(UnloadStatus status, string? errorMessage = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
    }

    public UnloadStatus Status { get; }
    public string? ErrorMessage { get; }

    public static PluginUnloadResult Success() => new(UnloadStatus.Success);
    public static PluginUnloadResult Failed(string errorMessage) => new(UnloadStatus.Failed, errorMessage);
}

/// <summary>
/// Serves two roles: the path constructor makes a temporary holder with a new load context and
/// placeholder info, and the full constructor builds the stored record pairing an instance with
/// that same context, its manifest info and concrete type.
/// </summary>
public class PluginAssemblyContext
{
    public AssemblyLoadContext Context { get; }
    public string AssemblyPath { get; }
    public IKopioRapidoPlugin? Plugin { get; }
    public PluginInfo Info { get; set; }
    public Type PluginType { get; }

    public PluginAssemblyContext(IKopioRapidoPlugin? plugin, AssemblyLoadContext context, PluginInfo info, Type pluginType, string? assemblyPath = null)
    {
        Plugin = plugin;
        Context = context;
        Info = info;
        PluginType = pluginType;
        // The null-forgiving operator lets a null path through; LoadAssembly is called only on the
        // path-built wrapper.
        AssemblyPath = assemblyPath!;
    }

    public PluginAssemblyContext(string assemblyPath, string pluginDir)
    {
        Context = new PluginAssemblyLoadContext(assemblyPath, pluginDir);
        AssemblyPath = assemblyPath;
        Plugin = null;
        Info = new PluginInfo();
        // Placeholder; this wrapper is used to load the assembly and is not the one placed in the
        // dictionary.
        PluginType = null!;
    }

    public Assembly LoadAssembly()
    {
        // LoadFromAssemblyPath requires an absolute path, so a relative plugins directory is
        // resolved against the current directory here.
        var dll = Path.GetFullPath(AssemblyPath);
        return Context.LoadFromAssemblyPath(dll);
    }
}

/// <summary>
/// Collectible so that Unload can release the plugin's assemblies once nothing references them.
/// </summary>
public class PluginAssemblyLoadContext : AssemblyLoadContext
{
    private readonly string _assemblyPath;
    private readonly string _pluginDirectory;

    public string AssemblyPath => _assemblyPath;

    public PluginAssemblyLoadContext(string assemblyPath, string pluginDirectory)
        : base(isCollectible: true)
    {
        _assemblyPath = assemblyPath;
        _pluginDirectory = pluginDirectory;
    }

    /// <summary>
    /// Only assemblies named in the plugin's own folder load into this context; returning null
    /// leaves resolution to the default context, so the plugin API, a shared contract, resolves to
    /// the host's copy even when the plugin folder holds one.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        if (assemblyName.Name == typeof(IKopioRapidoPlugin).Assembly.GetName().Name) return null;
        // Lookup is by simple name only: a reference to Foo.Bar of any version maps to Foo.Bar.dll
        // in the plugin folder, and anything not there, such as framework assemblies, falls
        // through to the default context.
        var dependencyPath = Path.Combine(_pluginDirectory, $"{assemblyName.Name}.dll");
        if (File.Exists(dependencyPath))
        {
            return LoadFromAssemblyPath(dependencyPath);
        }
        return null;
    }
}
