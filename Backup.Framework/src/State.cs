using System.Collections.Generic;
using Backup.Interop;

namespace Backup.Framework
{
    /// <summary>
    /// The process-wide view of the client's sources and of the monitor account to report.
    /// </summary>
    public sealed class State
    {
        private static readonly State _instance = new State();
        private string _monitorAccountOverride = "";

        private State()
        {
        }

        public static State Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// One object source per backup source that ClientSettings loads, keyed by its Key.
        /// </summary>
        public Dictionary<int, ObjectSource> ObjectSources
        {
            get
            {
                var sources = new Dictionary<int, ObjectSource>();
                foreach (BackupSource source in ClientSettings.Instance.BackupSources)
                {
                    sources[source.Key] = new ObjectSource(source);
                }
                return sources;
            }
        }

        /// <summary>
        /// While set, the override stands in for the client's account username; an empty value
        /// clears it.
        /// </summary>
        public void OverrideMonitorAccount(string account)
        {
            _monitorAccountOverride = account ?? "";
        }

        public string MonitorAccount
        {
            get
            {
                return string.IsNullOrEmpty(_monitorAccountOverride) ? ClientSettings.Instance.AccountUsername : _monitorAccountOverride;
            }
        }
    }
}
