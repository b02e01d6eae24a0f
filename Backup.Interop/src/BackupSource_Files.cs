/*
 * Loads a source made of an explicit file list. After the shared header, it reads its own nested
 * block holding a version, a folder name, a root name, a file dictionary and a settings override.
 * File keys are lowercased on load. The dictionary and override getters create empty objects when
 * nothing was loaded, so neither returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupSource_Files : BackupSource
    {
        public const string CLASS_TYPE = "BackupObjFiles";
        public const ushort STORAGE_VERSION = 1;
        public const ushort STORAGE_VERSION_MINOR = 0;

        public override string TYPE
        {
            get
            {
                return CLASS_TYPE;
            }
        }

        /// <summary>
        /// The stream holds the base header block first and this class's block after it, so the
        /// base call has to run before the read below.
        /// </summary>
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

                // Sanity check the major version number.
                if (storageVersion == STORAGE_VERSION)
                {
                    // This is reached only for major version 1; the minor value is read and may be
                    // any number.
                    string folderName;
                    if (!objectStream.ReadString(out folderName))
                    {
                        throw new InvalidOperationException("Unable to load folder name from ByteStream.");
                    }
                    FolderName = folderName;

                    string rootName;
                    if (!objectStream.ReadString(out rootName))
                    {
                        throw new InvalidOperationException("Unable to load backup root name from ByteStream.");
                    }
                    RootName = rootName;

                    Dictionary<string, string> dictionary;
                    if (!objectStream.ReadStringDictionary(out dictionary))
                    {
                        throw new InvalidOperationException("Unable to load file list dictionary from ByteStream.");
                    }
                    // A fresh dictionary replaces any earlier one, so loading twice keeps only the
                    // second list.
                    _fileDictionary = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> entry in dictionary)
                    {
                        // Keys are lowercased before Add, so two stored keys that differ only by
                        // case, such as "A.txt" and "a.txt", make Add throw ArgumentException.
                        this._fileDictionary.Add(entry.Key.ToLower(), entry.Value);
                    }

                    // Load settings override
                    _settingsOverride = new BackupClientSettings_Override();
                    // The override reads its data from this class's nested block, immediately
                    // after the file dictionary, so this call has to stay last.
                    _settingsOverride.LoadFromByteStream(objectStream);
                }
                else
                {
                    throw new InvalidOperationException("Unknown storage schema version.");
                }
            }
            else
            {
                throw new InvalidOperationException("Unable to load storage ByteStream.");
            }
        }

        public string FolderName { get; set; }
        public string RootName { get; set; }

        /// <summary>
        /// Never returns null: an unloaded source gets an empty dictionary that is kept for later
        /// calls.
        /// </summary>
        public Dictionary<string, string> FileDictionary
        {
            get
            {
                if (_fileDictionary == null)
                {
                    _fileDictionary = new Dictionary<string, string>();
                }
                return _fileDictionary;
            }
        }

        /// <summary>
        /// Likewise never null; an override created here holds whatever its constructor sets.
        /// </summary>
        public BackupClientSettings_Override SettingsOverride
        {
            get
            {
                if (_settingsOverride == null)
                {
                    _settingsOverride = new BackupClientSettings_Override();
                }
                return _settingsOverride;
            }
        }

        private Dictionary<string, string> _fileDictionary;
        private BackupClientSettings_Override _settingsOverride;
    }
}
