/*
 * Base type for client backup settings loaded from a ByteStream. It reports a fixed type tag, and
 * its loader reads nothing, so any reading of data is left to overriding classes.
 */
using Backup.Util;

namespace Backup.Interop
{
    public abstract class BackupClientSettings
    {
        public const string CLASS_TYPE = "eFSClientBackupSettings";
        public const ushort STORAGE_VERSION = 0;
        public const ushort STORAGE_VERSION_MINOR = 0;

        public virtual string TYPE
        {
            get
            {
                return CLASS_TYPE;
            }
        }

        public virtual void LoadFromByteStream(ByteStream bs)
        {
            // Do nothing for this base class
        }
    }
}
