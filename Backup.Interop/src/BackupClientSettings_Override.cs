/*
 * Defines two settings types that extend BackupClientSettings. Each names itself through TYPE and
 * reads its stored form after the base class has read its own fields. The override type reads a
 * nested stream that holds a major and minor version and, for major version 1, a string
 * dictionary; any other layout throws InvalidOperationException. The client type adds nothing to
 * the base load.
 */
using System;
using System.Collections.Generic;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupClientSettings_Override : BackupClientSettings
    {
        public const string CLASS_TYPE = "eFSClientBackupSettingsOverride";

        public override string TYPE
        { get { return CLASS_TYPE; } }

        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        private Dictionary<string, string> _overrideDictionary;

        public override void LoadFromByteStream(ByteStream bs)
        {
            // The base fields come first in the stream, so this call must run before the nested
            // stream is read.
            base.LoadFromByteStream(bs);
            ByteStream parentStore;

            if (bs.ReadByteStream(out parentStore))
            {
                ushort verMajor, verMinor;
                // The minor version is read but never checked, so any minor value under major 1
                // loads the same way.
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                // Common
                if (verMajor == 1)
                {
                    if (!parentStore.ReadStringDictionary(out _overrideDictionary))
                        throw new InvalidOperationException("Unable to load override list dictionary from ByteStream.");
                }
                else
                    throw new InvalidOperationException("Unknown storage schema version.");
            }
            else
                throw new InvalidOperationException("Unable to load storage ByteStream.");
        }

        public Dictionary<string, string> OverrideDictionary
        { get { if (_overrideDictionary == null) _overrideDictionary = new Dictionary<string, string>(); return _overrideDictionary; } }
    }

    internal class BackupClientSettings_Client : BackupClientSettings
    {
        public const string CLASS_TYPE = "eFSClientBackupSettingsClient";

        public override string TYPE
        { get { return CLASS_TYPE; } }

        public const UInt16 STORAGE_VERSION = 0;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        public override void LoadFromByteStream(ByteStream bs)
        {
            base.LoadFromByteStream(bs);
        }
    }
}
