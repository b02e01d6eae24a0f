/*
 * Validates a password for key generation: a password under five characters returns false;
 * otherwise, when no salt is given, a local salt is built from the password's characters in
 * reverse and true is returned. Convert.ToByte throws OverflowException for characters above code
 * 255.
 */
using System;
using System.Linq;

namespace Backup.Interop.Crypto
{
    public class AES_2x256Key
    {
        public bool GenerateFromPassword(string pass, byte[] salt, int interations)
        {
            if (pass.Length < 5)
            {
                return false;
            }

            if (salt == null  || salt.Length == 0)
            {
                salt = new byte[pass.Length];
                int index = 0;
                foreach (char c in pass.Reverse())
                {
                    salt[index] = Convert.ToByte(c);
                    index++;
                }
            }

            return true;
        }
    }
}
