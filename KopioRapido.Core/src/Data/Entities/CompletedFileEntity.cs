/*
 * One row per file an operation has finished, with its size and timestamps. Rows are found by
 * OperationId and RelativePath; MigrationManager makes that pair unique.
 */
using System;
using SQLite;

namespace KopioRapido.Core.Data.Entities
{
    [Table("CompletedFiles")]
    public class CompletedFileEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Both properties share one index name, so sqlite-net builds a single index over the two
        /// columns.
        /// </summary>
        [NotNull]
        [Indexed(Name = "idx_completed_file_compound")]
        public string OperationId { get; set; } = string.Empty;

        [NotNull]
        [Indexed(Name = "idx_completed_file_compound")]
        public string RelativePath { get; set; } = string.Empty;

        public long FileSize { get; set; }
        
        public DateTime LastModified { get; set; }
        
        public DateTime CompletedAt { get; set; }
    }
}
