/*
 * Runs one reporting pass: gets a report from the agent and, if one is produced, writes it into
 * the given file, returning 0 on success and 1 when the agent returns null.
 */
using System.IO;

using bradero.Zenbevel.Reporting;

namespace bradero.Zenbevel
{
    public class Application
    {
        public IReportingAgent ReportingAgent { get; set; }
        public IReportWriter ReportWriter { get; set; }

        public int Run(string outputFile)
        {
            Report report = ReportingAgent.Generate();

            if (report == null)
            {
                return 1;
            }

            using (var rlist = new FileStream(outputFile, FileMode.Create))
            {
                ReportWriter.Write(rlist, report);
            }

            return 0;
        }
    }
}
