/*
 * Root of the report content: server identity plus arrays of vaults, machines, plans, backups,
 * tasks and events, each rendered by RListFormatter as a parenthesized list, or as an empty value
 * when the array is null.
 */
using System;

namespace bradero.Zenbevel
{
    /// <summary>
    /// A Management Server report.
    /// </summary>
    [Serializable()]
    public class ManagementServer
    {
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public string OperatingSystem { get; set; }
        public string Version { get; set; }
        public Vault[] Vaults { get; set; }
        public Machine[] Machines { get; set; }
        public BackupPlan[] BackupPlans { get; set; }
        public Backup[] Backups { get; set; }
        public Task[] Tasks { get; set; }
        public Event[] Events { get; set; }
    }
}
