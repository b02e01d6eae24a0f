/*
 * Loads a pattern-matching backup rule and then rewrites some stored filters. After the base rule
 * container, the rule's own container carries a version from 1.0 to 1.4. Fields are read in blocks
 * gated by the folded version, and each block that older data lacks gets a fixed default. Once
 * loading is done, FixupRuleset replaces a few recognised filters with current expressions through
 * SetFilterFromWildcard. That method turns wildcard text into a regex source and stores it through
 * SetFilterFromRegex.
 */
using System;
using Backup.Util;

namespace Backup.Interop
{
    public class BackupPolicyRule_RegEx
        : BackupPolicyRule
    {
        /// <summary>
        /// The stored Int32 is cast directly, so a number outside these members is kept as that
        /// number.
        /// </summary>
        public enum ObjectType
        {
            All = 0,
            Files = 1,
            Folders = 2
        }

        /// <summary>
        /// Read only from version 1.4 data; earlier data gets None.
        /// </summary>
        public enum ParentContextType
        {
            None = 0,
            NewestN = 1,
            OldestN = 2,
            AllButNewestN = 3,
            AllButOldestN = 4
        }

        public const string CLASS_TYPE = "BackupRuleRegEx";

        public const UInt16 STORAGE_VERSION = 1;
        public const UInt16 STORAGE_VERSION_MINOR = 4;

        public override string TYPE {
            get { return CLASS_TYPE; }
        }

        /// <summary>
        /// Replaced by a new instance on every successful load, even for 1.0 data that carries no
        /// override.
        /// </summary>
        private BackupClientSettings_Override _settingsOverride = null;

        /// <summary>
        /// Reads the base container, then this rule's container, then runs FixupRuleset. Any
        /// mandatory field that can't be read throws InvalidOperationException, and FixupRuleset is
        /// then not reached.
        /// </summary>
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
                // The folded version 100 * major + minor must lie between 100 and 104, i.e. 1.0
                // through 1.4. For example, 1.5 gives 105 and throws.
                if (verTotal < 100 || verTotal > 104)
                    throw new InvalidOperationException("Unknown storage schema version.");
                if (verTotal >= 100)
                {
                    // The 1.0 block holds, in order: three flags, three strings, AppliesTo, two
                    // Int32 second counts and two Int64 byte sizes. Each of these is mandatory.
                    bool include;
                    if (!parentStore.ReadBool(out include))
                        throw new InvalidOperationException("Unable to load Include value from ByteStream.");
                    Include = include;

                    bool relativePath;
                    if (!parentStore.ReadBool(out relativePath))
                        throw new InvalidOperationException("Unable to load RelativePath value from ByteStream.");
                    RelativePath = relativePath;

                    bool nameOnly;
                    if (!parentStore.ReadBool(out nameOnly))
                        throw new InvalidOperationException("Unable to load NameOnly value from ByteStream.");
                    NameOnly = nameOnly;

                    string regexSource;
                    if (!parentStore.ReadString(out regexSource))
                        throw new InvalidOperationException("Unable to load RegexSource value from ByteStream.");
                    RegexSource = regexSource;

                    string filterSource;
                    if (!parentStore.ReadString(out filterSource))
                        throw new InvalidOperationException("Unable to load FilterSource value from ByteStream.");
                    FilterSource = filterSource;

                    string filterDescription;
                    if (!parentStore.ReadString(out filterDescription))
                        throw new InvalidOperationException("Unable to load FilterDescription value from ByteStream.");
                    FilterDescription = filterDescription;

                    int appliesTo;
                    if (!parentStore.ReadInt32(out appliesTo))
                        throw new InvalidOperationException("Unable to load AppliesTo value from ByteStream.");
                    AppliesTo = (ObjectType)appliesTo;

                    int olderThanSecs;
                    if (!parentStore.ReadInt32(out olderThanSecs))
                        throw new InvalidOperationException("Unable to load OlderThanSecs value from ByteStream.");
                    OlderThanSecs = olderThanSecs;

                    int newerThanSecs;
                    if (!parentStore.ReadInt32(out newerThanSecs))
                        throw new InvalidOperationException("Unable to load NewerThanSecs value from ByteStream.");
                    NewerThanSecs = newerThanSecs;

                    long largerThanBytes;
                    if (!parentStore.ReadInt64(out largerThanBytes))
                        throw new InvalidOperationException("Unable to load LargerThanBytes value from ByteStream.");
                    LargerThanBytes = largerThanBytes;

                    long smallerThanBytes;
                    if (!parentStore.ReadInt64(out smallerThanBytes))
                        throw new InvalidOperationException("Unable to load SmallerThanBytes value from ByteStream.");
                    SmallerThanBytes = smallerThanBytes;
                }

                // Worked case: version 1.2 folds to 102, so it reads the override container and
                // skips the 1.3 and 1.4 blocks. It ends with tick-zero dates, ParentContext None
                // and ParentContextN 0.
                _settingsOverride = new BackupClientSettings_Override();
                if (verTotal >= 101)
                {
                    ByteStream stream;
                    // From 1.1 on, the override sits in its own nested container.
                    // DestroyExcludedFiles is read from that same nested stream after the
                    // override, not from parentStore, and becomes false when absent.
                    if (!parentStore.ReadByteStream(out stream))
                        throw new InvalidOperationException("Unable to load settings override ByteStream container from ByteStream.");
                    _settingsOverride.LoadFromByteStream(stream);

                    bool destoryExcludedFiles;
                    if (stream.ReadBool(out destoryExcludedFiles))
                        DestroyExcludedFiles = destoryExcludedFiles;
                    else
                        DestroyExcludedFiles = false;
                
                }
                else
                    DestroyExcludedFiles = false;

                if (verTotal >= 103)
                {
                    DateTime dateWhenOlderThan;
                    if (!parentStore.ReadDateTime(out dateWhenOlderThan))
                        throw new InvalidOperationException("Unable to load AbsoluteOlderThan value from ByteStream.");
                    AbsoluteOlderThan = dateWhenOlderThan;

                    DateTime dateWhenNewerThan;
                    if (!parentStore.ReadDateTime(out dateWhenNewerThan))
                        throw new InvalidOperationException("Unable to load AbsoluteNewerThan value from ByteStream.");
                    AbsoluteNewerThan = dateWhenNewerThan;
                }
                else
                {
                    // new DateTime(0) is tick zero, the same value as DateTime.MinValue.
                    AbsoluteOlderThan = new DateTime(0);
                    AbsoluteNewerThan = new DateTime(0);
                }

                if (verTotal >= 104)
                {
                    int ctx;
                    if (!parentStore.ReadInt32(out ctx))
                        throw new InvalidOperationException("Unable to load ParentContext value from ByteStream.");
                    // Cast directly, like AppliesTo.
                    ParentContext = (ParentContextType)ctx;

                    int ctxn;
                    if (!parentStore.ReadInt32(out ctxn))
                        throw new InvalidOperationException("Unable to load ParentContextN value from ByteStream.");
                    ParentContextN = ctxn;
                }
                else
                {
                    ParentContext = ParentContextType.None;
                    ParentContextN = 0;
                }
            }
            else
                throw new InvalidOperationException("Unable to load storage ByteStream.");
            // Runs only after a complete load, so the fixup sees the stored FilterSource and
            // FilterDescription.
            FixupRuleset();
        }

#region Workaround
        // Known system exclusions are replaced with the current internal expressions.
        void FixupRuleset()
        {
            // The branches are checked in order and only the first match applies. The first three
            // need either a source starting with regex: plus an exact, case-sensitive description,
            // or a known path fragment in the source; they reset the filter as absolute. The last
            // five need the whole FilterSource to match exactly and keep the current RelativePath.
            if (FilterSource.StartsWith("regex:") && String.Compare(FilterDescription, "Recycle Bin") == 0)
            {
                SetFilterFromWildcard(false, "regex:^.:/(?:NT)?(?:Recycler|Recycled|\\$Recycle.bin)");
            }
            else if ((FilterSource.StartsWith("regex:") && (String.Compare(FilterDescription, "Virtual Memory System Files") == 0)) || 
                     FilterSource.Contains(@"\\hiberfil.sys|") || FilterSource.Contains(@"/hiberfil.sys|"))
            {
                // This branch also sets the description, because a match may come from the path
                // fragment alone under a different description.
                FilterDescription = "Virtual Memory System Files";
                SetFilterFromWildcard(false, "regex:^.:/hiberfil.sys|^.:/Pagefile.sys");
            }
            else if ((FilterSource.StartsWith("regex:") && (String.Compare(FilterDescription, "Internal System Volume Information") == 0)) || FilterSource.Contains(@"\\System Volume Information"))
            {
                SetFilterFromWildcard(false, "regex:^.:/System Volume Information");
            }
            else if (String.Compare(FilterSource, "*-cd.spi;*-cd.md5") == 0)
            {
                // The wildcard list gains a matching .spi.bitmap pattern, e.g. *-cd.spi;*-cd.md5
                // becomes *-cd.spi;*-cd.spi.bitmap;*-cd.md5.
                SetFilterFromWildcard(RelativePath, "*-cd.spi;*-cd.spi.bitmap;*-cd.md5");
            }
            else if (String.Compare(FilterSource, "*-cw.spi;*-cw.md5") == 0)
            {
                SetFilterFromWildcard(RelativePath, "*-cw.spi;*-cw.spi.bitmap;*-cw.md5");
            }
            else if (String.Compare(FilterSource, "*-cm.spi;*-cm.md5") == 0)
            {
                SetFilterFromWildcard(RelativePath, "*-cm.spi;*-cm.spi.bitmap;*-cm.md5");
            }
            else if (String.Compare(FilterSource, "*-cy.spi;*-cy.md5") == 0)
            {
                SetFilterFromWildcard(RelativePath, "*-cy.spi;*-cy.spi.bitmap;*-cy.md5");
            }
            else if (String.Compare(FilterSource, "*.spi;*-b*-i*.md5") == 0)
            {
                SetFilterFromWildcard(RelativePath, "*.spi;*.spi.bitmap;*-b*-i*.md5");
            }
        }

        /// <summary>
        /// Converts wildcard text to a regex source. Blank input becomes *.*, and * or *.* skip the
        /// parser and are stored with NameOnly true and an empty RegexSource. Other text goes
        /// through RegexWildcardParser, and the filter properties are updated only when the parser
        /// succeeds. FixupRuleset ignores the return value, so a failed conversion leaves the
        /// loaded values in place.
        /// </summary>
        private bool SetFilterFromWildcard(bool isRelativePath, string filterSource)
        {
            bool result = true;
            if (String.IsNullOrEmpty(filterSource.Trim()))
                filterSource = "*.*";
            if ((String.CompareOrdinal(filterSource, "*") == 0) || (String.CompareOrdinal(filterSource, "*.*") == 0))
                result = SetFilterFromRegex(isRelativePath, true, "", filterSource);
            else
            {
                RegexWildcardParser parse = new RegexWildcardParser('\\', '/', '/');
                string outSource; Boolean outIsNameOnly;
                // The assignment is inside the condition, so result holds the parser's success
                // flag. A failure skips the store and is returned as false.
                if (result = parse.WildcardToRegex(filterSource, isRelativePath, out outSource, out outIsNameOnly))
                    result = SetFilterFromRegex(isRelativePath, outIsNameOnly, outSource, filterSource);
            }
            return result;
        }

        /// <summary>
        /// Stores the four filter fields together so they change as a set, and always returns true.
        /// </summary>
        private bool SetFilterFromRegex(bool relativePath, bool nameOnly, string regexSource, string filterSource)
        {
            bool result = true;

            RelativePath = relativePath;
            NameOnly = nameOnly;
            RegexSource = regexSource;
            FilterSource = filterSource;
            
            return result;
        }


#endregion Workaround

        public bool Include
        { get; set; }
        public bool RelativePath
        { get; set; }
        public bool NameOnly
        { get; set; }
        public string RegexSource
        { get; set; }
        public string FilterSource
        { get; set; }
        public string FilterDescription
        { get; set; }
        public ObjectType AppliesTo
        { get; set; }
        /// <summary>(100) = M * 100 + N)</summary>
        public int OlderThanSecs
        { get; set; }
        public DateTime OlderThan
        { get; set; }
        /// <summary>(100) = M * 100 + N)</summary>
        public int NewerThanSecs
        { get; set; }
        public DateTime NewerThan
        { get; set; }
        /// <summary>(100) = M * 100 + N)</summary>
        public Int64 LargerThanBytes
        { get; set; }
        /// <summary>(100) = M * 100 + N)</summary>
        public Int64 SmallerThanBytes
        { get; set; }
        /// <summary>
        /// False unless the data is version 1.1 or newer and carries the flag.
        /// </summary>
        public bool DestroyExcludedFiles
        { get; set; }
        /// <summary>
        /// Created on first access only when no load has run. After a load it returns the instance
        /// read from the stream, or a default one for 1.0 data.
        /// </summary>
        public BackupClientSettings_Override SettingsOverride
        { get { if (_settingsOverride == null) _settingsOverride = new BackupClientSettings_Override(); return _settingsOverride; } }


        /// <summary>
        /// Tick zero for data older than 1.3, as is AbsoluteNewerThan.
        /// </summary>
        public DateTime AbsoluteOlderThan
        { get; set; }
        public DateTime AbsoluteNewerThan
        { get; set; }

        /// <summary>
        /// None, with ParentContextN 0, for data older than 1.4.
        /// </summary>
        public ParentContextType ParentContext
        { get; set; }
        public int ParentContextN
        { get; set; }
    }
}
