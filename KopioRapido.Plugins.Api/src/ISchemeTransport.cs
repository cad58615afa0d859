namespace KopioRapido.Plugins.Api;

/// <summary>
/// Provides file-system operations for a specific remote URI scheme
/// (e.g. SFTP, Google Drive, sabnzbd).
/// </summary>
/// <remarks>
/// Implementations are resolved from <see cref="ITransportRegistry"/> at
/// command-dispatch time. One instance per scheme is expected; the registry
/// returns the first registered instance that matches the scheme.
/// Implementations SHOULD dispose themselves in <see cref="Dispose"/> so the host
/// can eagerly release connections when the process ends.
/// </remarks>
public interface ISchemeTransport : IDisposable
{
    /// <summary>
    /// The URI scheme this transport handles, without the trailing "://" separator,
    /// e.g. "sftp".
    /// </summary>
    string Scheme { get; }

    /// <summary>Human-readable provider name for logging and UI.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Whether the transport has completed authentication and is ready for operations.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// The latest diagnostic or status message from the transport.
    /// May be <c>null</c> when no message is available.
    /// </summary>
    string? StatusMessage { get; }

    /// <summary>Returns metadata for a single file or directory, or throws if not found.</summary>
    Task<TransportEntry> StatAsync(string path, CancellationToken ct = default);

    /// <summary>Returns the direct children of a directory.</summary>
    Task<IReadOnlyList<TransportEntry>> ListAsync(string path, CancellationToken ct = default);

    /// <summary>Creates a directory (and any missing parents) at the given path.</summary>
    Task CreateDirectoryAsync(string path, CancellationToken ct = default);

    /// <summary>Uploads a local file to a remote path. Overwrites an existing file.</summary>
    Task UploadFileAsync(
        string localPath,
        string remotePath,
        IProgress<long>? progress = null,
        CancellationToken ct = default);

    /// <summary>Downloads a remote file to a local path. Overwrites an existing file.</summary>
    Task DownloadFileAsync(
        string remotePath,
        string localPath,
        IProgress<long>? progress = null,
        CancellationToken ct = default);

    /// <summary>Deletes a file or directory. Non-recursive delete requires an empty directory.</summary>
    Task DeleteAsync(string path, bool recursive, CancellationToken ct = default);

    /// <summary>Moves or renames a file or directory. Destination must not exist.</summary>
    Task MoveAsync(string sourcePath, string destPath, CancellationToken ct = default);
}
