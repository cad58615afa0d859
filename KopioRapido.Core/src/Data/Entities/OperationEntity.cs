/*
 * Persists one transfer under a string Id. It holds the operation type and status as integers, the
 * endpoints, timing, byte and file progress, error text, the resume flag, and per-file counters.
 */
using System;
using SQLite;

namespace KopioRapido.Core.Data.Entities
{
    [Table("Operations")]
    public class OperationEntity
    {
        [PrimaryKey]
        public string Id { get; set; } = string.Empty;
        
        public int OperationType { get; set; }
        /// <summary>
        /// OperationRepository.GetPendingAsync treats values 0 and 2 as pending.
        /// </summary>
        public int Status { get; set; }
        
        [Indexed]
        public string SourcePath { get; set; } = string.Empty;
        
        [Indexed]
        public string DestinationPath { get; set; } = string.Empty;
        
        /// <summary>
        /// The pending query orders by this value, newest first.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public long TotalBytes { get; set; }
        public long BytesTransferred { get; set; }
        public int TotalFiles { get; set; }
        public int FilesTransferred { get; set; }
        public string? ErrorMessage { get; set; }
        public bool CanResume { get; set; }
        
        // Per-file state counters
        public int FilesDeleted { get; set; }
        /// <summary>
        /// Like FilesDeleted, this column and the others down to FilterJson are also added by
        /// MigrationManager's ALTER statements. Older databases therefore gain them with 0, or null
        /// for FilterJson.
        /// </summary>
        public int FilesSkipped { get; set; }
        public int FilesVerified { get; set; }
        public int InstantVerifiedFileCount { get; set; }
        public int NativeApiFileCount { get; set; }
        public int InstantCopyFileCount { get; set; }
        /// <summary>The operation's TransferFilter as JSON, so a resumed run selects the same files.</summary>
        public string? FilterJson { get; set; }
    }
}
