/*
 * One average transfer speed in MB/s for each source volume, destination volume, strategy number
 * and compression flag, with its sample count and last update. MigrationManager makes that
 * four-part key unique.
 */
using System;
using SQLite;
using KopioRapido.Models;

namespace KopioRapido.Core.Data.Entities
{
    [Table("HistoricalPerformance")]
    public class HistoricalPerformanceEntity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [NotNull]
        public string SourceVolumeId { get; set; } = string.Empty;
        
        [NotNull]
        public string DestVolumeId { get; set; } = string.Empty;

        public int Strategy { get; set; }
        /// <summary>
        /// Stored as integer 0 or 1, which is why GetByAsync passes 1 or 0.
        /// </summary>
        public bool Compression { get; set; }
        public double AvgSpeedMBps { get; set; }
        public int SampleCount { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
