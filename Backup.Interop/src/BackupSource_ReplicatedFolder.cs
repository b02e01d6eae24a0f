/*
 * Marks a source as a replicated folder. Loading runs the inherited folder loader first, then
 * reads this class's nested block and its major/minor version pair, throwing
 * InvalidOperationException if either number can't be read. No other fields come from that block,
 * and when no nested block can be read the method returns without error.
 */
using System;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupSource_ReplicatedFolder : BackupSource_Folder
    {
        public const string CLASS_TYPE = "BackupObjDirReplicated";
        public const ushort STORAGE_VERSION = 1;
        public const ushort STORAGE_VERSION_MINOR = 0;

        public override string TYPE
        {
            get
            {
                return CLASS_TYPE;
            }
        }

        public override void LoadFromByteStream(ByteStream bs)
        {
            // Pass to base class for common processing
            base.LoadFromByteStream(bs);

            ByteStream objectStream;
            if (bs.ReadByteStream(out objectStream))
            {
                ushort storageVersion = 0;
                ushort storageVersionMinor = 0;
                // Load the major and minor versions from the stream
                if (!objectStream.ReadUInt16(out storageVersion) || !objectStream.ReadUInt16(out storageVersionMinor))
                {
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");
                }


            }
        }
    }
}
