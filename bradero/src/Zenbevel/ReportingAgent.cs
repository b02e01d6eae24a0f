using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Diagnostics;

namespace bradero.Zenbevel
{
/// <summary>
/// The reporting agent used to generate reports on Zenbevel Cloud Backup
/// </summary>
    public class ReportingAgent : IReportingAgent
    {
        /// <summary>
        /// The API objects must be set before Generate is called; they are not created here.
        /// </summary>
        protected ReportsApi reportsApi;
        public ReportsApi ReportsApi
        {
            get { return reportsApi; }
            set { reportsApi = value; }
        }

        protected CmsLogsApi cmsLogs;
        public CmsLogsApi CmsLogs
        {
            get { return cmsLogs; }
            set { cmsLogs = value; }
        }

        /// <summary>
        /// Generate report object containing management server details
        /// </summary>
        /// <returns>The report structure</returns>
        public Report Generate()
        {
            Report rep = new Report();
            ManagementServer ms;
            List<Vault> vaults;
            List<Machine> machines;
            List<Backup> backups;
            List<BackupPlan> plans;
            List<Task> tasks;
            List<Event> events;
            // Every fetch runs inside one try block, so a failure in any of them discards what was
            // already fetched and the caller gets null instead of a partial report.
            try
            {
                // Fetch the management server details
                ms = ReportsApi.FetchManagementServer();

                // Fetch all vaults and for each vault fetch the backup with
                // max creation date before vaults last backup time (chain end)
                vaults = FetchVaults();

                // Get a list of all the machines on the management server
                machines = FetchMachines();

                // Get a list of all backups
                backups = ReportsApi.FetchAllBackups();

                // Get a list of all backup plans
                plans = ReportsApi.FetchAllBackupPlans();

                // Get a list of all backup tasks and their activities
                tasks = FetchTasks();

                // Get a list of all cloud server events
                events = FetchEvents();
    }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Unable to retrieve report information:{0}{1}",
                    Environment.NewLine, e.ToString()));
                // Callers must handle a null report; the exception is only traced, never rethrown.
                return null;
            }
            // Set the machines
            ms.Events = events.ToArray();
            // The collections are assigned only after every fetch succeeded, so the server object
            // is never left half filled when the report is abandoned.
            ms.Machines = machines.ToArray();
            ms.Vaults = vaults.ToArray();
            ms.Backups = backups.ToArray();
            ms.BackupPlans = plans.ToArray();
            ms.Tasks = tasks.ToArray();
            // Build the report
            rep.ManagementServer = ms;

            return rep;
        }

        /// <summary>
        /// Fetch all events (back-end type only) on the management server
        /// </summary>
        /// <returns>And enumerable of events</returns>
        public List<Event> FetchEvents()
        {
            // Any filtering of event types is left to the API call.
            return ReportsApi.FetchAllEvents();
        }

        /// <summary>
        /// Fetch all backup tasks on the management server
        /// </summary>
        /// <returns>An enumerable of tasks</returns>
        public List<Task> FetchTasks()
        {
            // Get all the tasks
            List<Task> tasks = ReportsApi.FetchAllBackupTasks();

            // For each task, get the activities (details)
            foreach (Task task in tasks)
            {
                // One extra call per task, so a server with N tasks costs N + 1 calls; a failure
                // for any single task aborts the whole report.
                List<TaskActivity> activities = ReportsApi.FetchTaskActivitiesForTask(task.ID);

                // Set the activities to the task
                task.TaskActivities = activities.ToArray();
            }

            return tasks;
        }

        /// <summary>
        /// Fetch all available machines regardless of their type - agent, virtualization, etc.
        /// </summary>
        /// <returns>An enumerable of machines</returns>
        public List<Machine> FetchMachines()
        {
            // The machines to return
            List<Machine> machines = ReportsApi.FetchMachines();

            foreach (Machine machine in machines)
            {
                // Archives are looked up by ManagedEntityID, not by the machine's own ID.
                List<Archive> archives = FetchMachineArchives(machine.ManagedEntityID);

                // Assign the vaults to the machine
                machine.Archives = archives.ToArray();
            }

            return machines;
        }

        /// <summary>
        /// Fetches archive information for a given machine
        /// </summary>
        /// <param name="managedEntityId">Machine managed entity id</param>
        /// <returns>An enumerable of archives</returns>
        public List<Archive> FetchMachineArchives(Guid managedEntityId)
        {
            // A machine with no archive IDs gets an empty array, never null.
            List<Archive> archives = new List<Archive>();

            List<Guid> archiveIds = ReportsApi.FetchMachineArchiveIds(managedEntityId);

            // Foreach archive get the details for this machine
            foreach (Guid archiveId in archiveIds)
            {
                // Fetch the archive details
                Archive archive = ReportsApi.FetchArchiveForMachine(managedEntityId, archiveId);
                // A missing archive is only warned about and skipped, so a machine can report
                // fewer archives than it has archive IDs.
                if (archive == null)
                {
                    Trace.TraceWarning(
                        string.Format("FetchArchiveForMachine returned NULL, skipping ManagedEntityID: {0} ArchiveId: {1}",
                            managedEntityId.ToString(), archiveId.ToString()));
                    continue;
                }
                // Append the archive to the list
                archives.Add(archive);
            }

            return archives;
        }

        /// <summary>
        /// For all vaults assigned to the management server
        /// the backup with the max (latest) creation date is found within the
        /// for each vault
        /// </summary>
        /// <returns></returns>
        public List<Vault> FetchVaults()
        {
            List<Vault> vaults = new List<Vault>();

            // Fetch the last backup times for each vault
            Dictionary<Guid, Tuple<DateTime, DateTime>> backupsByVaults = ReportsApi.FetchLastBackupTimeForAllVaults();

            // Foreach vault
            foreach (KeyValuePair<Guid, Tuple<DateTime, DateTime>> vaultEntry in backupsByVaults)
            {
                Guid vaultId = vaultEntry.Key;

                // Fetch the vaults latest snapshot
                Vault vault = ReportsApi.FetchVaultLastSnapshot(vaultId, vaultEntry.Value.Item1, vaultEntry.Value.Item2);
                // A vault without a snapshot is left out of the report rather than failing it, so
                // the vault count can be lower than the number of entries returned here.
                if (vault == null)
                {
                    // The round-trip format keeps the full tick precision and offset, so the
                    // logged times show exactly which window was searched.
                    Trace.WriteLine(string.Format(
                        "No snapshot found for the following vault, skipping! Vault: {0}, Archive Creation Time: {1}, Last Backup: {2}",
                        vaultId, vaultEntry.Value.Item1.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"), vaultEntry.Value.Item2.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz")));
                    continue;
                }

                // Else append the vault to the list to return
                vaults.Add(vault);
            }

            return vaults;
        }
    }
}
