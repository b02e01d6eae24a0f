/*
 * Contract for serializing a Report onto a stream the caller supplies.
 */
using System.IO;

namespace bradero.Zenbevel.Reporting
{
    public interface IReportWriter
    {
        void Write(Stream stream, Report report);
    }
}
