/*
 * Serializable data object for one vault. It mirrors the Vaults table entity's fields with a
 * VaultID, a Version string and all ratios made nullable.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable]
    public class Vault
    {
        public DateTime Date { get; set; }
        public long? FreeSpace { get; set; }
        public long? OccupiedSpace { get; set; }
        public long? NumberOfArchives { get; set; }
        public long? NumberOfBackups { get; set; }
        public long? OriginalDataSize { get; set; }
        public long? ArchiveDataSize { get; set; }
        public long? DeduplicatedArchiveSize { get; set; }
        /// <summary>
        /// All four ratios are nullable here, while the Vaults entity declares three of them as
        /// non-nullable float.
        /// </summary>
        public float? TotalRatio { get; set; }
        public float? BackedUpDataRatio { get; set; }
        public float? DeduplicationRatio { get; set; }
        public float? CompressionRatio { get; set; }
        public string VaultName { get; set; }
        /// <summary>
        /// This is named VaultID where the Vaults entity uses ID, so any copying between the two
        /// must pair the names explicitly.
        /// </summary>
        public Guid VaultID { get; set; }
        public string StorageNodeName { get; set; }
        public string StorageURI { get; set; }
        public int IsEncrypted { get; set; }
        /// <summary>
        /// The spelling differs from the entity's IsDeDuplicated, so name-based mapping will not
        /// match it.
        /// </summary>
        public int IsDeduplicated { get; set; }
        public long? UniqueDataSize { get; set; }
        public string Version { get; set; }
    }
}
