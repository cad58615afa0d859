/*
 * Gives typed access to Operations rows by their string Id through BaseRepository helpers, plus
 * one query for operations that are still pending.
 */
using System.Threading.Tasks;
using SQLite;
using System.Collections.Generic;
using KopioRapido.Core.Data.Entities;

namespace KopioRapido.Core.Data.Repositories
{
    public class OperationRepository : BaseRepository
    {

        public OperationRepository(SQLiteAsyncConnection db) : base(db)
        {
        }

        /// <summary>
        /// Looks up by primary key and yields null when no row has that Id.
        /// </summary>
        public Task<OperationEntity?> GetByAsync(string id) => FindAsync<OperationEntity>(id);

        /// <summary>
        /// Pending means Status 0 or 2. Rows come back newest StartTime first, so the first element
        /// is the latest.
        /// </summary>
        public Task<List<OperationEntity>> GetPendingAsync() => QueryAsync<OperationEntity>("SELECT * FROM Operations WHERE Status IN (0, 2) ORDER BY StartTime DESC");

        public Task<int> InsertAsync(OperationEntity operation) => InsertAsync<OperationEntity>(operation);
        public Task<int> InsertOrReplaceAsync(OperationEntity operation) => InsertOrReplaceAsync<OperationEntity>(operation);
        public Task<int> UpdateAsync(OperationEntity operation) => UpdateAsync<OperationEntity>(operation);
        public Task<int> DeleteAsync(string id) => DeleteAsync<OperationEntity>(id);
    }
}
