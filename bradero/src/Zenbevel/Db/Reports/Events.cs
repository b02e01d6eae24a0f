/*
 * Maps rows of the Events table onto a LINQ to SQL entity. Each row ties a task, its instance,
 * policy, machine and job to a numeric code, a severity, a category and a message.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel.Db.Reports
{
    /// <summary>
    /// This table is in zenbevel_cms_logs, so it needs a different connection from the
    /// zenbevel_reports tables.
    /// </summary>
    [Table(Name = "[zenbevel_cms_logs].[dbo].[Events]")]
    public class Events
    {
        [Column]
        public Guid TaskID { get; set; }

        [Column]
        public string TaskName { get; set; }

        [Column]
        public string TaskOwner { get; set; }

        [Column]
        public Guid InstanceID { get; set; }

        [Column]
        public string InstanceName { get; set; }

        /// <summary>
        /// Instance type, code and severity are plain ints, with no enum mapping in this class.
        /// </summary>
        [Column]
        public int InstanceType { get; set; }

        [Column]
        public Guid PolicyID { get; set; }

        [Column]
        public Guid MachineID { get; set; }

        [Column]
        public string MachineName { get; set; }

        [Column]
        public int Code { get; set; }

        [Column]
        public int Severity { get; set; }

        [Column]
        public string Category { get; set; }

        /// <summary>
        /// Time is a raw long, not a DateTime, so none of the UTC re-stamping used by the reports
        /// entities happens here.
        /// </summary>
        [Column]
        public long Time { get; set; }

        [Column]
        public string Message { get; set; }

        [Column]
        public Guid JobID { get; set; }

        /// <summary>
        /// ActivityType is a Guid column, stored next to the readable ActivityName.
        /// </summary>
        [Column]
        public Guid ActivityType { get; set; }

        [Column]
        public string ActivityName { get; set; }
    }
}
