/*
 * Maps rows of the Machines table onto a LINQ to SQL entity. It holds a machine's name, address,
 * operating system, status and availability, its managed entity and host, and three optional
 * timestamps. Each timestamp setter keeps the ticks but marks non-null values as UTC, so a stored
 * 14:00 reads back as 14:00 UTC rather than local time. NULL columns stay null.
 */
using System;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel.Db.Reports
{
    [Table (Name = "[zenbevel_reports].[dbo].[Machines]")]
    public class Machines
    {
        [Column]
        public string Name { get; set; }

        [Column]
        public string Status { get; set; }

        [Column]
        public string MachineAddress { get; set; }

        [Column]
        public string OperatingSystem { get; set; }

        /// <summary>
        /// The backing fields start null, so a machine with no recorded connection or backup keeps
        /// a null value.
        /// </summary>
        private DateTime? _lastConnection = null;

        [Column]
        public DateTime? LastConnection
        {
            get
            {
                return _lastConnection;
            }
            set
            {
                // Only Kind changes; the clock value is not converted. For example, 2020-style
                // tick counts for 09:15 remain 09:15 and become Utc.
                if (value.HasValue == true)
                    _lastConnection = new DateTime(((DateTime)value).Ticks, DateTimeKind.Utc);
                else
                    _lastConnection = value;
            }
        }

        private DateTime? _lastBackup = null;

        [Column]
        public DateTime? LastBackup
        {
            get
            {
                return _lastBackup;
            }
            set
            {
                if (value.HasValue == true)
                    _lastBackup = new DateTime(((DateTime)value).Ticks, DateTimeKind.Utc);
                else
                    _lastBackup = value;
            }
        }

        [Column]
        public string Availability { get; set; }

        [Column]
        public string ManagedEntityType { get; set; }

        /// <summary>
        /// The managed entity and host IDs are non-nullable Guids, so a NULL in either column would
        /// fail materialization.
        /// </summary>
        [Column]
        public Guid ManagedEntityID { get; set; }

        [Column]
        public Guid HostID { get; set; }

        [Column]
        public string HostType { get; set; }

        [Column]
        public string NextBackupStartTrigger { get; set; }

        /// <summary>
        /// The next start time is held next to its trigger text. Both can be empty when no backup
        /// is scheduled in the row.
        /// </summary>
        private DateTime? _nextBackupStartTime = null;

        [Column]
        public DateTime? NextBackupStartTime
        {
            get
            {
                return _nextBackupStartTime;
            }
            set
            {
                if (value.HasValue == true)
                    _nextBackupStartTime = new DateTime(((DateTime)value).Ticks, DateTimeKind.Utc);
                else
                    _nextBackupStartTime = value;
            }
        }
    }
}
