/*
 * Stores and fetches average-speed rows keyed by volume pair, strategy and compression flag.
 * GetByAsync returns the row for a key, or null. InsertOrReplaceAsync chooses between insert and
 * replace by the entity's Id, so writing back an entity read from GetByAsync updates that row.
 */
using System.Threading.Tasks;
using SQLite;
using System.Collections.Generic;
using KopioRapido.Core.Data.Entities;
using System.Linq;

namespace KopioRapido.Core.Data.Repositories
{
    public class HistoricalPerformanceRepository : BaseRepository
    {
        public HistoricalPerformanceRepository(SQLiteAsyncConnection db) : base(db) { }

        /// <summary>
        /// A failed query surfaces through t.Result, faulting the returned task. Compression is
        /// passed as 1 or 0 to match the stored integer. A new entity whose key already exists
        /// fails the unique index idx_perf_key.
        /// </summary>
        public Task<HistoricalPerformanceEntity?> GetByAsync(string sourceVolumeId, string destVolumeId, int strategy, bool compression)
            => QueryAsync<HistoricalPerformanceEntity>("SELECT * FROM HistoricalPerformance WHERE SourceVolumeId = ? AND DestVolumeId = ? AND Strategy = ? AND Compression = ?", sourceVolumeId, destVolumeId, strategy, compression ? 1 : 0)
                .ContinueWith(t => t.Result.FirstOrDefault());

        /// <summary>
        /// A new row (Id 0) is inserted so SQLite assigns its Id; an existing row is replaced.
        /// </summary>
        public Task<int> InsertOrReplaceAsync(HistoricalPerformanceEntity entity) =>
            entity.Id == 0 ? InsertAsync<HistoricalPerformanceEntity>(entity) : InsertOrReplaceAsync<HistoricalPerformanceEntity>(entity);

        public Task<List<HistoricalPerformanceEntity>> GetAllAsync() => GetAllAsync<HistoricalPerformanceEntity>();
    }
}
