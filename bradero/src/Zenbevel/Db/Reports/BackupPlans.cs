/*
 * Maps rows of the BackupPlans table onto a LINQ to SQL entity. Each row gives a plan's identity,
 * owner, origin, execution state, status, schedule type, last backup time and managed entity.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel.Db.Reports
{
    /// <summary>
    /// This table lives in zenbevel_reports, alongside Machines and Vaults.
    /// </summary>
    [Table(Name = "[zenbevel_reports].[dbo].[BackupPlans]")]
    public class BackupPlans
    {
        [Column]
        public Guid ID { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public string Owner { get; set; }

        [Column]
        public string Type { get; set; }

        [Column]
        public string Origin { get; set; }

        [Column]
        public string ExecutionState { get; set; }

        [Column]
        public string Status { get; set; }

        [Column]
        public string ScheduleType { get; set; }

        /// <summary>
        /// Null until a row supplies a value, so it is left null when the column is NULL.
        /// </summary>
        private DateTime? _lastBackupTime = null;

        [Column]
        public DateTime? LastBackupTime
        {
            get
            {
                return _lastBackupTime;
            }
            set
            {
                // A non-null value keeps its ticks and is marked UTC, so 08:30 read from the
                // column stays 08:30 with Kind set to Utc. Null is stored unchanged.
                if (value.HasValue == true)
                    _lastBackupTime = new DateTime(((DateTime)value).Ticks, DateTimeKind.Utc);
                else
                    _lastBackupTime = value;
            }
        }

        [Column]
        public string Comments { get; set; }

        [Column]
        public Guid ManagedEntityID { get; set; }
    }
}
