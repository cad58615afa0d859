using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace KopioRapido.Plugins.Api;

/// <summary>
/// Contract that all KopioRapido plugins must implement.
/// Plugins receive this interface at host startup and can register
/// their capabilities with the host's service registry.
/// </summary>
public interface IKopioRapidoPlugin
{
    /// <summary>
    /// Plugin metadata loaded from plugin.json.
    /// </summary>
    PluginInfo Info { get; }

    /// <summary>
    /// Called once by the host after the plugin is loaded.
    /// Initialize internal state and register capabilities here.
    /// </summary>
    Task Initialize(IServiceProvider services);

    /// <summary>
    /// Returns the set of capabilities this plugin provides.
    /// </summary>
    Task<PluginCapabilities> GetCapabilities();

    /// <summary>
    /// Called when the plugin is unloaded (kopio reload, app shutdown).
    /// Release resources, close handles, etc.
    /// </summary>
    Task Dispose();

    /// <summary>
    /// Called by the host when the plugin's files change, so it can refresh in place.
    /// </summary>
    Task OnReload() => Task.CompletedTask;
}
