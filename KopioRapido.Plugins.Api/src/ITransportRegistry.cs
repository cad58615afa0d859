namespace KopioRapido.Plugins.Api;

/// <summary>
/// Host-side service for registering and resolving <see cref="ISchemeTransport"/>
/// implementations at runtime. Plugins register their transports during
/// <see cref="IKopioRapidoPlugin.Initialize"/>; the host resolves them when
/// executing file commands against a remote URI.
/// </summary>
public interface ITransportRegistry
{
    /// <summary>Registers an explicit transport instance for a scheme.</summary>
    void Register(ISchemeTransport transport);

    /// <summary>
    /// Resolves the transport for the given scheme.
    /// </summary>
    /// <param name="scheme">Scheme name without the "://" suffix (e.g. "drive").</param>
    /// <returns>The matching transport.</returns>
    /// <exception cref="KeyNotFoundException">No transport is registered for the scheme.</exception>
    ISchemeTransport Resolve(string scheme);

    /// <summary>All currently registered transports.</summary>
    IReadOnlyList<ISchemeTransport> Transports { get; }

    /// <summary>
    /// Registers a delegate that can resolve a transport for schemes not explicitly
    /// registered via <see cref="Register"/>.
    /// </summary>
    void RegisterPrefixResolver(Func<string, ISchemeTransport?> resolver);
}
