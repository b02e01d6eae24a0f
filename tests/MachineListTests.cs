/*
 * Unit tests for the MachineList assembly, reached through the machinelist extern alias. They
 * cover the big-endian ByteStream reader, loading sources and policies from blobs built with
 * Bytes, the wildcard-to-regex parser, image name classification, image header reading, grouping
 * image files into sets per folder, and lookups in the SQLite directory cache. TempFolder gives
 * each test a fresh directory. Cache writes the Entries1 table that FileCache and ProcessFolder
 * both read, so the grouping test prepares images, a cache and a source before calling
 * ProcessFolder.
 */
extern alias machinelist;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using machinelist::Backup.Framework;
using machinelist::Backup.Interop;
using machinelist::Backup.Services.MachineList.Enums;
using machinelist::Backup.SybeVan;
using machinelist::Backup.Util;
using Xunit;

namespace Tests
{
    public class MachineListTests
    {
        static string TempFolder()
        {
            // A unique GUID-named folder under the temp path; nothing here deletes it.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A client directory cache holding the given (dir, file name) entries.
        /// </summary>
        internal static void Cache(string path, params string[] dirAndNames)
        {
            // Parent folders are created first because SQLite creates the database file but not
            // the folders above it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var c = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                c.Open();
                // Only Dir and Filename vary; every other column gets the same fixed value in each
                // row.
                new SQLiteCommand("CREATE TABLE Entries1 (ID INTEGER, Dir TEXT, Filename TEXT, IsDir INTEGER, FileSize INTEGER, ModifiedDT TEXT, BlockNumber INTEGER, Fingerprint1 INTEGER, Fingerprint2 INTEGER, ForceFullBackup INTEGER)", c).ExecuteNonQuery();
                // Arguments come in (dir, name) pairs, so i steps by two and also serves as the
                // row ID: 0, 2, 4 and so on.
                for (int i = 0; i < dirAndNames.Length; i += 2)
                {
                    var insert = new SQLiteCommand("INSERT INTO Entries1 VALUES (@id, @dir, @name, 0, 10, '2020-01-02 03:04:05', 1, 2, 3, 0)", c);
                    insert.Parameters.AddWithValue("@id", i);
                    insert.Parameters.AddWithValue("@dir", dirAndNames[i]);
                    insert.Parameters.AddWithValue("@name", dirAndNames[i + 1]);
                    insert.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void ByteStreamReadsBigEndianValuesAndNestedStreams()
        {
            // After the scalars and the dictionary, I32(2) counts the two nested streams that
            // follow, the second one empty; the final 100 is a string length with no bytes behind
            // it.
            var bytes = new Bytes().Str("abc").U16(0x0102).I32(-2).I64(1L << 40).Bool(true).Dict("k", "v")
                .I32(2).Nested(new Bytes().I32(7)).Nested(new Bytes()).I32(100);
            var bs = new ByteStream(bytes.ToArray());

            string s; ushort u; int i; long l; bool b; Dictionary<string, string> d; List<ByteStream> list;
            Assert.True(bs.ReadString(out s));
            Assert.True(bs.ReadUInt16(out u));
            Assert.True(bs.ReadInt32(out i));
            Assert.True(bs.ReadInt64(out l));
            Assert.True(bs.ReadBool(out b));
            // The values are compared as boxed objects, so types must match as well, hence the
            // (ushort) cast.
            Assert.Equal(new object[] { "abc", (ushort)0x0102, -2, 1L << 40, true }, new object[] { s, u, i, l, b });
            Assert.True(bs.ReadStringDictionary(out d));
            Assert.Equal("v", d["k"]);
            Assert.True(bs.ReadByteStreamArray(out list));
            Assert.Equal(2, list.Count);
            Assert.True(list[0].ReadInt32(out i));
            Assert.Equal(7, i);
            // An empty nested stream gives a ByteStream with nothing left to read.
            Assert.Empty(list[1]);
            // A length past the end reads nothing.
            Assert.False(bs.ReadString(out s));
        }

        [Fact]
        public void SourceListLoadsKnownSourcesAndSkipsUnknownTypes()
        {
            // A type name the list does not know, with its own nested body; the loader skips it
            // and goes on.
            var unknown = new Bytes().Str("BackupObjSomethingElse").Nested(new Bytes().Version(1, 0).I32(9));
            var sources = new BackupSourceList();
            sources.LoadFromByteStream(new ByteStream(Bytes.Sources(
                Bytes.FolderSource(4, "Images", "/data/images", 2), unknown, Bytes.FilesSource(5, "Some", "/data/some", "A.SPF"))));

            // Two sources, not three: the unknown one is dropped, so the files source moves to
            // index 1.
            Assert.Equal(2, sources.Count);
            var folder = sources[0];
            // The folder source reports Recurse as true and keeps the policy id 2 passed to
            // FolderSource.
            Assert.Equal(new object[] { 4, "Images", "/data/images", true, 2 }, new object[] { folder.Key, folder.Name, folder.Folder, folder.Recurse, folder.PolicyKey });
            // With the pair SourceBase writes for a folder source, the local server destination
            // reads as disabled and the cloud one as enabled.
            Assert.False(folder.DestinationEnabled(BackupSource.StorageIndex.LocalServer));
            Assert.True(folder.DestinationEnabled(BackupSource.StorageIndex.CloudServer));
            var files = (BackupSource_Files)sources[1];
            // A files source does not recurse and reports its policy as -1.
            Assert.Equal(new object[] { 5, "/data/some", false, -1 }, new object[] { files.Key, files.Folder, files.Recurse, files.PolicyKey });
            // File names are keyed in lower case: "A.SPF" becomes "a.spf".
            Assert.Equal(new[] { "a.spf" }, files.FileDictionary.Keys.ToArray());
        }

        [Fact]
        public void PolicyDictionaryLoadsVersionOnePoliciesAndFixesSystemRules()
        {
            var policies = new BackupPolicyDictionary();
            policies.LoadFromByteStream(new ByteStream(Bytes.Policies(
                Bytes.Policy(1, "Recycled", "regex:old", "Recycle Bin"),
                Bytes.Policy(2, "Newer", "*.spi", "", 1),
                Bytes.Policy(3, "Consolidated", "*-cd.spi;*-cd.md5", ""))));

            // Policy 2 is written with minor version 1 and is not loaded; the two 1.0 policies
            // are.
            Assert.Equal(new[] { 1, 3 }, policies.Keys.ToArray());
            var recycle = (BackupPolicyRule_RegEx)policies[1].Rules.Single();
            // Policy 1, described as "Recycle Bin", comes back with its "regex:old" filter
            // replaced by a fixed recycle-bin pattern; RegexSource is that pattern without the
            // "regex:" prefix.
            Assert.Equal("regex:^.:/(?:NT)?(?:Recycler|Recycled|\\$Recycle.bin)", recycle.FilterSource);
            Assert.Equal("^.:/(?:NT)?(?:Recycler|Recycled|\\$Recycle.bin)", recycle.RegexSource);
            Assert.True(recycle.DestroyExcludedFiles);
            // Expected from the U16(2020) and the bytes 1 to 6 that Policy writes into the rule.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, 60), recycle.AbsoluteOlderThan);
            Assert.Equal(BackupPolicyRule_RegEx.ParentContextType.NewestN, recycle.ParentContext);
            var consolidated = (BackupPolicyRule_RegEx)policies[3].Rules.Single();
            // The consolidated filter gains a "*-cd.spi.bitmap" term between its two original
            // terms.
            Assert.Equal("*-cd.spi;*-cd.spi.bitmap;*-cd.md5", consolidated.FilterSource);
            // Matched case-insensitively: a -cd bitmap file matches, while a -cw image does not.
            var regex = new Regex(consolidated.RegexSource, RegexOptions.IgnoreCase);
            Assert.Matches(regex, "D:/images/x-b001-i002-cd.spi.bitmap");
            Assert.DoesNotMatch(regex, "D:/images/x-b001-i002-cw.spi");
        }

        [Fact]
        public void WildcardParserTranslatesTermsAndPassesRegexThrough()
        {
            var parser = new RegexWildcardParser('\\', '/', '/');
            string regex; bool nameOnly;
            // nameOnly comes back true for these plain terms, and the regex accepts a .spf name
            // but not a .md5 one.
            Assert.True(parser.WildcardToRegex("*.spf;*.spi", true, out regex, out nameOnly));
            Assert.True(nameOnly);
            Assert.Matches(new Regex(regex), "a-b001.spf");
            Assert.DoesNotMatch(new Regex(regex), "a-b001.md5");
            // After the "regex:" prefix the text passes through with the " name:" marker removed,
            // and nameOnly comes back true even though false was passed in.
            Assert.True(parser.WildcardToRegex("regex: name:^x$", false, out regex, out nameOnly));
            Assert.Equal("^x$", regex);
            Assert.True(nameOnly);
        }

        [Fact]
        public void KnownFileFactoryClassifiesImageNames()
        {
            // The -bNNN part is required ("C_VOL.spf" is Unspecified), and an x suffix in place of
            // i is not recognized. .sp2 after .spi marks a span of an incremental, while .sp3
            // straight after -i002 counts as a span of a full.
            var expected = new Dictionary<string, KnownFileFactory.Kind>
            {
                { "C_VOL-b001.spf", KnownFileFactory.Kind.SPFull },
                { "C_VOL-b001-i002.spi", KnownFileFactory.Kind.SPIncremental },
                { "C_VOL-b001-i002-cd.spi", KnownFileFactory.Kind.IMDailyConsolidated },
                { "C_VOL-b001-i002-cr.spi", KnownFileFactory.Kind.IMRollingConsolidated },
                { "C_VOL-b001.sp2", KnownFileFactory.Kind.SPSpanFull },
                { "C_VOL-b001-i002.sp3", KnownFileFactory.Kind.SPSpanFull },
                { "C_VOL-b001-i002.spi.sp2", KnownFileFactory.Kind.SPSpanIncremental },
                { "C_VOL-b001.spk", KnownFileFactory.Kind.SPPassword },
                { "C_VOL-b001-x002.spi", KnownFileFactory.Kind.Unspecified },
                { "C_VOL.spf", KnownFileFactory.Kind.Unspecified },
            };
            foreach (var pair in expected)
                Assert.Equal(pair.Value, KnownFileFactory.DetermineType(pair.Key));
            // A .md5 name yields no image object at all.
            Assert.Null(KnownFileFactory.CreateVolumeImageFile("C_VOL-b001.md5"));

            string prefix, backup, extension; string[] suffixes;
            // The folder is dropped; the prefix is what comes before the b part, the
            // dash-separated suffixes follow in order, and the extension keeps its dot.
            KnownFileFactory.FactorImageName("/x/C_VOL-b012-i003-cw.spi", out prefix, out backup, out suffixes, out extension);
            Assert.Equal(new object[] { "C_VOL", "b012", ".spi" }, new object[] { prefix, backup, extension });
            Assert.Equal(new[] { "i003", "cw" }, suffixes);
        }

        [Fact]
        public void ImageReaderDecodesHeaderAndRejectsBadOnes()
        {
            var folder = TempFolder();
            var path = Path.Combine(folder, "C_VOL-b001.spf");
            Guid set = Guid.NewGuid(), span = Guid.NewGuid();
            var created = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Span file 3, not last, so the span fields are checked against values other than the
            // defaults.
            Bytes.Image(path, "HostOne", set, created, span, 3, 0);

            var header = new ImageReader(path);
            Assert.True(header.Valid);
            Assert.Equal(new object[] { "HostOne", set, span, 3u, 0u, created, "comment", "C" },
                new object[] { header.MachineName, header.FileSetGuid, header.SpanSetGuid, header.FileNumber, header.IsLastInSpanSet, header.CreationTimeUTC, header.Comment, header.DriveLetter });

            // Cut to 100 bytes, the header ends partway through and ReadError reports it.
            File.WriteAllBytes(path, File.ReadAllBytes(path).Take(100).ToArray());
            header = new ImageReader(path);
            Assert.False(header.Valid);
            Assert.StartsWith("End of header found while reading", header.ReadError);

            // Wrong content and a missing file both give Valid false instead of throwing.
            File.WriteAllText(path, "not an image");
            Assert.False(new ImageReader(path).Valid);
            Assert.False(new ImageReader(Path.Combine(folder, "missing.spf")).Valid);
        }

        [Fact]
        public void ProcessFolderGroupsSetsLinksSpansAndKeepsOrphans()
        {
            var folder = TempFolder();
            var sub = Path.Combine(folder, "sub");
            Directory.CreateDirectory(sub);
            Guid setA = Guid.NewGuid(), spanA = Guid.NewGuid(), setB = Guid.NewGuid(), spanI = Guid.NewGuid();
            var t = new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // setA's full has span parts 2 (last) and 3, written 3 first; its incremental has its
            // own span set.
            Bytes.Image(Path.Combine(sub, "C_VOL-b001.spf"), "host", setA, t, spanA, 1, 0);
            Bytes.Image(Path.Combine(sub, "C_VOL-b001.sp3"), "host", setA, t, spanA, 3, 0);
            Bytes.Image(Path.Combine(sub, "C_VOL-b001.sp2"), "host", setA, t, spanA, 2, 1);
            Bytes.Image(Path.Combine(sub, "C_VOL-b001-i001.spi"), "host", setA, t.AddHours(1), spanI, 1, 0);
            Bytes.Image(Path.Combine(sub, "C_VOL-b001-i001.spi.sp2"), "host", setA, t.AddHours(1), spanI, 2, 1);
            // This image sits in the parent folder, so only the second ProcessFolder call sees it.
            Bytes.Image(Path.Combine(folder, "F_VOL-b001.spf"), "host", Guid.NewGuid(), t);
            Bytes.Image(Path.Combine(sub, "D_VOL-b001.spf"), "HOST", setB, t);
            // A broken header makes an orphan, while the .md5 file is not an image and appears
            // nowhere.
            File.WriteAllText(Path.Combine(sub, "E_VOL-b001.spf"), "broken");
            File.WriteAllText(Path.Combine(sub, "C_VOL-b001.md5"), "hash");
            var cacheFile = Path.Combine(folder, "cache.sqdb3");
            // Cache dirs use backslashes: "\sub" must still match the sub folder relative to the
            // source root, and "/" must match the root itself.
            Cache(cacheFile, "\\sub", "C_VOL-b001-i001.spi", "/", "F_VOL-b001.spf");

            var sources = new BackupSourceList();
            // Every name is listed in lower case, as the source's dictionary keys are anyway,
            // while the files on disk use upper case.
            sources.LoadFromByteStream(new ByteStream(Bytes.Sources(Bytes.FilesSource(1, "Some", folder,
                "c_vol-b001.spf", "c_vol-b001.sp2", "c_vol-b001.sp3", "c_vol-b001-i001.spi", "c_vol-b001-i001.spi.sp2", "f_vol-b001.spf", "d_vol-b001.spf", "e_vol-b001.spf", "c_vol-b001.md5"))));
            // The destination carries the cache file whose entries set each InCache flag.
            var destination = new ObjectDestination(BackupJobType.obm_local, cacheFile);
            var orphans = new VolumeImageFileList();
            var sets = new VolumeImageSetDictionary();

            // Two sets come from sub, setA and setB; E_VOL's unreadable header sends it to the
            // orphans.
            Assert.Equal(2, sets.ProcessFolder(new ObjectSource(sources[0]), sub, destination, orphans));
            Assert.Equal(new[] { "E_VOL-b001.spf" }, orphans.Select(f => f.Name).ToArray());
            var a = sets[setA];
            Assert.Equal(new[] { "C_VOL-b001.spf", "C_VOL-b001-i001.spi" }, a.Members.Select(f => f.Name).ToArray());
            // Span parts come back as .sp2 then .sp3, even though .sp3 was written first.
            Assert.Equal(new[] { "C_VOL-b001.sp2", "C_VOL-b001.sp3" }, a.Members[0].SpanMembers.Keys.Select(f => f.Name).ToArray());
            Assert.Equal(new[] { "C_VOL-b001-i001.spi.sp2" }, a.Members[1].SpanMembers.Keys.Select(f => f.Name).ToArray());
            // The set counts as in cache when only its incremental has a cache entry.
            Assert.True(a.InCache);
            Assert.Equal(new[] { false, true }, a.Members.Select(f => f.InCache).ToArray());
            Assert.False(sets[setB].InCache);
            Assert.Equal("C_VOL", a.BaseFileName);
            // "host" and "HOST" give the same machine ID.
            Assert.Equal(a.MachineID, sets[setB].MachineID);
            var rootSets = new VolumeImageSetDictionary();
            // The root folder yields only F_VOL's set, marked in cache by the "/" entry; this call
            // does not descend into sub.
            Assert.Equal(1, rootSets.ProcessFolder(new ObjectSource(sources[0]), folder, destination, orphans));
            Assert.True(rootSets.Values.Single().Members.Single().InCache);
            // A $Recycle.Bin path returns 0, even though no such folder exists here.
            Assert.Equal(0, new VolumeImageSetDictionary().ProcessFolder(new ObjectSource(sources[0]), Path.Combine(folder, "$Recycle.Bin"), destination, orphans));
        }

        [Fact]
        public void FileCacheFindsEntriesByFolderAndName()
        {
            var cacheFile = Path.Combine(TempFolder(), "user.dir-cache.sqdb3");
            // Entries mix '/' and '\' separators.
            Cache(cacheFile, "/a", "x.spf", "/a/b", "y.spf", "\\", "r.spf", "\\c\\d", "z.spf");
            var cache = new FileCache(cacheFile);
            Assert.True(cache.Contains("/a", "x.spf"));
            Assert.True(cache.Contains("/a/b", "y.spf"));
            Assert.False(cache.Contains("/a", "y.spf"));
            // Backslash dirs are found through forward slashes: "\" as "/" and "\c\d" as "/c/d".
            Assert.True(cache.Contains("/", "r.spf"));
            Assert.True(cache.Contains("/c/d", "z.spf"));
            // File names match case-sensitively.
            Assert.False(cache.Contains("/a", "X.SPF"));
            // A missing cache file gives false instead of throwing.
            Assert.False(new FileCache(cacheFile + ".missing").Contains("/a", "x.spf"));
        }
    }
}
