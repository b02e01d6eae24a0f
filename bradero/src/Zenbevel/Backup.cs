/*
 * Serializable record of one backup, listed in ManagementServer.Backups and written property by
 * property by RListFormatter.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable()]
    public class Backup
    {
        public Guid BackupID { get; set; }
        public string MachineName { get; set; }
        public bool IsEncrypted { get; set; }
        public string EncryptionAlgorithm { get; set; }
        public string BackupType { get; set; }
        public Nullable<DateTime> BackupCreationTime { get; set; }
        public string BackupComments { get; set; }
        /// <summary>
        /// These two flags are ints and are written as their number, whereas IsEncrypted is a bool
        /// written as 1 or 0.
        /// </summary>
        public int IsSectorBySectorBackup { get; set; }
        public int IsLiveLinuxBackup { get; set; }
        public Nullable<long> BackupOccupiedSpace { get; set; }
        public Nullable<long> BackupUniqueDataSize { get; set; }
        public Nullable<long> BackupDataSize { get; set; }
        public Nullable<long> BackupOriginalDataSize { get; set; }
        public Guid ManagedEntityID { get; set; }
        public string ArchiveName { get; set; }
    }
}
