using KopioRapido.Models;

namespace KopioRapido.Core.Services;

/// <summary>
/// Average transfer speeds per volume pair, strategy and compression.
/// </summary>
public interface IHistoricalPerformanceService
{
    Task RecordPerformanceAsync(string sourceVolId, string destVolId, TransferMode strategy, bool compression, double speedMBps);
    Task<double?> GetAverageSpeedAsync(string sourceVolId, string destVolId, TransferMode strategy, bool compression);
}
