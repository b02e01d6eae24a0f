/*
 * Serializable log event; CmsLogsApi.fetchMachineBackupPlanEvents fills only Severity, Category,
 * Time and Message.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable()]
    public class Event
    {
        public string TaskName { get; set; }
        public string MachineName { get; set; }
        public Nullable<int> Severity { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Time is a raw long, written as a number rather than as a formatted date.
        /// </summary>
        public Nullable<long> Time { get; set; }
        public string Message { get; set; }
        public Guid BackupPlanID { get; set; }
        public string BackupPlanName { get; set; }
        public string LastResult { get; set; }
        public Guid TaskID { get; set; }
    }
}
