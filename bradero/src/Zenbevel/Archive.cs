/*
 * Serializable record of one archive, nested under a machine's Archives; RListFormatter writes
 * each public property as Name=value.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable()]
    public class Archive
    {
        public Guid ArchiveID { get; set; }
        public string Name { get; set; }
        public string ArchiveType { get; set; }
        public string MachineName { get; set; }
        public long ArchiveOccupiedSpace { get; set; }
        public long ArchiveBackedUpDataSize { get; set; }
        /// <summary>
        /// A null unique size is written as an empty value, while the non-nullable sizes always
        /// appear as numbers.
        /// </summary>
        public Nullable<long> ArchiveUniqueDataSize { get; set; }
        public long ArchiveOriginalDataSize { get; set; }
        public int NumberOfFullBackups { get; set; }
        public int NumberOfIncrementalBackups { get; set; }
        public int NumberOfDifferentialBackups { get; set; }
        public string ArchiveComments { get; set; }
        public bool IsEncrypted { get; set; }
        public string EncryptionAlgorithm { get; set; }
        public Guid ManagedEntityID { get; set; }
        /// <summary>
        /// Written with a +00:00 offset using the stored clock value, whatever its DateTimeKind.
        /// </summary>
        public DateTime ArchiveCreationTime { get; set; }
        public string VaultName { get; set; }
        public Guid VaultID { get; set; }
    }
}
