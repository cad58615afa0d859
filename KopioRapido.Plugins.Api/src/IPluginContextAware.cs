namespace KopioRapido.Plugins.Api;

/// <summary>
/// Implement this interface in your plugin class if you want the host to
/// provide the shared <see cref="PluginConfig"/> instance before
/// <see cref="IKopioRapidoPlugin.Initialize"/> is called.
/// The host calls <see cref="SetContext"/> once at load time.
/// </summary>
public interface IPluginContextAware
{
    /// <summary>Receive the shared plugin configuration context.</summary>
    void SetContext(PluginConfig config);
}
