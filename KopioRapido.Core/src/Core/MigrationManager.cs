/*
 * Brings the SQLite schema up to date on the connection supplied by DatabaseService. It creates
 * each entity's table, adds indexes with raw SQL, and then tries to add newer columns to
 * Operations. Each step can be rerun: CreateTableAsync and IF NOT EXISTS leave existing objects
 * alone, and a failing ALTER is swallowed. The tables must exist before the index and ALTER
 * statements run, so the three phases must stay in this order.
 */
using System.Threading.Tasks;
using KopioRapido.Core.Data;
using KopioRapido.Core.Data.Entities;
using SQLite;

namespace KopioRapido.Core.Core
{
    public class MigrationManager
    {
        private readonly DatabaseService _dbService;

        public MigrationManager(DatabaseService dbService)
        {
            _dbService = dbService;
        }

        public async Task EnsureLatestSchema()
        {
            var conn = _dbService.GetConnection();
            
            await conn.CreateTableAsync<OperationEntity>();
            // AllImplicit lets sqlite-net infer the key and indexes from property names as well as
            // from attributes.
            await conn.CreateTableAsync<CompletedFileEntity>(CreateFlags.AllImplicit);
            await conn.CreateTableAsync<MetadataIndexEntity>();
            await conn.CreateTableAsync<HistoricalPerformanceEntity>();
            await conn.CreateTableAsync<UserPreferencesEntity>();
            
            await conn.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_metadata_path ON MetadataIndex(Path);");
            await conn.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_completed_op ON CompletedFiles(OperationId);");
            // Allows one row per operation and relative path. Existing duplicate rows make this
            // statement throw, which ends the method before the column additions.
            await conn.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS idx_completed_file_unique ON CompletedFiles(OperationId, RelativePath);");
            // Gives one row per key, matching the four-part lookup in
            // HistoricalPerformanceRepository.GetByAsync.
            await conn.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS idx_perf_key ON HistoricalPerformance(SourceVolumeId, DestVolumeId, Strategy, Compression);");

            // Safe, idempotent column additions for feature upgrades
            var alterStatements = new System.Collections.Generic.List<(string table, (string column, string type) colSpec)>
            {
                ("Operations", ("FilesDeleted", "INTEGER DEFAULT 0")),
                ("Operations", ("FilesSkipped", "INTEGER DEFAULT 0")),
                ("Operations", ("FilesVerified", "INTEGER DEFAULT 0")),
                ("Operations", ("InstantVerifiedFileCount", "INTEGER DEFAULT 0")),
                ("Operations", ("NativeApiFileCount", "INTEGER DEFAULT 0")),
                ("Operations", ("InstantCopyFileCount", "INTEGER DEFAULT 0")),
                ("Operations", ("FilterJson", "TEXT"))
            };

            foreach (var (table, colSpec) in alterStatements)
            {
                var (col, type) = colSpec;
                try
                {
                    // SQLite has no ADD COLUMN IF NOT EXISTS, so an existing column raises an
                    // error that is ignored. Table and column names come only from the fixed list
                    // above.
                    await conn.ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {col} {type};");
                }
                catch
                {
                    // Column already exists - safe to ignore
                }
            }
        }
    }
}
