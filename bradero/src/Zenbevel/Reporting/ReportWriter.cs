/*
 * Serializes only the report's ManagementServer with the injected formatter; Formatter must be
 * assigned before Write is called.
 */
using System.IO;
using System.Runtime.Serialization;

namespace bradero.Zenbevel.Reporting
{
    public class ReportWriter : IReportWriter
    {
        public IFormatter Formatter { get; set; }

        public void Write(Stream stream, Report report)
        {
            Formatter.Serialize(stream, report.ManagementServer);
        }
    }
}
