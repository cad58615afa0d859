/*
 * Caches size, modification time, optional hash and last scan time per path. Path is the primary
 * key, so each path has one row.
 */
using System;
using SQLite;

namespace KopioRapido.Core.Data.Entities
{
    [Table("MetadataIndex")]
    public class MetadataIndexEntity
    {
        [PrimaryKey, NotNull, Indexed]
        public string Path { get; set; } = string.Empty;

        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string? Hash { get; set; }
        public DateTime LastScanned { get; set; }
    }
}
