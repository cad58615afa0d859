/*
 * Holds one string value per preference key. Key is the primary key, so writing the same key again
 * replaces the row.
 */
using System;
using SQLite;

namespace KopioRapido.Core.Data.Entities
{
    [Table("UserPreferences")]
    public class UserPreferencesEntity
    {
        [PrimaryKey, NotNull]
        public string Key { get; set; } = string.Empty;
        
        [NotNull]
        public string Value { get; set; } = string.Empty;
        
        public DateTime UpdatedAt { get; set; }
    }
}
