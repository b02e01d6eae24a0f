/*
 * Parses a binary record held in memory by moving a read cursor forward through the bytes this
 * list holds. The typed readers return false when too few bytes remain, and each sets its out
 * value to a default first. The cursor stays past whatever was read before a failure. Integers are
 * stored big-endian, and strings and nested streams carry a 32-bit length prefix. Arrays carry a
 * 32-bit count prefix, so composite readers chain the primitive ones in field order, and SeekBegin
 * rewinds to reread from the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

namespace Backup.Util
{
    public class ByteStream : List<byte>
    {
        /// <summary>
        /// Session IDs are read as exactly this many raw bytes, with no length prefix.
        /// </summary>
        private const int EFS_SESSIONID_SIZE = 16;

        /// <summary>
        /// Offset of the next unread byte; Read advances it only while it stays within Count, and
        /// bytes appended later with List methods become readable without moving it.
        /// </summary>
        int _position;

        public ByteStream()
        {
            _position = 0;
        }

        public ByteStream(List<byte> bytes)
        {
            AddRange(bytes);
            _position = 0;
        }

        public ByteStream(byte[] bytes)
        {
            AddRange(bytes);
            _position = 0;
        }

        public ByteStream(int capacity)
            : base(capacity)
        {
            _position = 0;
        }

        /// <summary>
        /// Throws ArgumentException for a missing file; an empty file gives false and a null value,
        /// any other size gives true with the cursor at 0.
        /// </summary>
        public static bool LoadFromFile(string pathName, out ByteStream value)
        {
            value = null;

            if (!File.Exists(pathName))
                throw new ArgumentException(string.Format("File \"{0}\" does not exist.", pathName));

            value = new ByteStream(File.ReadAllBytes(pathName));

            if (value.Count == 0)
            {
                value = null;
                return false;
            }

            return true;
        }

		/// <summary>
		/// A length prefix over 64000 is cut to 64000 for the value; all the stored bytes are
		/// consumed.
		/// </summary>
		public bool ReadString(out string value)
		{
			value = null;

			int length;
			// A negative length makes the following Read fail, so the result is false with the
			// prefix already consumed. Example: a prefix of 70000 consumes 70000 bytes but decodes
			// only the first 64000.
			if (!ReadInt32(out length))
				return false;

			int storedLength = length;
			if (length > 64000)
				length = 64000;

            List<byte> bytes;
            if (!Read(out bytes, storedLength))
                return false;

			// Encoding.Default is used, so the decoded text depends on the runtime and the
			// machine's default encoding.
			value = Encoding.Default.GetString(bytes.ToArray(), 0, length);

			return true;
		}

		/// <summary>
		/// When an element fails, the list comes back null and the result is false.
		/// </summary>
		public bool ReadStringArray(out List<string> list)
		{
			list = null;

			int count;
			if (!ReadInt32(out count))
				return false;

			bool ret = true;
			// InitialCapacity bounds the preallocation by the bytes left, so a corrupt count can't
			// force a huge list; a count of zero or below returns true with an empty list.
			list = new List<string>(InitialCapacity(count));

			for (int i = 0; i < count && ret; i++)
			{
				string value;
				if ((ret = ReadString(out value)))
					list.Add(value);
			}

			if (!ret)
				list = null;

			return ret;
		}

		public bool ReadStringDictionary(out Dictionary<string, string> dictionary)
		{
			dictionary = null;

			int count;
			if (!ReadInt32(out count))
				return false;

			bool ret = true;
			dictionary = new Dictionary<string, string>();

			for (int i = 0; i < count && ret; i++)
			{
				string key = "", value = "";
				// The key is read before the value; a repeated key makes Dictionary.Add throw
				// ArgumentException instead of returning false.
				if ((ret = ReadString(out key) && ReadString(out value)))
					dictionary.Add(key, value);
			}

			if (!ret)
				dictionary = null;

			return ret;
		}

		public bool ReadByte(out byte value)
		{
			value = 0;

			List<byte> bytes;
			if (!Read(out bytes, 1))
				return false;

			value = bytes[0];

			return true;
		}

		public bool ReadUInt16(out UInt16 value)
		{
			value = 0;
			List<byte> bytes;
			if (!Read(out bytes, 2))
				return false;

			// Values are stored big-endian: on little-endian machines the bytes are reversed
			// before conversion, so 0x01 0x02 gives 258.
			if (BitConverter.IsLittleEndian)
				bytes.Reverse();

			value = (UInt16)BitConverter.ToInt16(bytes.ToArray(), 0);

			return true;
		}

		public bool ReadInt32(out int value)
		{
			value = 0;
			
			List<byte> bytes;
			if (!Read(out bytes, 4))
				return false;

			if (BitConverter.IsLittleEndian)
				bytes.Reverse();

			value = BitConverter.ToInt32(bytes.ToArray(), 0);

			return true;
		}

		public bool ReadInt64(out long value)
		{
			value = 0;
			
			List<byte> bytes;
			if (!Read(out bytes, 8))
				return false;

			if (BitConverter.IsLittleEndian)
				bytes.Reverse();

			value = BitConverter.ToInt64(bytes.ToArray(), 0);

			return true;
		}

		public bool ReadInt64Array(out List<long> list)
		{
			list = null;

			int count;
			if (!ReadInt32(out count))
				return false;

			bool ret = true;
			list = new List<long>(InitialCapacity(count));

			for (int i = 0; i < count && ret; i++)
			{
				long value;
				if ((ret = ReadInt64(out value)))
					list.Add(value);
			}

			if (!ret)
				list = null;

			return ret;
		}

		public bool ReadDouble(out double value)
		{
			value = 0;

			List<byte> bytes;
			if (!Read(out bytes, 8))
				return false;

			// The eight bytes go to BitConverter in stored order, without the reversal the integer
			// readers apply, so they are read in the machine's own byte order.
			value = BitConverter.ToDouble(bytes.ToArray(), 0);

			return true;
		}

		public bool ReadDate(out DateTime date)
		{
			date = DateTime.MinValue;

			UInt16 year;
			byte month, day;
			if (!ReadUInt16(out year) || !ReadByte(out month) || !ReadByte(out day))
				return false;

			// A zero year, month or day leaves DateTime.MinValue while still returning true; other
			// out-of-range parts make the DateTime constructor throw.
			if (year != 0 && month != 0 && day != 0)
				date = new DateTime(Convert.ToInt16(year), Convert.ToInt16(month), Convert.ToInt16(day));

			return true;
		}

		public bool ReadTime(out TimeSpan time)
		{
			time = TimeSpan.MinValue;

			byte hour, minute, second, hundredth;
			if (!ReadByte(out hour) || !ReadByte(out minute) || !ReadByte(out second) || !ReadByte(out hundredth))
				return false;

			// Hundredths are scaled to milliseconds, so 25 becomes 250 ms; unlike ReadDate there
			// is no zero check.
			time = new TimeSpan(0, Convert.ToInt32(hour), Convert.ToInt32(minute), Convert.ToInt32(second), 10 * Convert.ToInt32(hundredth));

			return true;
		}

		public bool ReadDateTime(out DateTime datetime)
		{
			datetime = DateTime.MinValue;
			
			UInt16 year;
			byte month, day, hour, minute, second, hundredth;
			// Nine bytes in this order: a 2-byte year, then one byte each for month, day, hour,
			// minute, second and hundredths.
			if (!ReadUInt16(out year) || !ReadByte(out month) || !ReadByte(out day) || !ReadByte(out hour) || !ReadByte(out minute) || !ReadByte(out second) || !ReadByte(out hundredth))
				return false;

			if (year != 0 && month != 0 && day != 0)
				datetime = new DateTime(Convert.ToInt16(year), Convert.ToInt16(month), Convert.ToInt16(day), Convert.ToInt32(hour), Convert.ToInt32(minute), Convert.ToInt32(second), 10 * Convert.ToInt32(hundredth));

			return true;
		}

		public bool ReadDateTimeArray(out List<DateTime> list)
		{
			list = null;

			int count;
			if (!ReadInt32(out count))
				return false;

			bool ret = true;
			list = new List<DateTime>(InitialCapacity(count));

			for (int i = 0; i < count && ret; i++)
			{
				DateTime value;
				if ((ret = ReadDateTime(out value)))
					list.Add(value);
			}

			if (!ret)
				list = null;

			return ret;
		}

		public bool ReadBool(out bool value)
		{
			value = false;

			byte item;
			if (ReadByte(out item))
			{
				value = item != 0;
				return true;
			}

			return false;
		}

		public bool ReadSessionId(out List<byte> sessionId)
		{
			return Read(out sessionId, EFS_SESSIONID_SIZE);
		}

		/// <summary>
		/// Consumes a status record of reason, code, type, length, title and fatal fields and
		/// discards them; placeholder stays false, and only the return value reports whether all
		/// fields were present.
		/// </summary>
		public bool ReadRetCode(out bool placeholder)
		{
			placeholder = false;

			int reason, code;
			string type;
			int length;
			string title;
			bool fatal;
			if (!ReadInt32(out reason) || !ReadInt32(out code) || !ReadString(out type) || !ReadInt32(out length) || !ReadString(out title) || !ReadBool(out fatal))
				return false;

			return true;
		}

		/// <summary>
		/// If the length is bad, the result is false with a null stream, and the length prefix has
		/// already been consumed.
		/// </summary>
		public bool ReadByteStream(out ByteStream stream)
		{
			stream = null;

			int length;
			if (!ReadInt32(out length))
				return false;

			if (!Read(out stream, length))
				return false;

			return true;
		}

		public bool ReadByteStreamArray(out List<ByteStream> list)
		{
			list = null;

			int count;
			if (!ReadInt32(out count))
				return false;

			bool ret = true;
			list = new List<ByteStream>(InitialCapacity(count));

			for (int i = 0; i < count && ret; i++)
			{
				ByteStream value;
				if ((ret = ReadByteStream(out value)))
					list.Add(value);
			}

			if (!ret)
				list = null;

			return ret;
		}

		/// <summary>
		/// Copies the next readBytes bytes and advances the cursor only on success; comparing
		/// against Count - _position avoids overflowing the sum. A request of zero succeeds with an
		/// empty list.
		/// </summary>
		bool Read(out List<byte> bytes, int readBytes)
		{
			bytes = null;

			if (readBytes < 0 || readBytes > Count - _position)
				return false;

			bytes = new List<byte>(readBytes);
            bytes.AddRange(GetRange(_position, readBytes));
			_position += readBytes;

			return true;
		}

        /// <summary>
        /// Same as the list overload but yields a ByteStream with its own cursor at 0, so nested
        /// records can be parsed independently.
        /// </summary>
        bool Read(out ByteStream bytes, int readBytes)
        {
            bytes = null;

            if (readBytes < 0 || readBytes > Count - _position)
                return false;

            bytes = new ByteStream(readBytes);
            bytes.AddRange(GetRange(_position, readBytes));
            _position += readBytes;

            return true;
        }

		/// <summary>
		/// Example: count 1000000 with 40 bytes left gives 40; a negative count gives 0.
		/// </summary>
		private int InitialCapacity(int count)
		{
			return Math.Max(0, Math.Min(count, Count - _position));
		}

		public int SeekBegin()
		{
			_position = 0;
			
			return _position;
		}

		public int Current
		{
			get { return _position; }
		}
	}
}
