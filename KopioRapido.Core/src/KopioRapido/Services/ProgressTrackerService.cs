using System.Collections.Concurrent;

namespace KopioRapido.Services;

/// <summary>
/// Keeps the latest byte and file totals reported for each operation.
/// </summary>
public class ProgressTrackerService : IProgressTrackerService
{
    private readonly ConcurrentDictionary<string, (long Bytes, int Files)> _totals = new();

    public void UpdateOverallProgress(string operationId, long bytes, int files) =>
        _totals[operationId] = (bytes, files);
}
