/*
 * Decodes the common header of a backup source from a ByteStream and derives display properties by
 * switching on the runtime type tag. LoadFromByteStream reads one nested block holding a
 * major/minor version, the source's identifier and, from version 1.1, a map of disabled
 * destinations; derived loaders call it first and then read their own block. Name, Folder, Recurse
 * and PolicyKey compare TYPE, which subclasses override with their own constant, against known
 * subclass tags and cast to fetch the value. Destination status is kept in a dictionary holding
 * all three StorageIndex keys, created lazily when no map was loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backup.Util;

namespace Backup.Interop
{
    public abstract class BackupSource
    {
        /// <summary>
        /// The numeric values 0 to 2 are the keys used in the stored disabled map, so reordering
        /// these members changes how stored data is read.
        /// </summary>
        public enum StorageIndex
        {
            CloudServer = 0,
            LocalServer,
            FileSystem,
        }

        public enum StorageStatus
        {
            Disabled = 0,
            Enabled = 1,
        }

        /// <summary>
        /// This is the tag TYPE returns here, and it matches none of the cases in the switches
        /// below, so a subclass that keeps this TYPE gets the default values.
        /// </summary>
        public const string CLASS_TYPE = "BackupObjFileSystem";
        public const ushort STORAGE_VERSION = 1;
        public const ushort STORAGE_VERSION_MINOR = 1;

        public virtual string TYPE
        {
            get
            {
                return CLASS_TYPE;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException on any missing or unreadable piece, so a caller gets a
        /// fully read header or an exception. A value stored before the failure, such as the
        /// identifier, is kept.
        /// </summary>
        public virtual void LoadFromByteStream(ByteStream bs)
        {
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

                // Combines the versions as 100 × major + minor: 1.0 gives 100 and 1.1 gives 101,
                // the only accepted values, while 2.0 (200) or 0.5 (5) throws.
                ushort versionValue = (ushort)((100 * storageVersion) + storageVersionMinor);
                if (versionValue < 100 || versionValue > 101)
                {
                    throw new InvalidOperationException("Unknown storage schema version.");
                }


                if (versionValue >= 100)
                {
                    // The identifier is read straight into the field, so a later failure in this
                    // method still leaves it set.
                    if (!objectStream.ReadInt32(out _uniqueID))
                    {
                        throw new InvalidOperationException("Unable to load identifier from ByteStream.");
                    }

                    if (versionValue >= 101)
                    {
                        // Only version 1.1 carries this map. For 1.0 the status dictionary stays
                        // null, and the StorageStatusDictionary getter later fills it with all
                        // destinations enabled.
                        Dictionary<string, string> disabledDictionary;
                        if (!objectStream.ReadStringDictionary(out disabledDictionary))
                        {
                            throw new InvalidOperationException("Unable to load disabled dictionary from ByteStream.");
                        }

                        // Starts with all three destinations enabled, so keys absent from the
                        // stored map, or mapped to "0", stay enabled, and the indexer in
                        // DestinationEnabled always finds its key.
                        _storageStatusDictionary = new Dictionary<StorageIndex, StorageStatus>
                            {
                                { StorageIndex.CloudServer, StorageStatus.Enabled },
                                { StorageIndex.LocalServer, StorageStatus.Enabled },
                                { StorageIndex.FileSystem, StorageStatus.Enabled },
                            };

                        foreach (KeyValuePair<string, string> entry in disabledDictionary)
                        {
                            // A value other than "0" marks the destination as disabled
                            if (string.CompareOrdinal(entry.Value, "0") != 0)
                            {
                                // Convert.ToInt32 throws FormatException for a non-numeric key,
                                // and the range test then rejects anything but 0, 1 or 2. Example:
                                // entry "2" → "1" disables FileSystem, while "2" → "0" is skipped
                                // without parsing its key.
                                int keyValue = Convert.ToInt32(entry.Key);
                                if (keyValue < 0 || keyValue > 2)
                                {
                                    throw new InvalidOperationException("Disable dictionary contains an unknown key value");
                                }

                                _storageStatusDictionary[(StorageIndex) keyValue] = StorageStatus.Disabled;
                            }
                        }

                    }
                }
            }
            else
            {
                throw new InvalidOperationException("Unable to load storage ByteStream.");
            }
        }

        /// <summary>
        /// Returns the subclass's FolderName for file, folder and replicated-folder tags, the fixed
        /// text "System State" for system state, and an empty string for any other tag.
        /// </summary>
        public string Name
        {
            get
            {
                string name = "";
                switch (TYPE)
                {
                    case BackupSource_Files.CLASS_TYPE:
                        name = ((BackupSource_Files)this).FolderName;
                        break;
                    case BackupSource_Folder.CLASS_TYPE:
                        name = ((BackupSource_Folder)this).FolderName;
                        break;
                    case BackupSource_ReplicatedFolder.CLASS_TYPE:
                        name = ((BackupSource_ReplicatedFolder)this).FolderName;
                        break;
                    case BackupSource_SystemState.CLASS_TYPE:
                        name = "System State";
                        break;
                }
                return name;
            }
        }

        /// <summary>
        /// Stays -1 until a header has been loaded.
        /// </summary>
        public int Key
        {
            get
            {
                return _uniqueID;
            }
        }

        /// <summary>
        /// Works like Name but yields RootName; system state and unknown tags give an empty string.
        /// </summary>
        public string Folder
        {
            get
            {
                string root = "";
                switch (TYPE)
                {
                    case BackupSource_Files.CLASS_TYPE:
                        root = ((BackupSource_Files)this).RootName;
                        break;
                    case BackupSource_Folder.CLASS_TYPE:
                        root = ((BackupSource_Folder)this).RootName;
                        break;
                    case BackupSource_ReplicatedFolder.CLASS_TYPE:
                        root = ((BackupSource_ReplicatedFolder)this).RootName;
                        break;
                    case BackupSource_SystemState.CLASS_TYPE:
                        root = "";
                        break;
                }
                return root;
            }
        }

        /// <summary>
        /// True only for the folder and replicated-folder tags; every other tag, known or not,
        /// yields false.
        /// </summary>
        public bool Recurse
        {
            get
            {
                bool recurse = false;
                switch (TYPE)
                {
                    case BackupSource_Folder.CLASS_TYPE:
                        recurse = true;
                        break;
                    case BackupSource_ReplicatedFolder.CLASS_TYPE:
                        recurse = true;
                        break;
                    case BackupSource_Files.CLASS_TYPE:
                        recurse = false;
                        break;
                    case BackupSource_SystemState.CLASS_TYPE:
                        recurse = false;
                        break;
                }
                return recurse;
            }
        }

        /// <summary>
        /// Returns -1 for file-list sources and for any unknown tag. The folder, replicated-folder
        /// and system-state cases take the value from the subclass after a cast.
        /// </summary>
        public int PolicyKey
        {
            get
            {
                int policyKey = -1;
                switch (TYPE)
                {
                    case BackupSource_Folder.CLASS_TYPE:
                        policyKey = ((BackupSource_Folder) this).PolicyKey;
                        break;
                    case BackupSource_ReplicatedFolder.CLASS_TYPE:
                        policyKey = ((BackupSource_ReplicatedFolder)this).PolicyKey;
                        break;
                    case BackupSource_SystemState.CLASS_TYPE:
                        policyKey = ((BackupSource_SystemState)this).PolicyKey;
                        break;
                    case BackupSource_Files.CLASS_TYPE:
                        break;
                }
                return policyKey;
            }
        }

        /// <summary>
        /// Built lazily with all three destinations enabled when nothing was loaded, so callers
        /// always see three entries. The same instance is returned on each call, so changes made
        /// through it persist.
        /// </summary>
        public Dictionary<StorageIndex, StorageStatus> StorageStatusDictionary
        {
            get
            {
                if (_storageStatusDictionary == null)
                {
                    _storageStatusDictionary = new Dictionary<StorageIndex, StorageStatus>
                            {
                                { StorageIndex.CloudServer, StorageStatus.Enabled },
                                { StorageIndex.LocalServer, StorageStatus.Enabled },
                                { StorageIndex.FileSystem, StorageStatus.Enabled },
                            };
                }
                return _storageStatusDictionary;
            }
        }

        /// <summary>
        /// Every defined StorageIndex is present, so this returns true or false without throwing; a
        /// value cast from outside 0 to 2 throws KeyNotFoundException.
        /// </summary>
        public bool DestinationEnabled(StorageIndex index)
        {
            return StorageStatusDictionary[index] == StorageStatus.Enabled;
        }

        private int _uniqueID = -1;
        private Dictionary<StorageIndex, StorageStatus> _storageStatusDictionary;

    }
}
