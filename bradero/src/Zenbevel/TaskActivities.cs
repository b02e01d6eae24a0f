/*
 * LINQ to SQL mapping of a task activity row: each [Column] property binds to the column of the
 * same name in the table given by the fully qualified [Table] name, which fixes database and
 * schema whatever the connection's default catalog. The two time setters mark loaded values as
 * UTC.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel
{
    /// <summary>
    /// The TaskActivities class maps the Zenbevel database table of the same name.
    /// This information is useful for retaining running information about what tasks have finished and their results.
    /// </summary>
    [Table(Name = "[zenbevel_reports].[dbo].[TaskActivities]")]
    public class TaskActivities
    {
        #region Columns
        /// <summary>
        /// Backing fields for the time properties; they start null and stay null until a non-null
        /// value is assigned.
        /// </summary>
        private DateTime? _startTime;
        private DateTime? _finishTime;

        [Column]
        public Guid ID { get; set; }

        [Column]
        public string ActivityName { get; set; }

        [Column]
        public string Owner { get; set; }

        [Column]
        public string ActivityInitiator { get; set; }

        [Column]
        public Nullable<DateTime> StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                // The ticks are kept and only the Kind changes to Utc, so no time-zone shift
                // happens; assigning null leaves the previous value in place.
                if (value.HasValue)
                    _startTime = new DateTime(value.Value.Ticks, DateTimeKind.Utc);
            }
        }

        [Column]
        public Nullable<DateTime> FinishTime
        {
            get
            {
                return _finishTime;
            }
            set
            {
                if (value.HasValue)
                    _finishTime = new DateTime(value.Value.Ticks, DateTimeKind.Utc);
            }
        }

        [Column]
        public string Result { get; set; }

        [Column]
        public Guid TaskID { get; set; }

        [Column]
        public Guid ManagedEntityID { get; set; }

        [Column]
        public string Machine { get; set; }
        #endregion
    }
}
