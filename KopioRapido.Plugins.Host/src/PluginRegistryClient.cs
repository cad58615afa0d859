/*
 * Talks to a plugin registry over HTTP. FetchRegistryAsync downloads a JSON index that maps plugin
 * names to entries. DownloadPluginAsync streams one entry's zip to a temp file, checks its SHA-256
 * when the entry gives a checksum, and extracts it into a target directory. CheckForUpdateAsync
 * fetches the index again on each call and compares versions. Errors come back as an empty
 * dictionary or a result object rather than as exceptions, and RegistryDownloadResult carries the
 * download outcome.
 */
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using KopioRapido.Plugins.Api;

namespace KopioRapido.Plugins.Host;

/// <summary>
/// Results are built only through the three factories, so a ChecksumMismatch result always has both
/// checksums and a message, and Success has neither.
/// </summary>
public class RegistryDownloadResult
{
    public DownloadStatus Status { get; }
    public string? ErrorMessage { get; }
    public string? ActualChecksum { get; }
    public string? ExpectedChecksum { get; }

    public bool IsSuccess => Status == DownloadStatus.Success;

    private RegistryDownloadResult(DownloadStatus status, string? errorMessage = null, 
        string? actualChecksum = null, string? expectedChecksum = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
        ActualChecksum = actualChecksum;
        ExpectedChecksum = expectedChecksum;
    }

    public static RegistryDownloadResult Success() => 
        new(DownloadStatus.Success);

    /// <summary>
    /// For example, expected "ab12" and actual "cd34" give "Checksum mismatch: expected ab12, got
    /// cd34".
    /// </summary>
    public static RegistryDownloadResult ChecksumMismatch(string actual, string expected) => 
        new(DownloadStatus.ChecksumMismatch, 
            $"Checksum mismatch: expected {expected}, got {actual}", actual, expected);

    public static RegistryDownloadResult Failed(string errorMessage) => 
        new(DownloadStatus.Failed, errorMessage);
}

public class PluginRegistryClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly string _registryUrl;
    /// <summary>
    /// Relative entry URLs are joined to this base by plain string concatenation, which relies on
    /// its trailing slash.
    /// </summary>
    private readonly string _downloadsBaseUrl;

    public PluginRegistryClient(HttpClient httpClient, ILogger logger, string? registryUrl = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        // The registry URL comes from the constructor argument first, then the KP_REGISTRY_URL
        // environment variable, then the built-in default.
        _registryUrl = registryUrl ?? Environment.GetEnvironmentVariable("KP_REGISTRY_URL") 
            ?? "https://releases.example/plugins/registry.json";
        _downloadsBaseUrl = "https://releases.example/plugins/";
    }

    /// <summary>
    /// Never throws. HTTP errors, bad status codes and invalid JSON all return an empty dictionary,
    /// the same as a response without "plugins", so callers cannot tell an empty registry from a
    /// failed fetch.
    /// </summary>
    public async Task<Dictionary<string, PluginRegistryEntry>> FetchRegistryAsync()
    {
        try
        {
            _logger.LogDebug("Fetching plugin registry from {Url}", _registryUrl);
            
            var response = await _httpClient.GetAsync(_registryUrl);
            response.EnsureSuccessStatusCode();
            
            var json = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var registry = JsonSerializer.Deserialize<RegistryResponse>(json, options);
            
            if (registry == null || registry.Plugins == null)
            {
                _logger.LogWarning("Empty or invalid registry response");
                return new Dictionary<string, PluginRegistryEntry>();
            }

            _logger.LogInformation("Fetched {Count} plugins from registry", registry.Plugins.Count);
            return registry.Plugins;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch plugin registry");
            return new Dictionary<string, PluginRegistryEntry>();
        }
    }

    public async Task<RegistryDownloadResult> DownloadPluginAsync(
        string pluginName, 
        PluginRegistryEntry entry, 
        string targetDirectory)
    {
        try
        {
            // An entry URL "tools/foo-1.2.0.zip" is appended to the downloads base. Anything
            // starting with "http", including "https", is used as given.
            var url = entry.Url.StartsWith("http") ? entry.Url : _downloadsBaseUrl + entry.Url;
            _logger.LogDebug("Downloading plugin {PluginName} from {Url}", pluginName, url);
            
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // The temp name comes from the plugin name and version, so a repeat download of the
            // same version reuses the path, and File.Create truncates it.
            var tempFile = Path.Combine(Path.GetTempPath(), $"kp-plugin-{pluginName}-{entry.Version}.zip");

            // The using blocks close the file before it is reopened for hashing and extraction.
            await using (var stream = await response.Content.ReadAsStreamAsync())
            await using (var fileStream = File.Create(tempFile))
            {
                await stream.CopyToAsync(fileStream);
            }

            // Verify checksum if provided
            if (!string.IsNullOrEmpty(entry.Checksum))
            {
                // The hex digest is lowercase. A "sha256:" prefix (seven characters) is stripped
                // from the expected value, and the comparison ignores case, so "sha256:AB12"
                // matches "ab12".
                var actualChecksum = await ComputeSha256Async(tempFile);
                var expectedChecksum = entry.Checksum.StartsWith("sha256:") 
                    ? entry.Checksum.Substring(7) 
                    : entry.Checksum;

                if (!actualChecksum.Equals(expectedChecksum, StringComparison.OrdinalIgnoreCase))
                {
                    // On a mismatch the archive is deleted and nothing is extracted into the
                    // target.
                    File.Delete(tempFile);
                    return RegistryDownloadResult.ChecksumMismatch(actualChecksum, expectedChecksum);
                }
            }

            // Extract zip
            Directory.CreateDirectory(targetDirectory);
            // overwriteFiles replaces files from an earlier install, while files that are not in
            // the new archive stay in place.
            System.IO.Compression.ZipFile.ExtractToDirectory(tempFile, targetDirectory, overwriteFiles: true);

            File.Delete(tempFile);
            _logger.LogInformation("Plugin {PluginName} downloaded to {TargetDirectory}", pluginName, targetDirectory);

            return RegistryDownloadResult.Success();
        }
        catch (Exception ex)
        {
            // Any exception, including a non-success HTTP status, becomes a Failed result carrying
            // the exception message.
            _logger.LogError(ex, "Failed to download plugin {PluginName}", pluginName);
            return RegistryDownloadResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// A failed registry fetch yields an empty dictionary, so it is reported here as
    /// NoRegistryEntry.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(
        string pluginName, 
        string installedVersion, 
        string? pinnedVersion)
    {
        var registry = await FetchRegistryAsync();
        
        if (!registry.TryGetValue(pluginName, out var entry))
        {
            return UpdateCheckResult.NoRegistryEntry();
        }

        if (pinnedVersion != null)
        {
            // A pin skips the version comparison, so Pinned is returned even when the registry
            // version is newer or equal.
            return UpdateCheckResult.Pinned(pinnedVersion, entry.Version);
        }

        // Dotted versions compare by number, so only a newer one counts; others by their text.
        if (Version.TryParse(entry.Version, out var available) && Version.TryParse(installedVersion, out var installed)
            ? available > installed : entry.Version != installedVersion)
        {
            // Registry "1.10.0" against installed "1.9.0" parses as 1.10 > 1.9 and counts as an
            // update, while "1.8.0" does not. With "2.0.0-beta", which Version cannot parse, any
            // textual difference counts, including an older one.
            return UpdateCheckResult.Available(installedVersion, entry.Version);
        }

        return UpdateCheckResult.UpToDate();
    }

    private async Task<string> ComputeSha256Async(string filePath)
    {
        // BitConverter gives "AB-01" for bytes 0xAB 0x01, which becomes "ab01" after the dashes
        // are removed and the text is lowercased.
        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
