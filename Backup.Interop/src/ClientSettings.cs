/*
 * A single process-wide holder of the backup policies and sources decoded from registry data,
 * created on first access to Instance. Loading and both collection getters take the same lock, so
 * a getter waits while a reload replaces the collections.
 */
using Backup.Util;
using log4net;

namespace Backup.Interop
{
    public sealed class ClientSettings
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof (ClientSettings));
        private static volatile ClientSettings _instance = null;
        private static object _syncLock = new object();
        private BackupPolicyDictionary _policies;
        private BackupSourceList _objects;

        private ClientSettings()
        {
            LoadSettings();
        }

        /// <summary>
        /// With false, both collections stay null until LoadSettings is called.
        /// </summary>
        internal ClientSettings(bool initialize)
        {
            if (initialize)
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// Construction runs inside the lock. If LoadSettings throws, _instance stays null and the
        /// next access tries again. C# locks are reentrant, so LoadSettings taking the same lock on
        /// this thread does not deadlock.
        /// </summary>
        public static ClientSettings Instance
        {
            get
            {
                lock (_syncLock)
                {
                    if (_instance == null)
                    {
                        _instance = new ClientSettings();
                    }

                    return _instance;
                }
            }
        }

        internal void LoadSettings()
        {
            lock (_syncLock)
            {
                // Policy
                _logger.Debug("Loading policies");
                // A missing registry value leaves an empty collection rather than null; a decoding
                // error propagates to the caller.
                _policies = new BackupPolicyDictionary();
                ByteStream policyStream = Registry.FoldersExPolicies;
                if (policyStream != null)
                {
                    _policies.LoadFromByteStream(policyStream);
                }

                // Objects
                _logger.Debug("Loading objects");
                _objects = new BackupSourceList();
                ByteStream objectStream = Registry.FoldersExObjects;
                if (objectStream != null)
                {
                    _objects.LoadFromByteStream(objectStream);
                }
            }
        }

        /// <summary>
        /// Forwards to Registry values that are read once per process, so registry changes after
        /// the first read aren't seen.
        /// </summary>
        public string AccountUsername
        {
            get
            {
                return Registry.AccountUsername;
            }
        }

        public bool UseCloudMonitorRules
        {
            get
            {
                return Registry.AdvancedUseCloudMonitorRules;
            }
        }

        public BackupPolicyDictionary BackupPolicies
        {
            get
            {
                lock (_syncLock)
                {
                    return _policies;
                }
            }
        }

        public BackupSourceList BackupSources
        {
            get
            {
                lock (_syncLock)
                {
                    return _objects;
                }
            }
        }
    }
}
