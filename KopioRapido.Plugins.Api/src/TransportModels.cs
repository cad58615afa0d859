namespace KopioRapido.Plugins.Api;

/// <summary>
/// Distinguishes a file entry from a directory entry in a remote listing.
/// </summary>
public enum TransportEntryKind
{
    /// <summary>
    /// Listings are split by kind rather than by size. A file can report Size 0, and so can any
    /// directory. Callers deciding whether to recurse or transfer must therefore check Kind and
    /// never infer it from Size.
    /// </summary>
    File,
    /// <summary>
    /// This is the last member, with implicit value 1. Appending new kinds after it keeps existing
    /// numeric values stable.
    /// </summary>
    Directory
}

/// <summary>
/// Describes a single entry returned by <see cref="ISchemeTransport.ListAsync"/> or
/// <see cref="ISchemeTransport.StatAsync"/>.
/// </summary>
public sealed class TransportEntry
{
    /// <summary>The base name of the entry (no directory component).</summary>
    public required string Name { get; init; }

    /// <summary>The full path of the entry as the caller supplied it.</summary>
    public required string Path { get; init; }

    /// <summary>Whether this entry is a file or a directory.</summary>
    public required TransportEntryKind Kind { get; init; }

    /// <summary>Size in bytes. Zero for directories or when size is unknown.</summary>
    public long Size { get; init; }

    /// <summary>Last-modified timestamp in UTC, or <c>null</c> if unavailable.</summary>
    public DateTime? LastModifiedUtc { get; init; }

    /// <summary>Opaque provider-specific item identifier (e.g. Google Drive file ID).</summary>
    public string? Id { get; init; }
}
