/*
 * Computes SHA-256 digests of raw bytes, and of strings encoded as UTF-8 and returned as lowercase
 * hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace Backup.Util
{
    public class Hash
    {
        public static string SHA256Hash(string input)
        {
            var bytes = Hash.SHA256Hash(Encoding.UTF8.GetBytes(input));

            // Two hex digits per byte, so a 32-byte digest yields 64 characters.
            var hash = new StringBuilder(2 * bytes.Length);
            foreach (var by in bytes)
                hash.AppendFormat("{0:x2}", by);

            return hash.ToString();
        }

        public static byte[] SHA256Hash(byte[] input)
        {
            // A new SHA256 instance is created on each call and disposed after it.
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(input);
            }
        }
    }
}
