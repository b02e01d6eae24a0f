/*
 * Serializable summary of one backup plan for ManagementServer.BackupPlans; a null LastBackupTime
 * is written as an empty value.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable()]
    public class BackupPlan
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Owner { get; set; }
        public string Type { get; set; }
        public string Origin { get; set; }
        public string ExecutionState { get; set; }
        public string Status { get; set; }
        public string ScheduleType { get; set; }
        public Nullable<DateTime> LastBackupTime { get; set; }
        public string Comments { get; set; }
    }
}
