/*
 * Holds one settable stream; the property reads and writes the protected field, which subclasses
 * can also use directly.
 */
using System.IO;

namespace bradero.Zenbevel.Agent
{
    public class Configuration
    {
        protected Stream stream;
        
        public Stream Stream
        {
            get { return stream; }
            set { stream = value; }
        }
    }
}
