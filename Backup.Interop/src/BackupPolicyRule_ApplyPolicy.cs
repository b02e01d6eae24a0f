/*
 * Loads a rule that applies another policy identified by ID. The base rule container is read
 * first. This rule's own container follows, with an exact 1.0 version, the policy ID, an invert
 * flag, an integer type and an optional flag that defaults to false. If the second container can't
 * be read, the method returns without an exception and the properties keep their defaults.
 */
using System;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupPolicyRule_ApplyPolicy
        : BackupPolicyRule
    {
        private const int POLICY_ID_PARENT_POLICY = -2;

        public const string CLASS_TYPE = "BackupRuleApplyPolicy";

        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        public override string TYPE {
            get { return CLASS_TYPE; }
        }

        public override void LoadFromByteStream(ByteStream bs)
        {
            base.LoadFromByteStream(bs);
            ByteStream parentStore;

            if (bs.ReadByteStream(out parentStore))
            {
                ushort verMajor, verMinor;
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                ushort verTotal = (ushort)(100 * verMajor + verMinor);
                // The version is folded as 100 * major + minor, and only 1.0 (100) is accepted.
                if (verTotal < 100 || verTotal > 100)
                    throw new InvalidOperationException("Unknown storage schema version.");
                if (verTotal >= 100)
                {
                    int policyID;
                    if (!parentStore.ReadInt32(out policyID))
                        throw new InvalidOperationException("Unable to load PolicyID value from ByteStream.");
                    PolicyID = policyID;

                    bool invertFlag;
                    if (!parentStore.ReadBool(out invertFlag))
                        throw new InvalidOperationException("Unable to load Invert value from ByteStream.");
                    Invert = invertFlag;

                    int type;
                    if (!parentStore.ReadInt32(out type))
                        throw new InvalidOperationException("Unable to load Type value from ByteStream.");
                    Type = type;
                    
                    // invertFlag is reused here as scratch. A stream that ends before this field
                    // leaves ForceDisableIgnoreCatchAllRules false.
                    if (parentStore.ReadBool(out invertFlag))
                        ForceDisableIgnoreCatchAllRules = invertFlag;
                    else 
                        ForceDisableIgnoreCatchAllRules = false;
                }
            }
        }

        public int PolicyID
        { get; set; }

        public bool Invert
        { get; set; }

        public int Type { get; set; }

        public bool ForceDisableIgnoreCatchAllRules
        { get; set; }
    }
}
