/*
 * Holds one run's settings with their defaults. The constructor sets every string to empty except
 * the output file name. InfoDumpToLogger writes each value to the log at Info level, one line per
 * property.
 */
using Backup.Services.MachineList.Enums;

namespace Backup.Services.MachineList
{
    namespace Enums
    {
        public enum BackupJobType
        {
            obm_cloud,
            obm_network,
            obm_local
        }
    }

    /// <summary>
    /// The values of one run, as the command line sets them.
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// A single logger shared by all instances, named after this type.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(Parameters));

        public Parameters()
        {
            MonitorAccountNumber = "";
            CacheRootPath = "";
            OutputFileName = "MachineList.rlist";
            MonitorUserName = "";
        }

        public string MonitorAccountNumber { get; set; }
        /// <summary>
        /// The constructor sets no value here, so the job type starts as the enum's first member,
        /// obm_cloud.
        /// </summary>
        public BackupJobType BackupJobType { get; set; }
        public string CacheRootPath { get; set; }
        public string OutputFileName { get; set; }
        public string MonitorUserName { get; set; }

        public void InfoDumpToLogger()
        {
            _logger.Info(string.Format("MonitorAccountNumber: {0}", MonitorAccountNumber));
            _logger.Info(string.Format("BackupJobType: {0}", BackupJobType));
            _logger.Info(string.Format("CacheRootPath: {0}", CacheRootPath));
            _logger.Info(string.Format("OutputFileName: {0}", OutputFileName));
            _logger.Info(string.Format("MonitorUserName: {0}", MonitorUserName));
        }
    }
}
