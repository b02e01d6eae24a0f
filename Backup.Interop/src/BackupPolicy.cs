/*
 * Reads backup policies out of nested ByteStream containers. BackupPolicy.LoadFromByteStream reads
 * one policy container in this order: version header, identifier, name, settings override, typed
 * rules, internal-policy flags, and a sub-container of child policies. Each rule is chosen by a
 * type-name string and reads from the same stream, and each child policy is loaded recursively by
 * the same method. BackupPolicyDictionary reads a count and then that many policies, keying each
 * by its identifier. It writes to Trace and skips any policy whose load throws
 * InvalidOperationException. The lazily created collection properties let callers use a policy
 * that has not been loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Backup.Util;

namespace Backup.Interop
{
    /// <summary>
    /// A named, identified set of rules plus a settings override, which can own child policies
    /// keyed by their internal IDs.
    /// </summary>
    public class BackupPolicy
    {
        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        /// <summary>
        /// Reads one nested container from bs and throws InvalidOperationException when the
        /// container, the version or the leading fields can't be read. The field order inside the
        /// container is fixed: version, ID, name, rule count, settings override, rules, internal
        /// flag, internal ID, child count and then the child container. Rules are appended to Rules
        /// without clearing it first.
        /// </summary>
        public void LoadFromByteStream(ByteStream bs)
        {
            ByteStream parentStore;

            if (bs.ReadByteStream(out parentStore))
            {
                ushort verMajor, verMinor;
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                // Common for both the client and manager.
                ushort verTotal = (ushort)(100 * verMajor + verMinor);
                // Major and minor are folded as 100 * major + minor, so 1.0 gives 100. Only
                // exactly 100 passes; 1.1 gives 101 and is rejected.
                if (verTotal < 100 || verTotal > 100)
                    throw new InvalidOperationException("Unknown storage schema version.");
                // M=1
                if (verTotal >= 100)
                {
                    if (!parentStore.ReadInt32(out _uniqueID))
                        throw new InvalidOperationException("Unable to load identifier from ByteStream.");
                    string name;
                    if (!parentStore.ReadString(out name))
                        throw new InvalidOperationException("Unable to load name from ByteStream.");
                    Name = name;

                    int ruleCount;
                    if (!parentStore.ReadInt32(out ruleCount))
                        throw new InvalidOperationException("Unable to load rule count from ByteStream.");

                    // The settings override sits between the rule count and the rules, so it has
                    // to be read before the loop.
                    _settingsOverride = new BackupClientSettings_Override();
                    _settingsOverride.LoadFromByteStream(parentStore);

                    for (int i = 0; i < ruleCount; i++)
                    {
                        string typeName;
                        // Each rule starts with a type-name string that selects the subclass. An
                        // unrecognised name throws, which ends this whole policy load.
                        parentStore.ReadString(out typeName);
                        BackupPolicyRule brule;
                        switch (typeName)
                        {
                            case BackupPolicyRule_RegEx.CLASS_TYPE: brule = new BackupPolicyRule_RegEx(); break;
                            case BackupPolicyRule_ApplyPolicy.CLASS_TYPE: brule = new BackupPolicyRule_ApplyPolicy(); break;
                            default: throw new InvalidOperationException("Unknown backup policy rule type.");
                        }                        
                        brule.LoadFromByteStream(parentStore);
                        Rules.Add(brule);
                    }

                    bool internalPolicy;
                    parentStore.ReadBool(out internalPolicy);
                    InternalPolicy = internalPolicy;
                    int internalID;
                    parentStore.ReadInt32(out internalID);
                    // A policy that isn't marked internal gets -1 as its internal ID, whatever
                    // value was stored.
                    InternalPolicyID = InternalPolicy ? internalID : -1;

                    int brc;
                    parentStore.ReadInt32(out brc);
                    ByteStream bsBSPD;
                    // The child policies live in their own nested container after the count. Each
                    // entry is an ID followed by a full policy container.
                    parentStore.ReadByteStream(out bsBSPD);

                    _backupServerPolicies = new BackupPolicyDictionary();
                    for (int i = 0; i < brc; i++)
                    {
                        int pid;
                        if (!bsBSPD.ReadInt32(out pid))
                            throw new InvalidOperationException("Unable to load internal child policy ID from ByteStream.");
                        BackupPolicy bchild = new BackupPolicy();
                        // Recursive load: the child reads its own container, rules and possibly
                        // its own children from bsBSPD. The stored pid then overrides the child's
                        // internal flag and ID and becomes its dictionary key. A repeated pid
                        // makes Dictionary.Add throw ArgumentException.
                        bchild.LoadFromByteStream(bsBSPD);
                        bchild.InternalPolicy = true;
                        bchild.InternalPolicyID = pid;
                        _backupServerPolicies.Add(bchild.InternalPolicyID, bchild);
                    }
                }
            }
            else
                throw new InvalidOperationException("Unable to load storage ByteStream.");
        }

        /// <summary>
        /// Returns -1 until LoadFromByteStream has read an identifier.
        /// </summary>
        public int Key
        {
            get { return _uniqueID; }
        }

        private int _uniqueID = -1;

        public string Name
        { get; set; }
        private BackupClientSettings_Override _settingsOverride;
        /// <summary>
        /// Created on first access when no load has set it, so callers never see null.
        /// </summary>
        public BackupClientSettings_Override SettingsOverride
        { get { if (_settingsOverride == null) _settingsOverride = new BackupClientSettings_Override(); return _settingsOverride; } }
        private BackupPolicyRuleList _rulesList;
        /// <summary>
        /// Created on first access; the loader also adds to it through this property.
        /// </summary>
        public BackupPolicyRuleList Rules
        { get { if (_rulesList == null) _rulesList = new BackupPolicyRuleList(); return _rulesList; } }

        public bool InternalPolicy
        { get; set; }
        public int InternalPolicyID
        { get; set; }

        /// <summary>Indexed by InternalPolicyID</summary>
        private BackupPolicyDictionary _backupServerPolicies;
        /// <summary>
        /// Created on first access when the policy was never loaded.
        /// </summary>
        public BackupPolicyDictionary BackupServerPolicies
        { get { if (_backupServerPolicies == null) _backupServerPolicies = new BackupPolicyDictionary(); return _backupServerPolicies; } }



        public bool Evaluate(string rootFolder, string pathName)
        {
            bool isIncluded = true;
            foreach (BackupPolicyRule brule in Rules)
            {
            }
            return isIncluded;
        }
    }

    /// <summary>
    /// Serializable, with the protected SerializationInfo constructor, so that base Dictionary
    /// serialization can rebuild this derived type.
    /// </summary>
    [Serializable]
    public class BackupPolicyDictionary
        : Dictionary<int, BackupPolicy>
    {
        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(BackupPolicyDictionary));

        protected BackupPolicyDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context) { }

        public BackupPolicyDictionary() : base() { }

        /// <summary>
        /// Reads one container holding a version, then an Int32 count and that many policy
        /// containers. Only major version 1 is loaded and the minor version is ignored. Any other
        /// major, or a container that can't be read, leaves the dictionary unchanged without an
        /// exception.
        /// </summary>
        public virtual void LoadFromByteStream(ByteStream bs)
        {
            _logger.Debug("Loading byte stream");
            // Holder for common data
            ByteStream parentStore;
            if (bs.ReadByteStream(out parentStore))
            {
                ushort verMajor, verMinor;
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                // Common for both the client and manager.
                if (verMajor == 1)
                {
                    int arrayCount;
                    parentStore.ReadInt32(out arrayCount);
                    for (int i = 0; i < arrayCount; i++)
                    {
                        try
                        {
                            BackupPolicy item = new BackupPolicy();
                            item.LoadFromByteStream(parentStore);
                            // Policies are keyed by Key. A repeated key throws ArgumentException,
                            // which the catch below does not handle.
                            this.Add(item.Key, item);
                        }
                        catch (InvalidOperationException ex)
                        {
                            // A policy that fails with InvalidOperationException is written to
                            // Trace and left out, and the loop goes on to the next count.
                            Trace.WriteLine(ex.Message);
                        }
                    }
                }
            }
            _logger.Debug("Loading byte stream complete");
        }
    }
}
