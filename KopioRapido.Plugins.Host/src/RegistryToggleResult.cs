/*
 * A pass/fail result, with an error message carried only on failure.
 */
namespace KopioRapido.Plugins.Host;

public enum ToggleStatus
{
    Success,
    Failed
}

/// <summary>
/// Because the constructor is private, Failed always carries a message and Success never does.
/// </summary>
public class RegistryToggleResult
{
    public ToggleStatus Status { get; }
    public string? ErrorMessage { get; }

    public bool IsSuccess => Status == ToggleStatus.Success;

    private RegistryToggleResult(ToggleStatus status, string? errorMessage = null)
    {
        Status = status;
        ErrorMessage = errorMessage;
    }

    public static RegistryToggleResult Success() => 
        new(ToggleStatus.Success);

    public static RegistryToggleResult Failed(string errorMessage) => 
        new(ToggleStatus.Failed, errorMessage);
}
