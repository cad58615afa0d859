/*
 * Maps scheme names to transports, matching names case-insensitively, with every read and write
 * guarded by one lock. Resolve tries a registered scheme first and otherwise falls back to a
 * single prefix resolver. Registering again under the same scheme replaces the earlier transport.
 */
using KopioRapido.Plugins.Api;

namespace KopioRapido.Plugins.Host;

public class SchemeTransportRegistry : ITransportRegistry
{
    /// <summary>
    /// Case-insensitive keys make "S3" and "s3" the same entry.
    /// </summary>
    private readonly Dictionary<string, ISchemeTransport> _transports = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private Func<string, ISchemeTransport?>? _prefixResolver;

    public void Register(ISchemeTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        if (string.IsNullOrWhiteSpace(transport.Scheme))
            throw new ArgumentException("Transport scheme cannot be empty", nameof(transport));
        
        lock (_lock)
        {
            _transports[transport.Scheme] = transport;
        }
    }

    public void RegisterPrefixResolver(Func<string, ISchemeTransport?> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        lock (_lock)
        {
            // Only one resolver is kept, and each call replaces the previous one.
            _prefixResolver = resolver;
        }
    }

    public ISchemeTransport? Resolve(string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme))
            return null;

        lock (_lock)
        {
            if (_transports.TryGetValue(scheme, out var transport))
                return transport;
            
            // The resolver runs while the lock is held, so registrations and other lookups wait
            // until it returns.
            return _prefixResolver?.Invoke(scheme);
        }
    }

    public IReadOnlyList<ISchemeTransport> Transports
    {
        get
        {
            lock (_lock)
            {
                // Returns a copied list, so callers can enumerate it while other threads register
                // transports.
                return _transports.Values.ToList();
            }
        }
    }
}
