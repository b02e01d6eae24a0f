/*
 * Maps rows of the Vaults table onto a LINQ to SQL entity that gives one vault's space usage,
 * archive and backup counts, data sizes, ratios, storage location and flags. The Date setter marks
 * incoming ticks as UTC without converting them.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel.Db.Reports {

    [Table (Name = "[zenbevel_reports].[dbo].[Vaults]")]
    public class Vaults {

        /// <summary>
        /// Unlike the other entities, the backing field has no explicit initializer, so it starts
        /// at the default DateTime.
        /// </summary>
        private DateTime _date;

        [Column]
        public DateTime Date {
            get { return _date; }
            // Re-stamps as UTC, so 23:00 Unspecified becomes 23:00 Utc.
            set { _date = new DateTime (value.Ticks, DateTimeKind.Utc); }
        }

        [Column]
        public long? FreeSpace { get; set; }

        [Column]
        public long? OccupiedSpace { get; set; }

        [Column]
        public long? NumberOfArchives { get; set; }

        [Column]
        public long? NumberOfBackups { get; set; }

        [Column]
        public long? OriginalDataSize { get; set; }

        [Column]
        public long? ArchiveDataSize { get; set; }

        [Column]
        public long? DeduplicatedArchiveSize { get; set; }

        /// <summary>
        /// Three ratios are non-nullable floats and DeduplicationRatio is nullable, so only that
        /// ratio column may be NULL.
        /// </summary>
        [Column]
        public float TotalRatio { get; set; }

        [Column]
        public float BackedUpDataRatio { get; set; }

        [Column]
        public float? DeduplicationRatio { get; set; }

        [Column]
        public float CompressionRatio { get; set; }

        [Column]
        public string VaultName { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public Guid ID { get; set; }

        [Column]
        public string StorageNodeName { get; set; }

        [Column]
        public string StorageURI { get; set; }

        /// <summary>
        /// The encryption and deduplication flags are int columns rather than bool.
        /// </summary>
        [Column]
        public int IsEncrypted { get; set; }

        [Column]
        public int IsDeDuplicated { get; set; }

        [Column]
        public long? UniqueDataSize { get; set; }
    }
}
