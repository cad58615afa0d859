/*
 * Reads and writes key/value preference rows, one per key.
 */
using System.Threading.Tasks;
using SQLite;
using System.Collections.Generic;
using KopioRapido.Core.Data.Entities;
using System.Linq;

namespace KopioRapido.Core.Data.Repositories
{
    public class UserPreferencesRepository : BaseRepository
    {
        public UserPreferencesRepository(SQLiteAsyncConnection db) : base(db) { }

        /// <summary>
        /// Yields null for an absent key; at most one row matches because Key is the primary key.
        /// </summary>
        public Task<UserPreferencesEntity?> GetByKeyAsync(string key)
            => QueryAsync<UserPreferencesEntity>("SELECT * FROM UserPreferences WHERE Key = ?", key)
                .ContinueWith(t => t.Result.FirstOrDefault());

        /// <summary>
        /// Fails if the key already exists; UpdateAsync returns 0 when it does not.
        /// </summary>
        public Task<int> InsertAsync(UserPreferencesEntity entity) => InsertAsync<UserPreferencesEntity>(entity);
        public Task<int> UpdateAsync(UserPreferencesEntity entity) => UpdateAsync<UserPreferencesEntity>(entity);
        /// <summary>
        /// Uses INSERT OR REPLACE, so an existing key's whole row, UpdatedAt included, becomes the
        /// entity passed.
        /// </summary>
        public Task<int> InsertOrUpdateAsync(UserPreferencesEntity entity) => InsertOrReplaceAsync<UserPreferencesEntity>(entity);

        public Task<List<UserPreferencesEntity>> GetAllAsync() => GetAllAsync<UserPreferencesEntity>();
    }
}
