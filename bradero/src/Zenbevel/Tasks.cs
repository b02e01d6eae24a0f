/*
 * LINQ to SQL mapping of the Tasks table by its fully qualified name; properties bind to columns
 * of the same name, and the nullable ones accept NULL from the database.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel
{
    /// <summary>
    /// The Tasks class maps the Zenbevel database table of the same name.
    /// </summary>
    [Table(Name = "[zenbevel_reports].[dbo].[Tasks]")]
    public class Tasks
    {
        #region Columns
        /// <summary>
        /// Starts null; only non-null assignments change it.
        /// </summary>
        private DateTime? _lastFinishTime;

        [Column]
        public Guid ID { get; set; }

        [Column]
        public string Name { get; set; }

        [Column]
        public string ExecutionState { get; set; }

        [Column]
        public string Origin { get; set; }

        [Column]
        public string Type { get; set; }

        [Column]
        public string Schedule { get; set; }

        [Column]
        public Nullable<DateTime> LastFinishTime
        {
            get
            {
                return _lastFinishTime;
            }
            set
            {
                // Because [Column] names no Storage member, LINQ to SQL loads the value through
                // this setter, which keeps the ticks but stamps the Kind as Utc, e.g. 08:30
                // Unspecified becomes 08:30 Utc.
                if (value.HasValue)
                    _lastFinishTime = new DateTime(value.Value.Ticks, DateTimeKind.Utc);
            }
        }

        [Column]
        public string Owner { get; set; }

        [Column]
        public Nullable<long> Duration { get; set; }

        [Column]
        public string LastResult { get; set; }

        [Column]
        public string HostType { get; set; }

        [Column]
        public Nullable<Guid> BackupPlanID { get; set; }

        [Column]
        public Nullable<Guid> ManagedEntityID { get; set; }

        [Column]
        public string Machine { get; set; }

        [Column]
        public string BackupPlan { get; set; }
        #endregion
    }
}
