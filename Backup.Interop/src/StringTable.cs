using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Backup.Interop
{
    /// <summary>
    /// A serializable string map. Only the deserialization constructor exists here, so instances
    /// come from derived types or from deserialization.
    /// </summary>
    [Serializable]
    public class StringTable : Dictionary<string, string>
    {
        // Constructor is protected -- overriding class should define a public constructor.
        protected StringTable(SerializationInfo info, StreamingContext context) : base(info, context)
        {}
    }
}
