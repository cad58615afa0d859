/*
 * Outcome of updating one plugin: updated, already current, or failed with a message.
 */
namespace KopioRapido.Plugins.Host;

public enum UpdateResultStatus
{
    Success,
    UpToDate,
    Failed
}

/// <summary>
/// Each factory fills different fields: Success sets the plugin name and both versions, UpToDate
/// sets nothing, and Failed sets only the message.
/// </summary>
public class RegistryUpdateResult
{
    public UpdateResultStatus Status { get; }
    public string? ErrorMessage { get; }
    public string? PluginName { get; }
    public string? FromVersion { get; }
    public string? ToVersion { get; }

    public bool IsSuccess => Status == UpdateResultStatus.Success;
    /// <summary>
    /// IsSuccess is false for UpToDate, so a caller that checks only IsSuccess handles an
    /// up-to-date plugin like a failure unless it also checks this flag.
    /// </summary>
    public bool IsUpToDate => Status == UpdateResultStatus.UpToDate;

    private RegistryUpdateResult(UpdateResultStatus status, string? errorMessage = null, 
        string? pluginName = null, string? fromVersion = null, string? toVersion = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
        PluginName = pluginName;
        FromVersion = fromVersion;
        ToVersion = toVersion;
    }

    public static RegistryUpdateResult Success(string pluginName, string fromVersion, string toVersion) =>
        new(UpdateResultStatus.Success, null, pluginName, fromVersion, toVersion);

    public static RegistryUpdateResult UpToDate() =>
        new(UpdateResultStatus.UpToDate);

    public static RegistryUpdateResult Failed(string errorMessage) =>
        new(UpdateResultStatus.Failed, errorMessage);
}
