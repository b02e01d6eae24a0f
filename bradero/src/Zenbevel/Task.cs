/*
 * Serializable data object for one task. It carries the task's state, schedule, last result and
 * duration, its machine and backup plan, and the activities it ran as an array.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable]
    public class Task
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string ExecutionState { get; set; }
        public string Origin { get; set; }
        public string Type { get; set; }
        public string Schedule { get; set; }
        public DateTime? LastFinishTime { get; set; }
        public string Owner { get; set; }
        public long? Duration { get; set; }
        public string LastResult { get; set; }
        public string HostType { get; set; }
        public string Machine { get; set; }
        public string BackupPlan { get; set; }
        /// <summary>
        /// Nullable, so null stands for a task with no plan ID. The BackupPlan name sits beside it
        /// as text.
        /// </summary>
        public Guid? BackupPlanID { get; set; }

        public TaskActivity[] TaskActivities { get; set; }
    }
}
