/*
 * Loads a list of backup sources of several kinds from one container holding a version and an
 * array of per-source streams. Each entry begins with a type-name string that picks the
 * BackupSource subclass, and that subclass then reads the rest of the entry. An entry that fails
 * with InvalidOperationException, including one with an unknown type name, is written to Trace and
 * skipped while the other entries still load.
 */
using System;
using System.Collections.Generic;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupSourceList
        : List<BackupSource>
    {
        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        public virtual void LoadFromByteStream(ByteStream bs)
        {
            ByteStream parentStore;

            // If the outer container can't be read, the method returns without adding anything and
            // without an exception.
            if (bs.ReadByteStream(out parentStore))
            {
                // Only major version 1 is read and the minor is ignored. Any other major throws
                // after the header.
                ushort verMajor, verMinor;
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                // Common for both the client and manager.
                if (verMajor == 1)
                {
                    List<ByteStream> streams;
                    if (!parentStore.ReadByteStreamArray(out streams))
                        throw new InvalidOperationException("Unable to load identifier from ByteStream.");

                    foreach (ByteStream item in streams)
                    {
                        // Each entry is read from its own stream in the array, so a failure inside
                        // one entry can't shift where the next entry starts.
                        ByteStream itemStore = new ByteStream(item);
                        try
                        {
                            string typeName;
                            itemStore.ReadString(out typeName);
                            BackupSource source;
                            switch (typeName)
                            {
                                case BackupSource_Files.CLASS_TYPE: source = new BackupSource_Files(); break;
                                case BackupSource_Folder.CLASS_TYPE: source = new BackupSource_Folder(); break;
                                case BackupSource_SystemState.CLASS_TYPE: source = new BackupSource_SystemState();  break;
                                case BackupSource_ReplicatedFolder.CLASS_TYPE: source = new BackupSource_ReplicatedFolder(); break;
                                default: throw new InvalidOperationException("Unknown backup source object type.");
                            }
                            source.LoadFromByteStream(itemStore);
                            this.Add(source);
                        }
                        catch (InvalidOperationException ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex.Message);
                        }
                    }
                }
                else
                    throw new InvalidOperationException("Unable to load storage ByteStream.");
            }
        }
    }
}
