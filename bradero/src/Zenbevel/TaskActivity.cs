/*
 * Serializable record of one activity in a task, giving its initiator, machine, nullable start and
 * finish times, and result.
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable]
    public class TaskActivity
    {
        public Guid ID { get; set; }
        public string ActivityName { get; set; }
        public string Owner { get; set; }
        public string ActivityInitiator { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public string Result { get; set; }
        public string Machine { get; set; }
    }
}
