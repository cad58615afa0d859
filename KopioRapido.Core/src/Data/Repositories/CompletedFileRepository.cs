/*
 * Records which files each operation has finished, in CompletedFiles rows, using BaseRepository
 * helpers plus raw SQL for per-operation queries. ContainsAsync checks one file. InsertRangeAsync
 * adds many and relies on the unique (OperationId, RelativePath) index to skip pairs already
 * recorded.
 */
using System;
using System.Threading.Tasks;
using SQLite;
using System.Collections.Generic;
using KopioRapido.Core.Data.Entities;
using System.Linq;

namespace KopioRapido.Core.Data.Repositories
{
    public class CompletedFileRepository : BaseRepository
    {
        public CompletedFileRepository(SQLiteAsyncConnection db) : base(db) { }

        public Task<List<CompletedFileEntity>> GetByOperationIdAsync(string operationId)
            => QueryAsync<CompletedFileEntity>("SELECT * FROM CompletedFiles WHERE OperationId = ?", operationId);

        public Task<int> InsertAsync(CompletedFileEntity entity) => InsertAsync<CompletedFileEntity>(entity);
        public Task<int> InsertOrReplaceAsync(CompletedFileEntity entity) => InsertOrReplaceAsync<CompletedFileEntity>(entity);

        public Task<int> DeleteByOperationIdAsync(string operationId) =>
            ExecuteAsync("DELETE FROM CompletedFiles WHERE OperationId = ?", operationId);

        public async Task<bool> ContainsAsync(string operationId, string relativePath)
        {
            // Because of the unique index on the pair, the count is 0 or 1.
            var result = await Connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CompletedFiles WHERE OperationId = ? AND RelativePath = ?",
                operationId, relativePath);
            return result > 0;
        }

        public async Task<int> InsertRangeAsync(IEnumerable<CompletedFileEntity> entities)
        {
            // Counts the entities submitted; a row skipped as a duplicate is still counted.
            int count = 0;
            foreach (var entity in entities)
            {
                // The named placeholders are bound in order from the five arguments, so argument
                // order must match the column list. Id is omitted so that SQLite assigns it, and
                // each row is a separate statement.
                await _db.ExecuteAsync(@"
                    INSERT OR IGNORE INTO CompletedFiles (OperationId, RelativePath, FileSize, LastModified, CompletedAt)
                    VALUES (@Op, @Path, @Size, @Last, @Done);",
                    entity.OperationId, entity.RelativePath, entity.FileSize, entity.LastModified, entity.CompletedAt)
                    .ConfigureAwait(false);
                count++;
            }
            return count;
        }
    }
}
