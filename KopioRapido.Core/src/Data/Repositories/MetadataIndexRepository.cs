/*
 * Stores and fetches MetadataIndex rows keyed by file path, through BaseRepository helpers.
 */
using System.Threading.Tasks;
using SQLite;
using System.Collections.Generic;
using KopioRapido.Core.Data.Entities;
using System.Linq;

namespace KopioRapido.Core.Data.Repositories
{
    public class MetadataIndexRepository : BaseRepository
    {
        public MetadataIndexRepository(SQLiteAsyncConnection db) : base(db) { }

        /// <summary>
        /// Yields null when the path has no row; Path is the primary key, so at most one row
        /// matches.
        /// </summary>
        public Task<MetadataIndexEntity?> GetByPathAsync(string path)
            => QueryAsync<MetadataIndexEntity>("SELECT * FROM MetadataIndex WHERE Path = ?", path)
                .ContinueWith(t => t.Result.FirstOrDefault());

        public Task<int> InsertAsync(MetadataIndexEntity entity) => InsertAsync<MetadataIndexEntity>(entity);
        /// <summary>
        /// InsertAsync fails when the path already has a row, while InsertOrReplaceAsync overwrites
        /// it.
        /// </summary>
        public Task<int> InsertOrReplaceAsync(MetadataIndexEntity entity) => InsertOrReplaceAsync<MetadataIndexEntity>(entity);
        public Task<int> UpdateAsync(MetadataIndexEntity entity) => UpdateAsync<MetadataIndexEntity>(entity);
        /// <summary>
        /// Deletes by primary key, so the argument is the path itself.
        /// </summary>
        public Task<int> DeleteByPathAsync(string path) => DeleteAsync<MetadataIndexEntity>(path);

        public Task<List<MetadataIndexEntity>> GetAllAsync() => GetAllAsync<MetadataIndexEntity>();
    }
}
