namespace KopioRapido.Models;

/// <summary>
/// State of an operation. Stored as an int; Pending (0) and Paused (2) are the resumable states
/// that OperationRepository.GetPendingAsync selects.
/// </summary>
public enum CopyStatus
{
    Pending = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    Failed = 4,
    Cancelled = 5
}
