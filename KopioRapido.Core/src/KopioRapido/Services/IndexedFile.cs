using System.Collections.Concurrent;
using Serilog;

namespace KopioRapido.Services;

/// <summary>
/// Represents an indexed file or folder with its essential metadata.
/// </summary>
/// <param name="Path">The full file system path.</param>
/// <param name="Size">The size of the file in bytes.</param>
/// <param name="LastModified">The last modified time.</param>
/// <param name="Hash">The file hash.</param>
public record IndexedFile(
    string Path,
    long Size,
    DateTime LastModified,
    string Hash
);
