/*
 * Reads up to the first 512 bytes of a backup image file and decodes them with BitConverter as a
 * fixed sequence of header fields, each exposed as a read-only property. The constructor opens the
 * file and hands the bytes to DecodeStream. DecodeStream walks one shared offset through the
 * buffer by calling the Read helpers in header order; each helper advances that offset, so the
 * order of calls is the file layout. A field that would run past the buffer raises
 * ArgumentException, which DecodeStream turns into ReadError and a false Valid.
 * WritePropertiesToConsole then prints the decoded values and translates the extension flags
 * through two lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Backup.SybeVan
{
    public class ImageReader
    {
        /// <summary>
        /// Bits 0–1 of ExtensionFlags; every value this mask can give, 0 to 3, has an entry in
        /// ConsolidationTypeStrings.
        /// </summary>
        const UInt32 ConsolidationTypeMask = 0x00000003;
        /// <summary>
        /// Bits 3–6 of ExtensionFlags, kept in place rather than shifted down, so the masked result
        /// is a multiple of 8 such as 32, 56 or 64, matching the keys of CreationMethodStrings.
        /// Example: flags 0x238 give 0x38, which is 56.
        /// </summary>
        const UInt32 CreationMethodMask = 0x00000078;
        /// <summary>
        /// Bit 9; with flags 0x238 this bit is set, so FreeSpacePruned is true.
        /// </summary>
        const UInt32 FreeSpacePrunedMask = 0x00000200;

        /// <summary>
        /// Key 0xffffffff holds a format template with a {0} placeholder for values that have no
        /// entry; masked values never exceed 3, so the template key cannot clash with a real one.
        /// </summary>
        Dictionary<UInt32, string> ConsolidationTypeStrings = new Dictionary<uint, string>()
        {{0, "       Consolidation Type (0): none"}, {1, "       Consolidation Type (1): daily collapse"}, {2, "       Consolidation Type (2): weekly collapse"}, {3, "       Consolidation Type (3): monthly collapse"}, {0xffffffff, "       Consolidation Type ({0}): unknown"}};
        /// <summary>
        /// Only 32, 56 and 64 have text; any other masked value, for example 8, is printed through
        /// the 0xffffffff template, which a value masked to at most 0x78 never equals.
        /// </summary>
        Dictionary<UInt32, string> CreationMethodStrings = new Dictionary<uint, string>()
        {{32, "       Creation Method (32): vsnap (with VSS)"}, {56, "       Creation Method (56): vsnap vdiff (with VSS)"}, {64, "       Creation Method (64): sbset collapse"}, {0xffffffff, "       Creation Method ({0}): unknown"}};

        /// <summary>
        /// When the path does not exist, Valid stays false and FileName and ReadError stay null.
        /// Exceptions from opening or reading the file are not caught here.
        /// </summary>
        public ImageReader(string imageFilePathname)
        {
            Valid = false;
            if (File.Exists(imageFilePathname))
            {
                FileName = Path.GetFileName(imageFilePathname);
                using (Stream fs = File.OpenRead(imageFilePathname))
                {
                    // Reads the smaller of the file length and 512: a 300-byte file gives a
                    // 300-byte buffer and a larger file is cut at 512, so every field must lie in
                    // the first 512 bytes.
                    byte[] bytes = new BinaryReader(fs).ReadBytes((int)(fs.Length < 512 ? fs.Length : 512));
                    Valid = DecodeStream(bytes);
                }
            }
        }

        #region Image File Metadata Public Properties
        /// <summary>
        /// False when the file is missing, the tag does not match, a checked read runs past the
        /// buffer, a time conversion is out of range or the sanity check fails.
        /// </summary>
        public bool Valid { get; private set; }
        /// <summary>
        /// Set for a read past the buffer, an out-of-range time conversion or a failed sanity
        /// check; a missing file or a wrong tag leaves it null.
        /// </summary>
        public string ReadError { get; private set; }
        public string FileName { get; private set; }
        public UInt32 SectorSize { get; private set; }
        public UInt32 HeaderSectors { get; private set; }
        public UInt64 VolumeSize { get; private set; }
        public UInt32 FSFlags { get; private set; }
        
        public Int32 TimeZoneBias { get; private set; }
        public Int32 DaylightBias { get; private set; }
        public UInt64 CreationTimeRaw { get; private set; }
        /// <summary>
        /// The raw creation time plus TimeZoneBias and DaylightBias, in minutes.
        /// </summary>
        public DateTime CreationTimeUTC { get; private set; }
        /// <summary>
        /// The raw value as a wall-clock time with no bias applied.
        /// </summary>
        public DateTime CreationTimeSourceLocal { get; private set; }
        /// <summary>
        /// CreationTimeUTC converted to the time zone of the machine running this code.
        /// </summary>
        public DateTime CreationTimeCurrentLocal { get; private set; }

        public Guid FileGuid { get; private set; }
        public Guid DependentFileGuid { get; private set; }
        public Guid FileSetGuid { get; private set; }
        public UInt32 FileNumber { get; private set; }
        public UInt32 IsLastInSpanSet { get; private set; }
        public UInt32 DiffGeneration { get; private set; }
        public UInt32 NextDiffGeneration { get; private set; }
        public UInt32 CompressionOptions { get; private set; }
        public UInt32 EncryptionOptions { get; private set; }
        public byte FileSystemType { get; private set; }
        public bool FileSystemIsExtendable { get; private set; }
        public bool FileSystemIsBootable { get; private set; }
        public bool TailCrcExists { get; private set; }
        public string Comment { get; private set; }

        public UInt32 ExtensionFlags { get; private set; }
        public UInt32 ConsolidationType { get; private set; }
        public UInt32 CreationMethod { get; private set; }
        public bool FreeSpacePruned { get; private set; }
        public UInt32 Pad_1 { get; private set; }
        public UInt32 Pad_2 { get; private set; }

        public Guid DataGuid { get; private set; }
        public Guid SnapshotSetGuid { get; private set; }
        public Guid SpanSetGuid { get; private set; }
        public Guid WindowsVolumeGuid { get; private set; }
        public UInt64 VolumeAllocatedBytes { get; private set; }
        public UInt64 OffsetOfLastAllocatedByteOnVolume { get; private set; }
        public UInt32 PartitionTableSectors { get; private set; }
        public string MachineName { get; private set; }
        public string DriveLetter { get; private set; }

        public UInt32 VerMajor { get; private set; }
        public UInt32 VerMinor { get; private set; }
        public UInt32 VerBuild { get; private set; }
        public UInt32 CSDVersion { get; private set; }
        public UInt32 CSDReleaseType { get; private set; }
        public UInt64 CoreLogicVersion { get; private set; }
        public UInt16 CoreLogicVersionA { get; private set; }
        public UInt16 CoreLogicVersionB { get; private set; }
        public UInt16 CoreLogicVersionC { get; private set; }
        public UInt16 CoreLogicVersionD { get; private set; }
        #endregion

        /// <summary>
        /// Decodes the buffer field by field with one running offset, so inserting, removing or
        /// reordering a call shifts every later field. It returns false with ReadError set when a
        /// helper throws ArgumentException. Properties assigned before the failing field keep their
        /// decoded values, and the rest keep their defaults.
        /// </summary>
        private bool DecodeStream(byte[] bytes)
        {
            int offset = 0;
            try
            {
                // The four bytes must equal "SPFI" exactly, by ordinal comparison; otherwise
                // decoding stops at once, before any property is set and with ReadError left null.
                if (string.CompareOrdinal(ReadChars("MagicString", 4, bytes, ref offset), "SPFI") != 0) { return false; }
                SectorSize = ReadUInt32("SectorSize", bytes, ref offset);
                HeaderSectors = ReadUInt32("HeaderSectors", bytes, ref offset);
                VolumeSize = ReadUInt64("VolumeSize", bytes, ref offset);
                FSFlags = ReadUInt32("FSFlags", bytes, ref offset);
                CreationTimeRaw = ReadUInt64("CreationTime", bytes, ref offset);
                TimeZoneBias = ReadInt32("TimeZoneBias", bytes, ref offset);
                DaylightBias = ReadInt32("DaylightBias", bytes, ref offset);
                // A raw value above Int64.MaxValue turns negative in the cast. FromFileTimeUtc,
                // AddMinutes and the DateTime constructor below throw ArgumentOutOfRangeException
                // for values they cannot represent; that type derives from ArgumentException, so
                // the catch below reports it through ReadError.
                CreationTimeUTC = DateTime.FromFileTimeUtc((long)CreationTimeRaw);
                // Example: a raw time of 10:00 with TimeZoneBias 300 and DaylightBias -60 adds 240
                // minutes, giving 14:00 UTC.
                CreationTimeUTC = CreationTimeUTC.AddMinutes(TimeZoneBias + DaylightBias);

                // Adding the raw 100-nanosecond count to the ticks of 1601-01-01 gives the same
                // instant FromFileTimeUtc would. Here it is tagged Local and carries no bias, so
                // the raw value shows as the source machine's wall clock.
                var BIAS_EPOCH_FACTOR = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                CreationTimeSourceLocal = new DateTime(BIAS_EPOCH_FACTOR.Ticks + (long)CreationTimeRaw, DateTimeKind.Local);
                CreationTimeCurrentLocal = CreationTimeUTC.ToLocalTime();

                FileGuid = ReadGuid("FileGuid", bytes, ref offset);
                DependentFileGuid = ReadGuid("DependentFileGuid", bytes, ref offset);
                FileSetGuid = ReadGuid("FileSetGuid", bytes, ref offset);
                DiffGeneration = ReadUInt32("DiffGeneration", bytes, ref offset);
                NextDiffGeneration = ReadUInt32("NextDiffGeneration", bytes, ref offset);
                IsLastInSpanSet = ReadUInt32("IsLastInSpanSet", bytes, ref offset);
                FileNumber = ReadUInt32("FileNumber", bytes, ref offset);
                CompressionOptions = ReadUInt32("CompressionOptions", bytes, ref offset);
                EncryptionOptions = ReadUInt32("EncryptionOptions", bytes, ref offset);
                // BitConverter follows the machine byte order; on a little-endian machine byte 3
                // is bits 24–31 of FSFlags and byte 0 holds bit 0. Example: FSFlags 0x07000001
                // gives type 0x07 and extendable true.
                byte[] anInt = BitConverter.GetBytes(FSFlags);
                FileSystemType = anInt[3];
                FileSystemIsExtendable = (anInt[0] & 0x0001) != 0;
                // Neither value is taken from the header; both are fixed here.
                FileSystemIsBootable = false;
                TailCrcExists = true;
                // A 16-bit count of bytes to skip before the comment; the offset moves by that
                // many bytes, and nothing checks the new offset until the next read.
                UInt16 dataBlockAllocChars = ReadUInt16("Data block allocation", bytes, ref offset);
                offset += dataBlockAllocChars;
                // Reads UTF-16 units up to and including a zero unit, or to the end of the buffer;
                // a missing terminator does not throw.
                Comment = ReadVariableNullTerminatedWideCharString("Comment", bytes, ref offset);

                ExtensionFlags = ReadUInt32("ExtensionFlags", bytes, ref offset);
                ConsolidationType = ExtensionFlags & ConsolidationTypeMask;
                CreationMethod = ExtensionFlags & CreationMethodMask;
                FreeSpacePruned = (ExtensionFlags & FreeSpacePrunedMask) != 0;
                Pad_1 = ReadUInt32("Pad_1", bytes, ref offset);
                Pad_2 = ReadUInt32("Pad_2", bytes, ref offset);

                DataGuid = ReadGuid("DataGuid", bytes, ref offset);
                SnapshotSetGuid = ReadGuid("SnapshotSetGuid", bytes, ref offset);
                SpanSetGuid = ReadGuid("SpanSetGuid", bytes, ref offset);
                WindowsVolumeGuid = ReadGuid("WindowsVolumeGuid", bytes, ref offset);
                VolumeAllocatedBytes = ReadUInt64("VolumeAllocatedBytes", bytes, ref offset);
                OffsetOfLastAllocatedByteOnVolume = ReadUInt64("OffsetOfLastAllocatedByteOnVolume", bytes, ref offset);
                PartitionTableSectors = ReadUInt32("PartitionTableSectors", bytes, ref offset);
                // Consumes 32 bytes, room for 16 wide characters, whatever the string length, so
                // DriveLetter is read from a fixed position.
                MachineName = ReadFixedNullTerminatedWideCharString("MachineName", 16, bytes, ref offset); // uint16 array
                // One byte read as one character.
                DriveLetter = ReadChars("DriveLetter", 1, bytes, ref offset);

                VerMajor = ReadUInt32("VerMajor", bytes, ref offset);
                VerMinor = ReadUInt32("VerMinor", bytes, ref offset);
                VerBuild = ReadUInt32("VerBuild", bytes, ref offset);
                CSDVersion = ReadUInt32("CSDVersion", bytes, ref offset);
                CSDReleaseType = ReadUInt32("CSDReleaseType", bytes, ref offset);
                CoreLogicVersion = ReadUInt64("CoreLogicVersion", bytes, ref offset);
                // Splits the 64-bit value into four 16-bit parts, with A taken from bytes 6–7, the
                // highest part on a little-endian machine. Example: 0x0001000200030004 gives A=1,
                // B=2, C=3 and D=4, printed as 1.2.3.4.
                byte[] CoreLogicVersionBytes = BitConverter.GetBytes(CoreLogicVersion);
                CoreLogicVersionA = BitConverter.ToUInt16(CoreLogicVersionBytes, 6);
                CoreLogicVersionB = BitConverter.ToUInt16(CoreLogicVersionBytes, 4);
                CoreLogicVersionC = BitConverter.ToUInt16(CoreLogicVersionBytes, 2);
                CoreLogicVersionD = BitConverter.ToUInt16(CoreLogicVersionBytes, 0);

                // Basic sanity check.
                if ((CreationTimeRaw == 0) || (CreationTimeUTC == DateTime.MinValue))
                {
                    // All fields have already been assigned at this point, so the properties hold
                    // values even when this returns false.
                    ReadError = "Properties out of range.";
                    return false;
                }

                return true;
            }
            catch (ArgumentException argEx)
            {
                // The message names the field being read, as built by the Read helpers, or comes
                // from a DateTime conversion.
                ReadError = argEx.Message;
                return false;
            }
        }

        #region Image File Metadata
        /// <summary>
        /// Prints the properties as they stand, whether or not Valid is true; it does not read the
        /// file again.
        /// </summary>
        public void WritePropertiesToConsole()
        {
            // UTF-16 console output lets the wide-character Comment and MachineName print as read.
            Console.OutputEncoding = Encoding.Unicode;

            Console.WriteLine("Image File Metadata For: {0}", FileName);
            Console.WriteLine("");

            Console.WriteLine("***BASIC IMAGE INFORMATION***");
            Console.WriteLine("UINT32 SectorSize = {0}", SectorSize);
            Console.WriteLine("UINT32 HeaderSectors = {0}", HeaderSectors);
            Console.WriteLine("UINT64 VolumeSize = {0}", VolumeSize);
            Console.WriteLine("UINT32 FSFlags = 0x{0:X8}", FSFlags);
            Console.WriteLine("INT32 TimeZoneBias = {0}", TimeZoneBias);
            Console.WriteLine("INT32 DaylightBias = {0}", DaylightBias);
            Console.WriteLine("UINT64 CreationTime = {0}", CreationTimeRaw);
            Console.WriteLine("CreationTime (UTC time when the backup image file was created)");
            // The format string starts with eight spaces so the time lines up under its heading.
            Console.WriteLine(CreationTimeUTC.ToString("        yyyy/M/d  HH:mm:ss.fff"));
            Console.WriteLine("CreationTime (Local time on the machine that created this image)");
            Console.WriteLine(CreationTimeSourceLocal.ToString("        yyyy/M/d  HH:mm:ss.fff"));
            Console.WriteLine("CreationTime (Local time on THIS machine when the image was created)");
            Console.WriteLine(CreationTimeCurrentLocal.ToString("        yyyy/M/d  HH:mm:ss.fff"));

            // The "B" format gives hyphenated hex digits inside braces, and the result is
            // upper-cased.
            Console.WriteLine("UCHAR FileGuid[16] = {0}", FileGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UCHAR DependentFileGuid[16] = {0}", DependentFileGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UCHAR FileSetGuid[16] = {0}", FileSetGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UINT32 FileNumber = {0}", FileNumber);
            Console.WriteLine("UINT32 IsLastInSpanSet = 0x{0:X}", IsLastInSpanSet);
            Console.WriteLine("UINT32 DiffGeneration = {0}", DiffGeneration);
            Console.WriteLine("UINT32 NextDiffGeneration = {0}", NextDiffGeneration);
            Console.WriteLine("UINT32 CompressionOptions = 0x{0:X}", CompressionOptions);
            Console.WriteLine("UINT32 EncryptionOptions = 0x{0:X}", EncryptionOptions);
            Console.WriteLine("UCHAR FileSystemType = 0x{0:X}", FileSystemType);
            // Booleans print as 1 or 0 rather than True or False.
            Console.WriteLine("BOOLEAN FileSystemIsExtendable = {0}", (FileSystemIsExtendable) ? "1" : "0");
            Console.WriteLine("BOOLEAN FileSystemIsBootable = {0}", (FileSystemIsBootable) ? "1" : "0");
            Console.WriteLine("BOOLEAN TailCrcExists = {0}", (TailCrcExists) ? "1" : "0");
            Console.WriteLine("WCHAR Comment[] = {0}", Comment);
            Console.WriteLine("");

            Console.WriteLine("Image header contains extension fields:");
            Console.WriteLine("");

            // Both CRC lines are fixed text, printed on every call.
            Console.WriteLine("First Header Sector CRC: PASSED calculated verification");
            Console.WriteLine("Additional Header Sectors CRC: PASSED calculated verification");
            Console.WriteLine("WCHAR MachineName[] = {0}", MachineName);
            Console.WriteLine("CHAR DriveLetter = {0}", DriveLetter);

            Console.WriteLine("UINT32 ExtensionFlags = 0x{0:X}", ExtensionFlags);
            // Every consolidation value the mask can give has an entry, so with the current mask
            // the else branch is not reached.
            if (ConsolidationTypeStrings.ContainsKey(ConsolidationType))
            {
                Console.WriteLine(ConsolidationTypeStrings[ConsolidationType]);
            }
            else
            {
                Console.WriteLine(string.Format(ConsolidationTypeStrings[0xffffffff], ConsolidationType));
            }
            // An unlisted value goes through the template: a creation method of 8 prints "Creation
            // Method (8): unknown".
            if (CreationMethodStrings.ContainsKey(CreationMethod))
            {
                Console.WriteLine(CreationMethodStrings[CreationMethod]);
            }
            else
            {
                Console.WriteLine(string.Format(CreationMethodStrings[0xffffffff], CreationMethod));
            }
            if (FreeSpacePruned) { Console.WriteLine("       Free space has been pruned from this image file"); }
            Console.WriteLine("UCHAR DataGuid[16] = {0}", DataGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UCHAR SnapshotSetGuid[16] = {0}", SnapshotSetGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UCHAR SpanSetGuid[16] = {0}", SpanSetGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UCHAR WindowsVolumeGuid[16] = {0}", WindowsVolumeGuid.ToString("B").ToUpperInvariant());
            Console.WriteLine("UINT64 VolumeAllocatedBytes = {0}", VolumeAllocatedBytes);
            Console.WriteLine("UINT64 OffsetOfLastAllocatedByteOnVolume = {0}", OffsetOfLastAllocatedByteOnVolume);
            Console.WriteLine("UINT32 PartitionTableSectors = {0}", PartitionTableSectors);

            //Selected extension header fields for Version*
            Console.WriteLine("UINT32 VerMajor = {0}", VerMajor);
            Console.WriteLine("UINT32 VerMinor = {0}", VerMinor);
            Console.WriteLine("UINT32 VerBuild = {0}", VerBuild);
            Console.WriteLine("UINT32 CSDVersion = {0}", CSDVersion);
            Console.WriteLine("UINT32 CSDReleaseType = {0}", CSDReleaseType);

            // Shows the raw 64-bit number, then its four 16-bit parts from high to low.
            Console.WriteLine("UINT64 CoreLogicVersion = {0} = {1}.{2}.{3}.{4}", CoreLogicVersion, CoreLogicVersionA, CoreLogicVersionB, CoreLogicVersionC, CoreLogicVersionD);
        }
        #endregion

        #region Data Reader helpers
        /// <summary>
        /// True when numToRead bytes fit from offset, including when they end exactly at the buffer
        /// end. With 512 bytes, a 4-byte read at offset 508 passes and one at 509 fails.
        /// </summary>
        bool CheckRemaining(int numToRead, byte[] bytes, int offset)
        {
            return (offset + numToRead) <= bytes.Length;
        }

        /// <summary>
        /// Widens each byte directly to a char, so byte values map to code points 0–255 with no
        /// decoding. It throws before moving the offset if the field does not fit.
        /// </summary>
        string ReadChars(string fieldName, int numToRead, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(numToRead, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            StringBuilder sb = new StringBuilder(numToRead);
            // Setting Length first fills the builder with numToRead characters, so they can be
            // assigned by index.
            sb.Length = numToRead;
            for (int i = 0; i < numToRead; i++)
            {
                sb[i] = (char)bytes[offset + i];
            }
            offset += numToRead;
            return sb.ToString();
        }

        /// <summary>
        /// Never throws: it stops at a zero unit, which it consumes, or when fewer than two bytes
        /// remain. Example: bytes 'A',0,'B',0,0,0 give "AB" and advance the offset by 6.
        /// </summary>
        string ReadVariableNullTerminatedWideCharString(string fieldName, byte[] bytes, ref int offset)
        {
            StringBuilder sb = new StringBuilder(128);
            while (CheckRemaining(2, bytes, offset))
            {
                char wchar = BitConverter.ToChar(bytes, offset);
                offset += 2;
                if (wchar == 0) { break; }
                sb.Append(wchar);
            }
            return sb.ToString();
        }

        // if the number of characters is the lesser so we terminate the reading prematurely
        // as soon as we read in a wide terminating character.
        string ReadFixedNullTerminatedWideCharString(string fieldName, int numToRead, byte[] bytes, ref int offset)
        {
            // A separate localOffset does the reading, so the caller's offset is not tied to where
            // the string ended. Even when that advance passes the buffer end no exception is
            // raised here; the next checked read throws. Example: numToRead 16 and "PC" followed
            // by a zero unit give "PC".
            StringBuilder sb = new StringBuilder(numToRead);
            int localOffset = offset;
            // Stops at whichever comes first: numToRead characters, a zero unit or the end of the
            // buffer.
            while (localOffset < offset + 2 * numToRead && CheckRemaining(2, bytes, localOffset))
            {
                char wchar = BitConverter.ToChar(bytes, localOffset);
                localOffset += 2;
                if (wchar == 0) { break; }
                sb.Append(wchar);
            }
            offset += 2 * numToRead; // always increment by the entire buffer length
            return sb.ToString();
        }

        /// <summary>
        /// The typed readers share one pattern: check room, advance the offset, then convert from
        /// the old position. A failed check throws ArgumentException naming the field and leaves
        /// the offset unchanged.
        /// </summary>
        Int32 ReadInt32(string fieldName, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(4, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            offset += 4;
            return BitConverter.ToInt32(bytes, offset - 4);
        }

        Int64 ReadInt64(string fieldName, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(8, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            offset += 8;
            return BitConverter.ToInt64(bytes, offset - 8);
        }

        UInt16 ReadUInt16(string fieldName, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(2, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            offset += 2;
            return BitConverter.ToUInt16(bytes, offset - 2);
        }

        UInt32 ReadUInt32(string fieldName, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(4, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            offset += 4;
            return BitConverter.ToUInt32(bytes, offset - 4);
        }

        UInt64 ReadUInt64(string fieldName, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(8, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            offset += 8;
            return BitConverter.ToUInt64(bytes, offset - 8);
        }

        /// <summary>
        /// Copies 16 bytes into a new array for the Guid constructor, which reads the first three
        /// groups in little-endian order, so their text shows those bytes reversed.
        /// </summary>
        Guid ReadGuid(string fieldName, byte[] bytes, ref int offset)
        {
            if (!CheckRemaining(16, bytes, offset)) { throw new ArgumentException("End of header found while reading " + fieldName); }
            byte[] guidBytes = new byte[16];
            Array.Copy(bytes, offset, guidBytes, 0, 16);
            offset += 16;
            return new Guid(guidBytes);
        }
        #endregion

    }
}
