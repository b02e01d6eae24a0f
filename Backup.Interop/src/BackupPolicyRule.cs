/*
 * Defines the common base for policy rules, a list type for them, and a rule priority made of a
 * sequence of integers. Each rule subclass first lets BackupPolicyRule.LoadFromByteStream read the
 * shared container of flags. It then reads its own container from the same outer stream, so the
 * base container always comes first in the data. BackupPolicyRulePriority values are built with +
 * and ordered number by number.
 */
using System;
using System.Collections.Generic;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupPolicyRule
    {
        /// <summary>
        /// Subclasses declare their own CLASS_TYPE and override TYPE. The policy loader matches the
        /// stored type name against those subclass constants.
        /// </summary>
        public const string CLASS_TYPE = "BackupRuleBase";

        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 0;

        public virtual string TYPE {
            get { return CLASS_TYPE; }
        }

        /// <summary>
        /// Reads a nested container with a version and two flags. The major version must be 1,
        /// otherwise this throws; the minor value is read but not checked. Each flag is optional:
        /// when the container ends before it, the flag is set to false instead of throwing.
        /// </summary>
        public virtual void LoadFromByteStream(ByteStream bs)
        {
            ByteStream parentStore;

            if (bs.ReadByteStream(out parentStore))
            {
                ushort verMajor, verMinor;
                if (!parentStore.ReadUInt16(out verMajor) || !parentStore.ReadUInt16(out verMinor))
                    throw new InvalidOperationException("Unable to load storage version from ByteStream.");

                // Common for both the client and manager.
                if (verMajor == 1)
                {
                    bool noAllowRuleOverride;
                    if (parentStore.ReadBool(out noAllowRuleOverride))
                        NoAllowRuleOverride = noAllowRuleOverride;
                    else
                        NoAllowRuleOverride = false;

                    bool systemSpecialRule;
                    if (parentStore.ReadBool(out systemSpecialRule))
                        SystemSpecialRule = systemSpecialRule;
                    else SystemSpecialRule = false;
                    
                }
                else
                    throw new InvalidOperationException("Unknown storage schema version.");
            }
            else
                throw new InvalidOperationException("Unable to load storage ByteStream.");
        }

        public bool NoAllowRuleOverride { get; set; }

        public bool SystemSpecialRule { get; set; }
    }

    public class BackupPolicyRuleList
        : List<BackupPolicyRule>
    {
        public BackupPolicyRuleList() : base() { }
    }

    /// <summary>
    /// An ordered key made of integers, compared element by element much like a dotted version
    /// number.
    /// </summary>
    class BackupPolicyRulePriority
    {
        List<int> _numbers;

        internal BackupPolicyRulePriority()
        {
            _numbers = new List<int>();
        }

        /// <summary>
        /// Starts with a single number, e.g. new BackupPolicyRulePriority(3) holds [3].
        /// </summary>
        internal BackupPolicyRulePriority(int x)
        {
            _numbers = new List<int>();
            _numbers.Add(x);
        }

        /// <summary>
        /// Returns a new priority with o2 appended, e.g. [3] + 5 gives [3, 5]. The operand o1 keeps
        /// its own sequence.
        /// </summary>
        public static BackupPolicyRulePriority operator +(BackupPolicyRulePriority o1, int o2)
        {
            BackupPolicyRulePriority o3 = new BackupPolicyRulePriority();
            o3._numbers.AddRange(o1._numbers);
            o3._numbers.Add(o2); ;
            return o3;
        }

        /// <summary>
        /// Concatenates both sequences into a new instance, e.g. [1, 2] + [4] gives [1, 2, 4].
        /// </summary>
        public static BackupPolicyRulePriority operator +(BackupPolicyRulePriority o1, BackupPolicyRulePriority o2)
        {
            BackupPolicyRulePriority o3 = new BackupPolicyRulePriority();
            o3._numbers.AddRange(o1._numbers);
            o3._numbers.AddRange(o2._numbers);
            return o3;
        }

        /// <summary>
        /// Lexicographic comparison: the first position that differs decides, so [1, 9] &lt; [2,
        /// 0]. When one sequence is a prefix of the other, the shorter sorts first, so [1, 2] &lt;
        /// [1, 2, 0]. Equal length and equal contents give 0.
        /// </summary>
        static int Compare(BackupPolicyRulePriority o1, BackupPolicyRulePriority o2)
        {
            // Break out early if a match is found in the middle of the AppPriority
            for (int i = 0; i < o1._numbers.Count && i < o2._numbers.Count; i++)
            {
                if (o1._numbers[i] < o2._numbers[i])
                    return -1;
                if (o1._numbers[i] > o2._numbers[i])
                    return 1;
            }
            // Arrays are similar to the point where one is out of entries.
            if (o1._numbers.Count < o2._numbers.Count)
                return -1;
            if (o2._numbers.Count < o1._numbers.Count)
                return 1;
            return 0;
        }

        public static bool operator <(BackupPolicyRulePriority left, BackupPolicyRulePriority right)
        { return Compare(left, right) < 0; }

        public static bool operator >(BackupPolicyRulePriority left, BackupPolicyRulePriority right)
        { return Compare(left, right) > 0; }

        public static bool operator <=(BackupPolicyRulePriority left, BackupPolicyRulePriority right)
        { return Compare(left, right) <= 0; }

        public static bool operator >=(BackupPolicyRulePriority left, BackupPolicyRulePriority right)
        { return Compare(left, right) >= 0; }

        /// <summary>
        /// Equality is by contents through Compare, not by reference.
        /// </summary>
        public static bool operator ==(BackupPolicyRulePriority left, BackupPolicyRulePriority right)
        { return Compare(left, right) == 0; }

        public static bool operator !=(BackupPolicyRulePriority left, BackupPolicyRulePriority right)
        { return Compare(left, right) != 0; }

        /// <summary>
        /// Against another BackupPolicyRulePriority, equality means the same sequence. Against any
        /// other object, or null, it falls back to object.Equals reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            BackupPolicyRulePriority rightOp = obj as BackupPolicyRulePriority;
            if (obj != null && obj.GetType() == this.GetType())
            {
                return (this == rightOp);
            }
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// Built only from the numbers and their positions, so two priorities with the same
        /// sequence get the same hash code, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            int index = 0;
            foreach (int number in _numbers)
            {
                hashCode += number * 10 ^ (index);
                index++;
            }
            return hashCode;
        }
    }
}
