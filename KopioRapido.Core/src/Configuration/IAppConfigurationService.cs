/*
 * Read-only view of the application's name, version, environment, storage folder and log settings.
 */
namespace KopioRapido.Core.Configuration;

/// <summary>
/// Typed application settings.
/// </summary>
public interface IAppConfigurationService
{
    string ApplicationName { get; }
    string Version { get; }
    string Environment { get; }
    string StorageBaseDirectory { get; }
    int MaxLogRetentionDays { get; }
    long MaxLogFileBytes { get; }
    string DefaultLogLevel { get; }
}
