/*
 * Serializable machine entry in ManagementServer.Machines, carrying connection state, schedule
 * details and its archives.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable()]
    public class Machine
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string MachineAddress { get; set; }
        public string OperatingSystem { get; set; }

        public Nullable<DateTime> LastConnection { get; set; }
        public Nullable<DateTime> LastBackup { get; set; }
        
        public string Availability { get; set; }
        public string ManagedEntityType { get; set; }
        public Guid ManagedEntityID { get; set; }
        public Guid HostID { get; set; }
        public string HostType { get; set; }
        public string NextBackupStartTrigger { get; set; }
        public Nullable<DateTime> NextBackupStartTime { get; set; }
        public Guid ArchiveID { get; set; }
        /// <summary>
        /// Each archive is expanded into its own property list, so this renders as a nested list
        /// such as ((ArchiveID=...,...),(...)); a null array gives an empty value.
        /// </summary>
        public Archive[] Archives { get; set; }
    }
}
