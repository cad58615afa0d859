using Microsoft.Extensions.Logging;
using System.Net.Http;

namespace KopioRapido.Plugins.Api;

/// <summary>
/// Runtime context provided to every plugin by the host.
/// </summary>
public class PluginHostService
{
    /// <summary>
    /// Shared configuration handed to the plugin. It starts as an empty instance rather than null,
    /// so plugins can read it before the host assigns its own. The host may replace the whole
    /// object, so a reference captured early can go stale.
    /// </summary>
    public PluginConfig Config { get; set; } = new();

    /// <summary>
    /// Scoped logger for the plugin.
    /// </summary>
    public ILogger? Logger { get; set; }

    /// <summary>
    /// Pre-configured HttpClient for network operations.
    /// </summary>
    public HttpClient? HttpClient { get; set; }

    /// <summary>
    /// Retrieve a service registered in the host's DI container or service registry.
    /// </summary>
    public T? GetService<T>() => default;

    /// <summary>
    /// Register a named capability handler. The host can query by capability name later.
    /// </summary>
    public void RegisterCapability(string capability, object handler) { }

    /// <summary>
    /// Request a plugin host reload (e.g., after install new plugin).
    /// </summary>
    public Task RequestReload() => Task.CompletedTask;
}
