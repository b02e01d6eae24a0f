/*
 * Holds two encoded key strings, the properties that decode them character by character, and a
 * hash iteration count.
 */
using System;

namespace Backup.Interop
{
    public class Constants
    {
        public const string EFS_CAESAR_STRINGS = "h6sr,x715Ci8%5.x$c2p/j}!HZA(@";
        public static string StringTableKey
        {
            get {
                string key = "";
                foreach (char c in EFS_CAESAR_STRINGS)
                {
                    // Each character code is shifted up by 57 modulo 96 and then raised by 32, so
                    // every output character lies between codes 32 and 127. The license key uses
                    // the same rule with 51.
                    key += Convert.ToChar((((Convert.ToInt16(c)) + 57) % 96) + 32);
                }
                return key;
            }
        }


        public const string EFS_CAESAR_LICENSES = "5_C|TG`&8YO5p>1BA7\"I; apu^;r9^";
        public static string LicenseTableKey
        {
            get {
                string key = "";
                foreach (char c in EFS_CAESAR_LICENSES)
                {
                    key += Convert.ToChar((((Convert.ToInt16(c)) + 51) % 96) + 32);
                }
                return key;
            }
        }

        public const int EFS_HASH_ITERATIONS = 1000;

    }
}
