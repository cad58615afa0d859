/*
 * Outcome of an update check, with the versions involved where they apply.
 */
namespace KopioRapido.Plugins.Host;

public enum UpdateStatus
{
    UpToDate,
    Available,
    Pinned,
    NoRegistryEntry,
    Failed
}

/// <summary>
/// Available sets the current and available versions. Pinned sets the pinned and available versions
/// but leaves CurrentVersion null, and UpToDate and NoRegistryEntry set no versions.
/// </summary>
public class UpdateCheckResult
{
    public UpdateStatus Status { get; }
    public string? ErrorMessage { get; }
    public string? CurrentVersion { get; }
    public string? AvailableVersion { get; }
    public string? PinnedVersion { get; }

    /// <summary>
    /// HasUpdate is false for Pinned, even when the registry offers a newer version than the pin.
    /// </summary>
    public bool HasUpdate => Status == UpdateStatus.Available;

    private UpdateCheckResult(UpdateStatus status, string? errorMessage = null, 
        string? currentVersion = null, string? availableVersion = null, string? pinnedVersion = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
        CurrentVersion = currentVersion;
        AvailableVersion = availableVersion;
        PinnedVersion = pinnedVersion;
    }

    public static UpdateCheckResult UpToDate() => 
        new(UpdateStatus.UpToDate);

    public static UpdateCheckResult Available(string current, string available) => 
        new(UpdateStatus.Available, null, current, available);

    public static UpdateCheckResult Pinned(string pinned, string available) => 
        new(UpdateStatus.Pinned, null, null, available, pinned);

    public static UpdateCheckResult NoRegistryEntry() => 
        new(UpdateStatus.NoRegistryEntry);

    public static UpdateCheckResult Failed(string errorMessage) => 
        new(UpdateStatus.Failed, errorMessage);
}
