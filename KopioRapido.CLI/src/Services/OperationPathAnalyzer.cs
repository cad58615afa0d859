using KopioRapido.Plugins.Api;

namespace KopioRapido.CLI.Services;

/// <summary>
/// Result of analyzing source/destination for transfer type determination.
/// Supports local and scheme (cloud) paths.
/// </summary>
public class RemoteOperationAnalysis
{
    /// <summary>
    /// True only when neither side has a registered scheme and neither looks like an unknown alias.
    /// </summary>
    public bool IsLocal { get; set; }
    public bool IsSchemeRemote => SourceScheme != null || DestScheme != null;
    /// <summary>
    /// Set when a side has a scheme:value shape whose prefix is not registered, for example
    /// "foo:bar" when "foo" has no transport.
    /// </summary>
    public bool IsUnknownAlias { get; set; }
    public string? SourceScheme { get; set; }
    public string? DestScheme { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string DestPath { get; set; } = string.Empty;
}

/// <summary>
/// Analyses operation paths to determine transfer type: local or scheme (cloud).
/// </summary>
public class OperationPathAnalyzer
{
    private readonly ITransportRegistry _transportRegistry;

    public OperationPathAnalyzer(ITransportRegistry transportRegistry)
    {
        _transportRegistry = transportRegistry;
    }

    /// <summary>
    /// Analyzes source and destination to determine the transfer type.
    /// </summary>
    /// <param name="source">Source path: local or cloud scheme (scheme:path).</param>
    /// <param name="destination">Destination path: local or cloud scheme.</param>
    public RemoteOperationAnalysis Analyze(string source, string destination)
    {
        // Each side is analysed on its own, so local-to-cloud, cloud-to-local and cloud-to-cloud
        // combinations are all possible.
        bool sourceIsScheme = TryGetSchemePath(source, out var srcPath);
        bool destIsScheme = TryGetSchemePath(destination, out var destPath);

        return new RemoteOperationAnalysis
        {
            IsLocal = !sourceIsScheme && !destIsScheme
                && !LooksLikeUnknownAlias(source) && !LooksLikeUnknownAlias(destination),
            SourcePath = sourceIsScheme ? srcPath : source,
            DestPath = destIsScheme ? destPath : destination,
            SourceScheme = sourceIsScheme ? GetScheme(source) : null,
            DestScheme = destIsScheme ? GetScheme(destination) : null,
            IsUnknownAlias = (!sourceIsScheme && LooksLikeUnknownAlias(source))
                          || (!destIsScheme && LooksLikeUnknownAlias(destination))
        };
    }

    /// <summary>
    /// Checks if the input uses a known transport scheme (e.g., cloud:path).
    /// Returns the remaining path.
    /// </summary>
    private bool TryGetSchemePath(string input, out string path)
    {
        path = string.Empty;

        if (string.IsNullOrEmpty(input)) return false;

        // Look for pattern: scheme:/path or scheme:path
        int colonIdx = input.IndexOf(':');
        // With no colon, or a colon in the first position, the input is treated as a local path.
        if (colonIdx <= 0) return false;

        string candidate = input[..colonIdx];

        // Must be a known transport scheme, not a Windows drive letter (e.g., "C:\")
        // Drive letters are always 1 character followed by \ or /
        // Schemes are 2+ characters
        if (candidate.Length == 1 && char.IsAsciiLetter(candidate[0])) return false;

        // Only prefixes that the transport registry resolves count as schemes; any other prefix is
        // left to LooksLikeUnknownAlias.
        if (_transportRegistry.Resolve(candidate) == null) return false;

        // Found a known scheme
        path = input[(colonIdx + 1)..];
        return true;
    }

    /// <summary>
    /// Checks if the input looks like an unknown alias (scheme:value pattern with non-scheme prefix).
    /// Returns true if it should be treated as a cloud path but the scheme is unknown.
    /// </summary>
    private bool LooksLikeUnknownAlias(string input)
    {
        if (string.IsNullOrEmpty(input)) return false;

        int colonIdx = input.IndexOf(':');
        // Follows the same colon and drive-letter rules as TryGetSchemePath, so that a single
        // input is never both a known scheme and an unknown alias.
        if (colonIdx <= 0) return false;

        string candidate = input[..colonIdx];

        // Single letter = Windows drive letter, not a scheme alias
        if (candidate.Length == 1 && char.IsAsciiLetter(candidate[0])) return false;

        return _transportRegistry.Resolve(candidate) == null;
    }

    /// <summary>
    /// Only called after TryGetSchemePath has succeeded, so a colon is always present at index 1 or
    /// later.
    /// </summary>
    private static string GetScheme(string input)
    {
        int colonIdx = input.IndexOf(':');
        // The scheme is lowercased, so "S3:x" is reported as "s3".
        return input[..colonIdx].ToLowerInvariant();
    }
}
