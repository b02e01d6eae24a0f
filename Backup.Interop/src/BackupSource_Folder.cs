/*
 * Loads a folder backup source. After the base source container, its own container holds the
 * folder name, root name, policy ID, the client's settings override and a nested container of
 * per-server overrides. The per-server part always reads exactly three overrides in sequence, one
 * per slot. If the container can't be read or its major version isn't 1, the method returns
 * without reading and the fields keep their earlier values.
 */
using System;
using System.Collections.Generic;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupSource_Folder
        : BackupSource
    {
        public const string CLASS_TYPE = "BackupObjDir";

        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;
        /// <summary>
        /// The fixed number of per-server override slots; both the loader and
        /// ServerSettingsOverride size their arrays by it.
        /// </summary>
        const int EFS_CLIENT_STORE_NUM_SERVER_SLOTS = 3;

        public override string TYPE {
            get { return CLASS_TYPE; }
        }

        /// <summary>
        /// Stays -1 until a load reads the policy identifier.
        /// </summary>
        private int _policyID = -1;
        private BackupClientSettings_Override _settingsOverride;
        private BackupClientSettings_Override[] _serverSettingsOverride;
        
        public override void LoadFromByteStream(ByteStream bs)
        {
            base.LoadFromByteStream(bs);
            ByteStream parentStore;

            if (bs.ReadByteStream(out parentStore))
            {
                ushort verMajor, verMinor;
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                // Common for both the client and manager.
                if (verMajor == 1)
                {
                    string folderName;
                    if (!parentStore.ReadString(out folderName))
                        throw new InvalidOperationException("Unable to load folder name from ByteStream.");
                    FolderName = folderName;

                    string rootName;
                    if (!parentStore.ReadString(out rootName))
                        throw new InvalidOperationException("Unable to load backup root name from ByteStream.");
                    RootName = rootName;
                    
                    if (!parentStore.ReadInt32(out _policyID))
                        throw new InvalidOperationException("Unable to load policy identifier from ByteStream.");

                    // Load the settings for the local client
                    _settingsOverride = new BackupClientSettings_Override();
                    // The client override is read straight from parentStore, so in the data it
                    // must sit between the policy ID and the server container.
                    _settingsOverride.LoadFromByteStream(parentStore);

                    // Load the per-server settings for the local client
                    ByteStream sos;
                    if (!parentStore.ReadByteStream(out sos))
                        throw new InvalidOperationException("Unable to load server settings from ByteStream.");
                    _serverSettingsOverride = new BackupClientSettings_Override[EFS_CLIENT_STORE_NUM_SERVER_SLOTS];
                    for (int i = 0; i < EFS_CLIENT_STORE_NUM_SERVER_SLOTS; i++)
                    {
                        _serverSettingsOverride[i] = new BackupClientSettings_Override();
                        // Each slot reads the next override from sos in order, so slot 0 takes the
                        // first one in the container.
                        _serverSettingsOverride[i].LoadFromByteStream(sos);
                    }
                }
            }
        }

        public string FolderName
        { get; set; }
        public string RootName
        { get; set; }
        /// <summary>
        /// Converting the int to int? always yields a value, so this returns _policyID unchanged,
        /// which is -1 before a load.
        /// </summary>
        public int PolicyKey
        { get { int? key = _policyID; return key.GetValueOrDefault(); } }
        public BackupClientSettings_Override SettingsOverride
        { get { if (_settingsOverride == null) _settingsOverride = new BackupClientSettings_Override(); return _settingsOverride; } }
        /// <summary>
        /// Created on demand with three slots whose elements stay null until LoadFromByteStream
        /// fills them.
        /// </summary>
        public BackupClientSettings_Override[] ServerSettingsOverride
        { get { if (_serverSettingsOverride == null) _serverSettingsOverride = new BackupClientSettings_Override[EFS_CLIENT_STORE_NUM_SERVER_SLOTS]; return _serverSettingsOverride; } }
    }
}
