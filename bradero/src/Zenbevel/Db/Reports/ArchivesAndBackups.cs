/*
 * Maps rows of the ArchivesAndBackups table onto a LINQ to SQL entity with archive-level and
 * backup-level columns. The setters of the two timestamp columns re-stamp the stored ticks as UTC
 * without shifting the clock value. Nullable types mark the columns that can hold NULL.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel.Db.Reports
{
    /// <summary>
    /// The table name includes the database, so the mapped connection needs access to
    /// zenbevel_reports.
    /// </summary>
    [Table(Name = "[zenbevel_reports].[dbo].[ArchivesAndBackups]")]
    internal class ArchivesAndBackups
    {
        [Column]
        public string Name { get; set; }

        [Column]
        public string ArchiveType { get; set; }

        [Column]
        public string MachineName { get; set; }

        [Column]
        public long ArchiveOccupiedSpace { get; set; }

        [Column]
        public long ArchiveBackedupDataSize { get; set; }

        /// <summary>
        /// Nullable, unlike the other archive sizes, so a NULL here does not break materialization.
        /// A NULL in a non-nullable value column would.
        /// </summary>
        [Column]
        public long? ArchiveUniqueDataSize { get; set; }

        [Column]
        public long ArchiveOriginalDataSize { get; set; }

        [Column]
        public int NumberOfFullBackups { get; set; }

        [Column]
        public int NumberOfIncrementalBackups { get; set; }

        [Column]
        public int NumberOfDifferentialBackups { get; set; }

        [Column]
        public string ArchiveComments { get; set; }

        [Column]
        public bool IsEncrypted { get; set; }

        [Column]
        public string EncryptionAlgorithm { get; set; }

        /// <summary>
        /// Stays at DateTime.MinValue until a row or caller sets the column.
        /// </summary>
        private DateTime _archiveCreateTime = DateTime.MinValue;

        [Column]
        public DateTime ArchiveCreationTime
        {
            get
            {
                return _archiveCreateTime;
            }
            set
            {
                // Keeps the ticks and changes only Kind. For example, 10:00 Unspecified becomes
                // 10:00 UTC rather than being converted by the local offset.
                _archiveCreateTime = new DateTime(value.Ticks, DateTimeKind.Utc);
            }
        }

        [Column]
        public string BackupType { get; set; }

        private DateTime _backupCreationTime = DateTime.MinValue;

        [Column]
        public DateTime BackupCreationTime
        {
            get
            {
                return _backupCreationTime;
            }
            set
            {
                _backupCreationTime = new DateTime(value.Ticks, DateTimeKind.Utc);
            }
        }

        [Column]
        public string BackupComments { get; set; }

        /// <summary>
        /// These two flags are int columns, whereas IsEncrypted above maps to bool.
        /// </summary>
        [Column]
        public int IsSectorBySectorBackup { get; set; }

        [Column]
        public int IsLiveLinuxBackup { get; set; }

        [Column]
        public long? BackupOccupiedSpace { get; set; }

        [Column]
        public long? BackupUniqueDataSize { get; set; }

        [Column]
        public long? BackupDataSize { get; set; }

        [Column]
        public long? BackupOriginalDataSize { get; set; }

        [Column]
        public Guid BackupID { get; set; }

        /// <summary>
        /// These three IDs are public fields rather than properties and default to Guid.Empty. The
        /// Column attribute maps fields the same way it maps properties.
        /// </summary>
        [Column]
        public Guid VaultID = Guid.Empty;

        [Column]
        public Guid ArchiveID = Guid.Empty;

        [Column]
        public Guid ManagedEntityID = Guid.Empty;
    }
}
