namespace KopioRapido.Services;

/// <summary>
/// Running totals of each operation.
/// </summary>
public interface IProgressTrackerService
{
    void UpdateOverallProgress(string operationId, long bytes, int files);
}
