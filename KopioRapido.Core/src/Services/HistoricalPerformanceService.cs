/*
 * Keeps a running average transfer speed for each combination of source volume, destination
 * volume, transfer strategy and compression flag, stored through the repository. Recording a speed
 * folds it into the stored average or creates the first row, and the lookup returns that average
 * or null.
 */
using System;
using System.Threading.Tasks;
using KopioRapido.Core.Data.Entities;
using KopioRapido.Core.Data.Repositories;
using KopioRapido.Models;

namespace KopioRapido.Core.Services
{
  public class HistoricalPerformanceService : IHistoricalPerformanceService
  {
    private readonly HistoricalPerformanceRepository _repo;

    public HistoricalPerformanceService(HistoricalPerformanceRepository repo)
    {
      _repo = repo;
    }

    public async Task RecordPerformanceAsync(string sourceVolId, string destVolId, TransferMode strategy, bool compression, double speedMBps)
    {
      // Volumes reported as "Unknown" and non-positive speeds are ignored, so they never create a
      // row or dilute an average.
      if (sourceVolId == "Unknown" || destVolId == "Unknown" || speedMBps <= 0) return;

      var existing = await _repo.GetByAsync(sourceVolId, destVolId, (int)strategy, compression);
      if (existing is not null)
      {
        // Incremental mean: an average of 100 over 3 samples plus a new 60 gives (300 + 60) / 4 =
        // 90.
        existing.AvgSpeedMBps = (existing.AvgSpeedMBps * existing.SampleCount + speedMBps) / (existing.SampleCount + 1);
        existing.SampleCount++;
        existing.LastUpdated = DateTime.UtcNow;
        await _repo.InsertOrReplaceAsync(existing);
      }
      else
      {
        await _repo.InsertOrReplaceAsync(new HistoricalPerformanceEntity
        {
          SourceVolumeId = sourceVolId,
          DestVolumeId = destVolId,
          Strategy = (int)strategy,
          Compression = compression,
          AvgSpeedMBps = speedMBps,
          SampleCount = 1,
          LastUpdated = DateTime.UtcNow
        });
      }
    }

    public async Task<double?> GetAverageSpeedAsync(string sourceVolId, string destVolId, TransferMode strategy, bool compression)
    {
      if (sourceVolId == "Unknown" || destVolId == "Unknown") return null;
      var existing = await _repo.GetByAsync(sourceVolId, destVolId, (int)strategy, compression);
      // Null means there is no usable history: an unknown volume, no stored row, or a stored
      // average of zero or less.
      return existing is not null && existing.AvgSpeedMBps > 0 ? existing.AvgSpeedMBps : null;
    }
  }
}
