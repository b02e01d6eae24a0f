/*
 * Builds test input byte by byte: each call appends to one list and returns the builder, so a
 * chain of calls lays out bytes in the order it reads. Numbers are reversed from BitConverter's
 * output, which gives big-endian on a little-endian host. Strings and nested blocks carry a 32-bit
 * length prefix. The static builders combine these into backup source lists, policy dictionaries
 * and image file headers. Image alone keeps BitConverter's order and writes straight to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Writes ByteStream's format (big-endian numbers, length-prefixed strings and nested streams)
    /// and the image header that ImageReader reads.
    /// </summary>
    class Bytes
    {
        readonly List<byte> bytes = new List<byte>();

        public byte[] ToArray() { return bytes.ToArray(); }
        public Bytes Raw(params byte[] b) { bytes.AddRange(b); return this; }
        /// <summary>
        /// Example: 1 comes out as 00 00 00 01 on a little-endian host.
        /// </summary>
        public Bytes I32(int v) { return Raw(BitConverter.GetBytes(v).Reverse().ToArray()); }
        public Bytes U16(ushort v) { return Raw(BitConverter.GetBytes(v).Reverse().ToArray()); }
        public Bytes I64(long v) { return Raw(BitConverter.GetBytes(v).Reverse().ToArray()); }
        public Bytes Bool(bool v) { return Raw((byte)(v ? 1 : 0)); }
        /// <summary>
        /// The prefix counts encoded bytes, not characters, in the platform's default encoding.
        /// </summary>
        public Bytes Str(string s) { var b = Encoding.Default.GetBytes(s); return I32(b.Length).Raw(b); }
        /// <summary>
        /// The prefix is the inner block's byte count, so an empty inner block writes four zero
        /// bytes and nothing else.
        /// </summary>
        public Bytes Nested(Bytes inner) { return I32(inner.bytes.Count).Raw(inner.ToArray()); }
        public Bytes Version(ushort major, ushort minor) { return U16(major).U16(minor); }

        public Bytes Dict(params string[] keyValues)
        {
            // The count is the number of pairs; the strings follow in key, value, key, value
            // order.
            I32(keyValues.Length / 2);
            foreach (var s in keyValues) Str(s);
            return this;
        }

        /// <summary>
        /// An empty override block, version 1.0 with no pairs, wrapped as a nested stream.
        /// </summary>
        public static Bytes Override() { return new Bytes().Nested(new Bytes().Version(1, 0).Dict()); }

        /// <summary>
        /// Header shared by both source kinds: version 1.1, the id, and the given strings written
        /// as a dictionary.
        /// </summary>
        static Bytes SourceBase(int id, params string[] disabled)
        {
            return new Bytes().Nested(new Bytes().Version(1, 1).I32(id).Dict(disabled));
        }

        public static Bytes FolderSource(int id, string name, string root, int policy)
        {
            // Three override blocks joined end to end, which the next line wraps as one nested
            // block.
            var slots = new Bytes().Raw(Override().ToArray()).Raw(Override().ToArray()).Raw(Override().ToArray());
            // A type-name string, then the base block, then the folder body: name, root, policy
            // id, an override and the three slots.
            return new Bytes().Str("BackupObjDir").Raw(SourceBase(id, "1", "1").ToArray())
                .Nested(new Bytes().Version(1, 0).Str(name).Str(root).I32(policy).Raw(Override().ToArray()).Nested(slots));
        }

        public static Bytes FilesSource(int id, string name, string root, params string[] files)
        {
            // Each file name becomes a dictionary key with an empty value.
            return new Bytes().Str("BackupObjFiles").Raw(SourceBase(id).ToArray())
                .Nested(new Bytes().Version(1, 0).Str(name).Str(root).Dict(files.SelectMany(f => new[] { f, "" }).ToArray()).Raw(Override().ToArray()));
        }

        public static byte[] Sources(params Bytes[] items)
        {
            // A version 1.0 header and the item count, then each item as its own nested stream,
            // and the whole list wrapped once more.
            var list = new Bytes().Version(1, 0).I32(items.Length);
            foreach (var item in items) list.Nested(item);
            return new Bytes().Nested(list).ToArray();
        }

        /// <summary>
        /// A policy of one regex rule at storage version 1.4.
        /// </summary>
        public static Bytes Policy(int id, string name, string filter, string description, ushort version = 0)
        {
            // The rule is a type name followed by two nested blocks; the second carries the filter
            // and description among fixed fields.
            var rule = new Bytes().Str("BackupRuleRegEx").Nested(new Bytes().Version(1, 0).Bool(false).Bool(false))
                .Nested(new Bytes().Version(1, 4).Bool(false).Bool(false).Bool(false).Str("").Str(filter).Str(description)
                    .I32(0).I32(0).I32(0).I64(0).I64(0).Nested(Override().Bool(true))
                    .U16(2020).Raw(1, 2, 3, 4, 5, 6).U16(0).Raw(0, 0, 0, 0, 0, 0).I32(1).I32(3));
            // The version argument sets the policy's minor version, so a test can write 1.1 as
            // well as the default 1.0.
            return new Bytes().Nested(new Bytes().Version(1, version).I32(id).Str(name).I32(1).Raw(Override().ToArray())
                .Raw(rule.ToArray()).Bool(false).I32(0).I32(0).Nested(new Bytes()));
        }

        public static byte[] Policies(params Bytes[] policies)
        {
            var dictionary = new Bytes().Version(1, 0).I32(policies.Length);
            // Each policy is appended raw because Policy already returns it as a nested stream.
            foreach (var p in policies) dictionary.Raw(p.ToArray());
            return new Bytes().Nested(dictionary).ToArray();
        }

        /// <summary>
        /// An image file header in ImageReader's field order (little-endian).
        /// </summary>
        public static void Image(string path, string machine, Guid fileSet, DateTime created, Guid spanSet = default(Guid), uint fileNumber = 0, uint isLastInSpanSet = 1)
        {
            // The header begins with the four ASCII bytes "SPFI".
            var h = new Bytes().Raw(Encoding.ASCII.GetBytes("SPFI"));
            // Unlike the rest of this class, these numbers stay in BitConverter's order, which is
            // little-endian on common hosts.
            Action<uint> u32 = v => h.Raw(BitConverter.GetBytes(v));
            u32(512); u32(1); h.Raw(BitConverter.GetBytes(1000000UL)); u32(0);
            // The creation time is written as a UTC FILETIME, which ImageReader returns as
            // CreationTimeUTC.
            h.Raw(BitConverter.GetBytes(created.ToFileTimeUtc())); u32(0); u32(0);
            h.Raw(Guid.NewGuid().ToByteArray()).Raw(Guid.Empty.ToByteArray()).Raw(fileSet.ToByteArray());
            // The defaults isLastInSpanSet = 1 and fileNumber = 0 describe a lone image that has
            // no span parts.
            u32(0); u32(0); u32(isLastInSpanSet); u32(fileNumber); u32(0); u32(0);
            // The comment is UTF-16 with a closing NUL, and ImageReader returns it as "comment".
            h.Raw(0, 0).Raw(Encoding.Unicode.GetBytes("comment\0"));
            u32(0); u32(0); u32(0);
            h.Raw(Guid.NewGuid().ToByteArray()).Raw(Guid.NewGuid().ToByteArray()).Raw(spanSet.ToByteArray()).Raw(Guid.NewGuid().ToByteArray());
            // The machine name is UTF-16, padded with NULs to 16 characters; a longer name is not
            // cut and shifts every later field. A single byte then gives the drive letter.
            h.Raw(new byte[20]).Raw(Encoding.Unicode.GetBytes(machine.PadRight(16, '\0'))).Raw((byte)'C');
            h.Raw(new byte[28]);
            File.WriteAllBytes(path, h.ToArray());
        }
    }
}
