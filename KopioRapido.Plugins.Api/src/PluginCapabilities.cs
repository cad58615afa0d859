namespace KopioRapido.Plugins.Api;

/// <summary>
/// Capabilities that a plugin may expose to the host.
/// </summary>
[Flags]
public enum PluginCapabilities
{
    /// <summary>
    /// This is a bit-flag set, so a plugin can combine values, e.g. CliCommand | RemoteTransport =
    /// 1 + 16 = 17. Test membership with HasFlag or a bitwise AND, not equality. New members must
    /// take the next unused bit, 1 &lt;&lt; 5.
    /// </summary>
    None = 0,

    /// <summary>Registers a custom CLI command (e.g. `kopio plugin clean`).</summary>
    CliCommand = 1 << 0,

    /// <summary>Provides a custom file-transfer strategy.</summary>
    TransferStrategy = 1 << 1,

    /// <summary>Provides OAuth2/OIDC token acquisition for service providers.</summary>
    AuthService = 1 << 2,

    /// <summary>Handles files matched by a custom rule.</summary>
    FileHandler = 1 << 3,

    /// <summary>Provides an ISchemeTransport implementation for a remote URI scheme (e.g. sftp://, gdrive://).</summary>
    RemoteTransport = 1 << 4
}
