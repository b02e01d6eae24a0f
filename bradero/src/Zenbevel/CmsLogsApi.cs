using System;
using System.Linq;
using System.Data.Linq;
using System.Collections.Generic;
using System.Data.Linq.Mapping;

namespace bradero.Zenbevel
{
    /// <summary>
    /// Queries the logs database through the injected DataContext.
    /// </summary>
    public class CmsLogsApi
    {
        protected DataContext context;

        /// <summary>
        /// Gets or sets the DataContext for operations against the database.
        /// </summary>
        public DataContext Context
        {
            get { return context; }
            set { context = value; }
        }

        /// <summary>
        /// Gets the events related to the specified task and machine.
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="machineId"></param>
        /// <returns></returns>
        public List<Event> fetchMachineBackupPlanEvents(Guid taskId, Guid machineId)
        {
            // The query runs at once because of ToList, returning an empty list when nothing
            // matches.
            return (from e in Context.GetTable<Db.Reports.Events>()
                    where e.TaskID == taskId && e.MachineID == machineId
                    select new Event() { Severity = e.Severity, Category = e.Category, Time = e.Time, Message = e.Message }).ToList();
        }
    }
}
