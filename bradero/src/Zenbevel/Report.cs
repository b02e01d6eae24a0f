/*
 * Top-level object handed to the writer; through RListFormatter it becomes
 * (ManagementServer=(...)).
 */
using System;

namespace bradero.Zenbevel
{
    [Serializable()]
    public class Report
    {
        public ManagementServer ManagementServer { get; set; }
    }
}
