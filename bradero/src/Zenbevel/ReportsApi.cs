/*
 * Reads report data and reshapes it into report objects: machine details for the management server
 * come from the information adapter, and everything else comes from tables and one SQL function
 * reached through a LINQ to SQL DataContext. Neither source is checked for null, so
 * OsInformationAdapter must be set before FetchManagementServer and Context before any other Fetch
 * method. The tuple values from FetchLastBackupTimeForAllVaults have the same shape as the two
 * time arguments of FetchVaultLastSnapshot. Each other method runs its own query and returns a
 * finished list or object, so nothing is shared between calls except the two properties.
 */
using bradero.Zenbevel.Db.Reports;
using bradero.System;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;

namespace bradero.Zenbevel
{
    public class ReportsApi
    {
        /// <summary>
        /// The verbatim prefix keeps every backslash as written, so the doubled separators are part
        /// of the path that FetchManagementServer passes to GetFileProperties.
        /// </summary>
        private const string ZENBEVEL_AMS_PATH = @"C:\\Program Files (x86)\\Zenbevel\\AMS\\acroinst.exe";
        private const string TASK_TYPE_BACKUP = "BACKUP";
        /// <summary>
        /// Evaluates to 900 and is sent as the third argument of GetVaultsStatistics in
        /// FetchVaultLastSnapshot.
        /// </summary>
        private const int FIFTEEN_MINUTES = 15 * 60;

        /// <summary>
        /// Protected rather than private, so subclasses can assign the adapter or the context
        /// directly as well as through the public properties.
        /// </summary>
        protected IInformationAdapter osInformationAdapter;
        protected DataContext context;

        public IInformationAdapter OsInformationAdapter
        {
            get { return osInformationAdapter; }
            set { osInformationAdapter = value; }
        }

        public DataContext Context
        {
            get { return context; }
            set { context = value; }
        }

        // Management server
        public ManagementServer FetchManagementServer()
        {
            // The adapter is called three times here, and each call's result feeds different
            // fields of the returned server.
            string ipAddress = OsInformationAdapter.GetIpAddress();
            OSInformation osInformation = OsInformationAdapter.GetOsInformation();
            // Only the Version of the file at ZENBEVEL_AMS_PATH is used.
            FileProperties fileProperties = OsInformationAdapter.GetFileProperties(ZENBEVEL_AMS_PATH);

            ManagementServer managementServer = new ManagementServer()
            {
                IPAddress = ipAddress,
                Name = osInformation.MachineName,
                OperatingSystem = osInformation.Name,
                Version = fileProperties.Version
            };

            return managementServer;
        }

        // Vaults
        public Dictionary<Guid, Tuple<DateTime, DateTime>> FetchLastBackupTimeForAllVaults()
        {
            // Grouping on the string form of VaultID gives one group per distinct vault, because
            // each Guid has exactly one string form.
            var query = from ab in Context.GetTable<ArchivesAndBackups>()
                        group ab by ab.VaultID.ToString()
                        into g
                        select new
                        {
                            VaultID = g.Select(r => r.VaultID),
                            ArchiveCreationTime = g.Max(d => d.ArchiveCreationTime),
                            LastBackupTime = g.Max(d => d.BackupCreationTime)
                        };

            // Keys cannot repeat, because each group holds a single vault. Item1 is the group's
            // newest ArchiveCreationTime. Item2 is the newest BackupCreationTime plus one day, so
            // a newest backup at 10:00 becomes 10:00 on the following day. A vault with no rows in
            // ArchivesAndBackups gets no entry.
            return query.ToDictionary(r => r.VaultID.First(), r => new Tuple<DateTime, DateTime>(r.ArchiveCreationTime, r.LastBackupTime.AddDays(1)));
        }

        /// <summary>
        /// Returns the newest usable statistics row for one vault, or null when there is none.
        /// </summary>
        public Vault FetchVaultLastSnapshot(Guid vaultId, DateTime archiveCreationTime, DateTime lastBackup)
        {
            // Taken in UTC and used as the second argument of GetVaultsStatistics, so the time
            // range runs from archiveCreationTime up to the moment of the call.
            DateTime now = DateTime.UtcNow;

            var allSnapshots = Context.ExecuteQuery<Vault>(
                @"SELECT
                    Stats.Date,
                    Stats.FreeSpace,
                    Stats.OccupiedSpace,
                    Stats.NumberOfArchives,
                    Stats.NumberOfBackups,
                    Stats.OriginalDataSize,
                    Stats.ArchiveDataSize,
                    Stats.DeduplicatedArchiveSize,
                    Stats.TotalRatio,
                    Stats.BackedUpDataRatio,
                    Stats.DeduplicationRatio,
                    Stats.CompressionRatio,
                    Stats.VaultName,
                    Stats.VaultID,
                    Stats.StorageNodeName,
                    Stats.StorageURI,
                    Stats.IsEncrypted,
                    Stats.IsDeduplicated,
                    Stats.UniqueDataSize
                FROM dbo.GetVaultsStatistics({0}, {1}, {2}) AS Stats
                WHERE VaultID = {3}
                AND OccupiedSpace IS NOT NULL
                ORDER BY Date DESC;", archiveCreationTime, now, FIFTEEN_MINUTES, vaultId).ToList();

            // An empty result, for example an unknown vaultId or a vault whose rows all lack
            // OccupiedSpace, gives null instead of an exception from First.
            if(!allSnapshots.Any())
            {
                return null;
            }

            return allSnapshots.First();
        }

        // Events
        public List<Event> FetchAllEvents()
        {
            var events = Context.GetTable<Db.Reports.Events>();
            var tasks = Context.GetTable<Tasks>();
            var backupPlans = Context.GetTable<BackupPlans>();

            // Both joins are inner joins, so an event whose TaskID matches no task, or whose
            // task's BackupPlanID matches no plan, is left out. The task and plan fields are
            // copied onto each event, and LastResult shows the task's current result, not the
            // result at the event's time.
            var result = from e in events
                         join t in tasks on e.TaskID equals t.ID
                         join bp in backupPlans on t.BackupPlanID equals bp.ID
                         select new Event
                             {
                                 BackupPlanName = bp.Name,
                                 BackupPlanID = bp.ID,
                                 LastResult = t.LastResult,
                                 TaskID = e.TaskID,
                                 TaskName = e.TaskName,
                                 Severity = e.Severity,
                                 Category = e.Category,
                                 Time = e.Time,
                                 Message = e.Message,
                                 MachineName = e.MachineName,
                             };

            return result.ToList();
        }

        // Machine
        public List<Machine> FetchMachines()
        {
            var archivesAndBackups = Context.GetTable<ArchivesAndBackups>();

            // The inner join on ArchivesAndBackups keeps only machines that have at least one
            // archive or backup row. The join yields one row per such record, and DistinctBy then
            // keeps the first row for each ManagedEntityID. This step runs in memory after every
            // joined row has been read.
            var result = (from m in Context.GetTable<Db.Reports.Machines>()
                         join ab in archivesAndBackups on m.ManagedEntityID equals ab.ManagedEntityID
                         select new Machine
                            {
                                Name = m.Name,
                                Status = m.Status,
                                MachineAddress = m.MachineAddress,
                                OperatingSystem = m.OperatingSystem,
                                LastConnection = m.LastConnection,
                                LastBackup = m.LastBackup,
                                Availability = m.Availability,
                                ManagedEntityType = m.ManagedEntityType,
                                ManagedEntityID = m.ManagedEntityID,
                                HostID = m.HostID,
                                HostType = m.HostType,
                                NextBackupStartTrigger = m.NextBackupStartTrigger,
                                NextBackupStartTime = m.NextBackupStartTime
                            }).DistinctBy(m => m.ManagedEntityID);

            return result.ToList();
        }

        /// <summary>
        /// Returns every distinct archive ID recorded for the machine, or an empty list when it has
        /// none.
        /// </summary>
        public List<Guid> FetchMachineArchiveIds(Guid managedEntityId)
        {
            // The Where and Select run in SQL, but DistinctBy comes from MoreLinq and runs in
            // memory. It reads every matching row and keeps each ArchiveID the first time it
            // appears.
            return Context.GetTable<ArchivesAndBackups>()
                          .Where(a => a.ManagedEntityID == managedEntityId)
                          .Select(a => a.ArchiveID)
                          .DistinctBy(a => a)
                          .ToList();
        }

        /// <summary>
        /// The archive has one row per backup and its fields are the same on each, so the first
        /// row is taken; null when the machine has no row of that archive.
        /// </summary>
        public Archive FetchArchiveForMachine(Guid managedEntityId, Guid archiveId)
        {
            // FirstOrDefault lets LINQ to SQL fetch at most one row.
            var archive = Context.GetTable<ArchivesAndBackups>()
                                 .Where(a => a.ManagedEntityID == managedEntityId && a.ArchiveID == archiveId)
                                 .Select(a => new Archive
                                 {
                                     ArchiveID = a.ArchiveID,
                                     Name = a.Name,
                                     ArchiveType = a.ArchiveType,
                                     MachineName = a.MachineName,
                                     ArchiveOccupiedSpace = a.ArchiveOccupiedSpace,
                                     ArchiveBackedUpDataSize = a.ArchiveBackedupDataSize,
                                     ArchiveUniqueDataSize = a.ArchiveUniqueDataSize,
                                     ArchiveOriginalDataSize = a.ArchiveOriginalDataSize,
                                     NumberOfFullBackups = a.NumberOfFullBackups,
                                     NumberOfIncrementalBackups = a.NumberOfIncrementalBackups,
                                     NumberOfDifferentialBackups = a.NumberOfDifferentialBackups,
                                     ArchiveComments = a.ArchiveComments,
                                     IsEncrypted = a.IsEncrypted,
                                     EncryptionAlgorithm = a.EncryptionAlgorithm,
                                     ManagedEntityID = a.ManagedEntityID,
                                     ArchiveCreationTime = a.ArchiveCreationTime,
                                     VaultID = a.VaultID,
                                 })
                                 .FirstOrDefault();

            if (archive == null)
            {
                return null;
            }

            // The vault name needs a second query after the archive is found. If no Vaults row has
            // the archive's VaultID, VaultName stays null and the archive is still returned.
            archive.VaultName = Context.GetTable<Vaults>()
                                       .Where(v => v.ID == archive.VaultID)
                                       .Select(v => v.Name)
                                       .FirstOrDefault();
            return archive;
        }

        /// <summary>
        /// Unlike FetchAllEvents, this filters only on the events table and joins no tasks or
        /// plans, so the BackupPlan fields, LastResult and TaskID of each returned Event are never
        /// set.
        /// </summary>
        public List<Event> FetchEventsForMachine(Guid machineId)
        {
            var result = Context.GetTable<Db.Reports.Events>()
                                .Where(e => e.MachineID == machineId)
                                .Select(e => new Event
                                    {
                                        TaskName = e.TaskName,
                                        MachineName = e.MachineName,
                                        Severity = e.Severity,
                                        Category = e.Category,
                                        Time = e.Time,
                                        Message = e.Message
                                    });

            return result.ToList();
        }

        // Backups
        public List<Backup> FetchAllBackups()
        {
            // Gives one Backup for every ArchivesAndBackups row, so an archive with several
            // backups appears once per backup. There is no filter, so the whole table is read.
            var result = Context.GetTable<ArchivesAndBackups>()
                                .Select(b => new Backup
                                {
                                    ArchiveName = b.Name,
                                    MachineName = b.MachineName,
                                    IsEncrypted = b.IsEncrypted,
                                    EncryptionAlgorithm = b.EncryptionAlgorithm,
                                    BackupType = b.BackupType,
                                    BackupCreationTime = b.BackupCreationTime,
                                    BackupComments = b.BackupComments,
                                    IsSectorBySectorBackup = b.IsSectorBySectorBackup,
                                    IsLiveLinuxBackup = b.IsLiveLinuxBackup,
                                    BackupOccupiedSpace = b.BackupOccupiedSpace,
                                    BackupUniqueDataSize = b.BackupUniqueDataSize,
                                    BackupDataSize = b.BackupDataSize,
                                    BackupOriginalDataSize = b.BackupOriginalDataSize,
                                    ManagedEntityID = b.ManagedEntityID,
                                    BackupID = b.BackupID,
                                });
            return result.ToList();
        }

        public List<BackupPlan> FetchAllBackupPlans()
        {
            // Copies every backup plan row with no filter. The ID is included so callers can match
            // plans to the BackupPlanID of tasks and events.
            var result = Context.GetTable<BackupPlans>()
                                .Select(bp => new BackupPlan
                                              {
                                                  Name = bp.Name,
                                                  Owner = bp.Owner,
                                                  Type = bp.Type,
                                                  Origin = bp.Origin,
                                                  ExecutionState = bp.ExecutionState,
                                                  Status = bp.Status,
                                                  ScheduleType = bp.ScheduleType,
                                                  LastBackupTime = bp.LastBackupTime,
                                                  Comments = bp.Comments,
                                                  ID = bp.ID,
                                              });
            return result.ToList();
        }

        public List<Task> FetchAllBackupTasks()
        {
            // Returns every row of the Tasks table, whatever its type, each with the BackupPlanID
            // that links it to a plan from FetchAllBackupPlans.
            var result = Context.GetTable<Tasks>()
                                .Select(t => new Task
                                             {
                                                 ID = t.ID,
                                                 Name = t.Name,
                                                 Machine = t.Machine,
                                                 ExecutionState = t.ExecutionState,
                                                 Origin = t.Origin,
                                                 BackupPlan = t.BackupPlan,
                                                 Type = t.Type,
                                                 Schedule = t.Schedule,
                                                 LastFinishTime = t.LastFinishTime,
                                                 Owner = t.Owner,
                                                 Duration = t.Duration,
                                                 LastResult = t.LastResult,
                                                 HostType = t.HostType,
                                                 BackupPlanID = t.BackupPlanID
                                             });
            return result.ToList();
        }

        public List<TaskActivity> FetchTaskActivitiesForTask(Guid taskId)
        {
            // Only activities whose TaskID equals the argument are returned. An unknown ID gives
            // an empty list, not null.
            var result = Context.GetTable<TaskActivities>()
                                .Where(ta => ta.TaskID == taskId)
                                .Select(ta => new TaskActivity
                                              {
                                                  ActivityInitiator = ta.ActivityInitiator,
                                                  Machine = ta.Machine,
                                                  StartTime = ta.StartTime,
                                                  FinishTime = ta.FinishTime,
                                                  Result = ta.Result,
                                                  Owner = ta.Owner,
                                                  ID = ta.ID,
                                                  ActivityName = ta.ActivityName
                                              });
            return result.ToList();
        }

        public List<Event> FetchEventsForTask(Guid taskId)
        {
            // Filters on TaskID rather than MachineID but fills the same six fields as
            // FetchEventsForMachine, so plan and task identifiers are again left unset.
            var result = Context.GetTable<Db.Reports.Events>()
                                .Where(e => e.TaskID == taskId)
                                .Select(e => new Event
                                             {
                                                 TaskName = e.TaskName,
                                                 MachineName = e.MachineName,
                                                 Severity = e.Severity,
                                                 Category = e.Category,
                                                 Time = e.Time,
                                                 Message = e.Message
                                             });
            return result.ToList();
        }
    }
}
