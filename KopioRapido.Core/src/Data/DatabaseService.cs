using System;
using System.IO;
using System.Threading.Tasks;
using SQLite;
using KopioRapido.Core.Data.Entities;

namespace KopioRapido.Core.Data;

/// <summary>
/// SQLite database service using sqlite-net-pcl.
/// Stores operations, file locations, metadata, performance history, and user preferences.
/// </summary>
public class DatabaseService : IDisposable
{
    private readonly string _dbPath;
    private SQLiteAsyncConnection? _connection;
    /// <summary>
    /// Set only after every table and index statement has succeeded, so a throw partway leaves it
    /// false and the next call reruns the whole idempotent schema.
    /// </summary>
    private bool _initialized;
    private readonly object _lock = new();

    public DatabaseService(string? customBaseDirectory = null)
    {
        var baseDir = customBaseDirectory ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KopioRapido");
        // Creating the folder first lets the Create open flag make kopio.db inside it; an existing
        // folder is not an error.
        Directory.CreateDirectory(baseDir);
        _dbPath = Path.Combine(baseDir, "kopio.db");
    }

    private SQLiteAsyncConnection Connection
    {
        get
        {
            lock (_lock)
            {
                if (_connection == null)
                {
                    // The final true makes sqlite-net store DateTime values as ticks.
                    _connection = new SQLiteAsyncConnection(_dbPath,
                        SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true);
                    // Enable WAL mode for better concurrency
                    try
                    {
                        var syncConn = _connection.GetConnection();
                        syncConn.Execute("PRAGMA journal_mode=WAL;");
                        syncConn.Execute("PRAGMA synchronous=NORMAL;");
                        syncConn.Execute("PRAGMA cache_size=10000;");
                        // A locked database now waits up to 5000 ms before a statement fails.
                        syncConn.Execute("PRAGMA busy_timeout=5000;");
                        syncConn.Execute("PRAGMA foreign_keys=ON;");
                    }
                    catch { }
                }
                return _connection;
            }
        }
    }

    /// <summary>Initialize database schema</summary>
    public async Task EnsureSchemaAsync()
    {
        // Unlocked fast path; the check repeats inside the lock so two concurrent first calls
        // create the schema once.
        if (_initialized) return;
        lock (_lock)
        {
            if (_initialized) return;
            // Each task is blocked on because await is not allowed inside lock, so the method
            // completes synchronously despite its async signature.
            Connection.CreateTableAsync<OperationEntity>().GetAwaiter().GetResult();
            Connection.CreateTableAsync<CompletedFileEntity>().GetAwaiter().GetResult();
            Connection.CreateTableAsync<MetadataIndexEntity>().GetAwaiter().GetResult();
            Connection.CreateTableAsync<HistoricalPerformanceEntity>().GetAwaiter().GetResult();
            Connection.CreateTableAsync<UserPreferencesEntity>().GetAwaiter().GetResult();

            Connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_completed_op ON CompletedFiles(OperationId);").GetAwaiter().GetResult();
            // A second CompletedFiles row with the same OperationId and RelativePath now fails on
            // a plain insert.
            Connection.ExecuteAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS idx_completed_file_unique ON CompletedFiles(OperationId, RelativePath);").GetAwaiter().GetResult();
            Connection.ExecuteAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS idx_perf_key ON HistoricalPerformance(SourceVolumeId, DestVolumeId, Strategy, Compression);").GetAwaiter().GetResult();
            _initialized = true;
        }
    }

    public SQLiteAsyncConnection GetConnection() => Connection;

    public string GetDatabasePath() => _dbPath;

    public void Dispose()
    {
        // _initialized is not reset, so after a reopen EnsureSchemaAsync returns at once while the
        // schema remains in the file.
        lock (_lock)
        {
            if (_connection != null)
            {
                // Closing takes the connection out of the shared pool, so a later access opens a
                // fresh connection. Errors are swallowed and the field is cleared.
                try { _connection.CloseAsync().GetAwaiter().GetResult(); } catch { }
                _connection = null;
            }
        }
    }
}
