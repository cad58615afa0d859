/*
 * Owns a single DatabaseService built from an optional base directory, and forwards schema setup
 * and path lookup to it. Code that needs queries takes the service itself from GetDatabaseService.
 */
using System;
using System.Threading.Tasks;
using KopioRapido.Core.Data;

namespace KopioRapido.Core.Core
{
    public class DatabaseManager
    {
        private readonly DatabaseService _databaseService;

        public DatabaseManager(string customBaseDirectory = null)
        {
            _databaseService = new DatabaseService(customBaseDirectory);
        }

        public DatabaseService GetDatabaseService() => _databaseService;

        public async Task EnsureSchemaAsync()
        {
            await _databaseService.EnsureSchemaAsync();
        }

        public string GetDatabasePath() => _databaseService.GetDatabasePath();
    }
}
