using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.IO;

namespace Backup.Util
{
    /// <summary>
    /// Wraps a native registry key handle for use through IRegistryKey. Instances come only from
    /// OpenBaseKey, OpenSubKey and CreateSubKey. Call Close to flush and release the handle.
    /// </summary>
    public class RegistryKeyEx : IRegistryKey, IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RegistryKeyEx));

        /// <summary>
        /// Registry key handle:  Only valid for this instance, closed upon disposal.
        /// </summary>
        private UIntPtr _keyHandle;

        #region Constructor

        // Private constructor:  Only RegistryKeyEx itself can create an instance
        private RegistryKeyEx(UIntPtr registryKeyHandle, String name)
        {
            _keyHandle = registryKeyHandle;
            this.Name = name;
        }
        #endregion Constructor

        #region Dispose pattern

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~RegistryKeyEx()
        {
            Dispose(false);
        }

        /// <summary>
        /// Also called by the finalizer
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Free registry handle
            if (_keyHandle != UIntPtr.Zero)
            {
                NativeMethods.RegCloseKey(_keyHandle);
                _keyHandle = UIntPtr.Zero;
            }
        }
        #endregion Dispose pattern

        #region Properties


        /// <summary>
        /// Returns the pathname of the registry key
        /// </summary>
        public String Name
        {
            get;
            private set;
        }
        #endregion Properties

        #region Methods

        public void Close()
        {
            // Free registry handle
            if (_keyHandle != UIntPtr.Zero)
            {
                // The key is flushed before it is closed. Clearing the handle afterwards makes a
                // second Close do nothing.
                NativeMethods.RegFlushKey(_keyHandle);
                NativeMethods.RegCloseKey(_keyHandle);
            }
            _keyHandle = UIntPtr.Zero;
        }

        /// <summary>
        /// Creates or opens the specified subkey of the current key.
        /// </summary>
        /// <returns></returns>
        public IRegistryKey CreateSubKey(String name)
        {
            UIntPtr subKeyHandle;

            // Create subkey with full access 
            NativeMethods.REGSAM regsam = NativeMethods.REGSAM.READ_CONTROL
                                          | NativeMethods.REGSAM.KEY_QUERY_VALUE
                                          | NativeMethods.REGSAM.KEY_SET_VALUE
                                          | NativeMethods.REGSAM.KEY_CREATE_SUB_KEY
                                          | NativeMethods.REGSAM.KEY_ENUMERATE_SUB_KEYS
                                          | NativeMethods.REGSAM.KEY_NOTIFY;
            UInt32 dwDisposition;
            int result = NativeMethods.RegCreateKeyEx
            (
                // A valid registry handle containing the path and mode for the required key
                _keyHandle,

                // The name of the key to be opened or created. 
                name,

                0, // reserved

                // The name of the class of the key that is being created.
                // This parameter can be ignored. 
                "",

                // The special options to be applied when creating the new key. 
                0,

                regsam,

                // A pointer to a SECURITY_ATTRIBUTES structure that 
                // determines whether the returned handle can be inherited. 
                // If lpSecurityAttributes is NULL, the handle cannot be inherited.
                IntPtr.Zero,

                // Variable that receives the handle to the opened or created key. 
                out subKeyHandle,

                // Variable that receives the created status 
                out dwDisposition
                );
            if (result == 0)
            {
                // Name is for display only and is built with a backslash separator. It is never
                // passed back to the native API.
                return new RegistryKeyEx(subKeyHandle, Path.Combine(this.Name, name));
            }
            else
            {
                // Any failure, including access denied, gives null rather than an exception.
                return null;
            }
        }

        public void DeleteSubKey(String name)
        {
            NativeMethods.REGSAM regsam = NativeMethods.REGSAM.NONE;
            // RegDeleteKeyEx does not delete recursively, so the named key must have no subkeys of
            // its own.
            NativeMethods.RegDeleteKeyEx
            (
                // A handle to the key where this function starts deleting subkeys.
                _keyHandle,

                // The name of the key to be deleted.
                name,

                // The access rights of the key to be deleted. 
                regsam,

                // [IN] Reserved; must be zero.
                0
            );
        }

        /// <summary>
        /// Populates an array of strings with the names of all the subkeys of the current key.
        /// </summary>
        /// <returns></returns>
        public String[] GetSubKeyNames()
        {
            uint subKeyCount, maxSubKeyLength, dummyLength;
            if (NativeMethods.RegQueryInfoSubKeys(_keyHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out subKeyCount, out maxSubKeyLength, out dummyLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
            {
                if (subKeyCount == 0)
                {
                    // A key with no subkeys gives null, not an empty array, and callers must
                    // handle that.
                    return null;
                }
                // RegQueryInfoKey reports the longest name without its terminating null, so one
                // character is added for the buffer.
                maxSubKeyLength++;

                StringBuilder subKeyName = new StringBuilder((int)maxSubKeyLength);
                String[] subKeyNames = new String[subKeyCount];
                for (uint i = 0; i < subKeyCount; i++)
                {
                    // The enumeration call overwrites the length with the actual name length, so
                    // it is reset to the buffer size before every index.
                    uint subKeyLength = maxSubKeyLength;
                    NativeMethods.RegEnumKeyNames(_keyHandle, i, subKeyName, ref subKeyLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    // An entry stays null when no name was read at that index.
                    if (subKeyName.Length > 0)
                    {
                        subKeyNames[i] = subKeyName.ToString();
                    }
                }
                _logger.Debug(String.Format("Retrieving subkey name for HKEY {0}, returning array", _keyHandle.ToString()));
                return subKeyNames;
            }
            _logger.Debug(String.Format("Retrieving subkey names for HKEY {0}, RegQueryInfoKey failed", _keyHandle.ToString()));
            return null;
        }


        /// <summary>
        /// Populates an array of strings with the names of all the values associated with this key.
        /// </summary>
        /// <returns>
        /// An array of strings that contains the names of the values.
        /// </returns>
        public String[] GetValueNames()
        {
            _logger.Debug(String.Format("Retrieving value names for HKEY {0} {1}", _keyHandle.ToString(), Name));
            uint lpcValues, lpcbMaxValueNameLen, lpcbMaxValueLen;
            if (NativeMethods.RegQueryInfoValues(_keyHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out lpcValues, out lpcbMaxValueNameLen, out lpcbMaxValueLen, IntPtr.Zero, IntPtr.Zero) == 0)
            {
                _logger.Debug(String.Format("Retrieving value names for HKEY {0}, RegQueryInfoKey succeeded, {1} values found, max length {2}", _keyHandle.ToString(), lpcValues, lpcbMaxValueNameLen));
                if (lpcValues == 0)
                {
                    // A key with no values gives null, not an empty array, and callers must handle
                    // that.
                    return null;
                }
                // RegQueryInfoKey reports the longest name without its terminating null, so one
                // character is added for the buffer.
                lpcbMaxValueNameLen++;

                StringBuilder valueName = new StringBuilder((int)lpcbMaxValueNameLen);
                String[] valueNames = new String[lpcValues];
                for (uint i = 0; i < lpcValues; i++)
                {
                    _logger.Debug(String.Format("Retrieving value name for HKEY {0}, index {1}", _keyHandle.ToString(), i));
                    // The enumeration call overwrites the length with the actual name length, so
                    // it is reset to the buffer size before every index.
                    uint valueNameBufferLength = lpcbMaxValueNameLen;
                    NativeMethods.RegEnumValueNames(_keyHandle, i, valueName, ref valueNameBufferLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    // An entry stays null when no name was read at that index.
                    if (valueName.Length > 0)
                    {
                        valueNames[i] = valueName.ToString();
                    }
                }
                _logger.Debug(String.Format("Retrieving value name for HKEY {0}, returning array", _keyHandle.ToString()));
                return valueNames;
            }
            _logger.Debug(String.Format("Retrieving value names for HKEY {0}, RegQueryInfoKey failed", _keyHandle.ToString()));
            return null;
        }

        /// <summary>
        /// Retrieves the specified value. 
        /// </summary>
        /// <param name="name">Value name</param>
        /// <returns>Value item - could be cast to appropriate type</returns>
        public Object GetValue(String name)
        {
            return GetValue(name, null);
        }

        /// <summary>
        /// Retrieves the specified value. 
        /// </summary>
        /// <param name="name">Value name</param>
        /// <param name="defaultValue">Value to return if no value store at subkey\name</param>
        /// <returns>Value item - could be cast to appropriate type</returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        public Object GetValue(String name, Object defaultValue)
        {
            _logger.Debug(string.Format("Retrieving value for {0}", name));
            RegistryValueKind kind;
            uint dataSize = 0;

            // This first call passes no buffer, so it only reports the value's type and its
            // required size in bytes. A nonzero result, such as a missing value, gives
            // defaultValue.
            if (NativeMethods.RegQueryValueEx(_keyHandle, name, IntPtr.Zero, out kind, IntPtr.Zero, ref dataSize) != 0)
            {
                return defaultValue;
            }
            _logger.Debug(string.Format("{0} requires {1} bytes for storage", name, dataSize));

            // A value stored with no data also gives defaultValue, whatever its type.
            if (dataSize == 0)
            {
                return defaultValue;
            }

            // Why is this required?  Previous instances of this code didn't need it and no documentation suggests it's needed.  
            // Nonetheless, without it:
            // (1) queryDataSize is 4-bytes too small and RegQueryValueEx fails.
            // (2) This failure is silent.  The registry value is not retrieved and allocData is not touched.
            dataSize += 4;

            // Allocated space to store the value
            IntPtr allocData = Marshal.AllocHGlobal((int)dataSize);

            // Zero dataSize bytes
            for (int i = 0; i < dataSize; i++)
            {
                // Zero-filling means string data that lacks its own terminator still ends in null
                // bytes. The decoders below stop there.
                Marshal.WriteByte(allocData, i, (byte) 0);
            }
            _logger.Debug(string.Format("Storage allocated for {0}", name));

            // Get data
            if (NativeMethods.RegQueryValueEx(_keyHandle, name, IntPtr.Zero, out kind, allocData, ref dataSize) != 0)
            {
                Marshal.FreeHGlobal(allocData);
                return defaultValue;
            }
            _logger.Debug(string.Format("Storage filled for {0}. Decoding registry type {1}.", name, kind.ToString()));

            // Retrieved data will be decoded into value
            Byte[] data = new Byte[dataSize];
            // The second query rewrote dataSize with the byte count actually returned. The array
            // takes that size, not the padded allocation size.
            Marshal.Copy(allocData, data, 0, (int)dataSize);
            Marshal.FreeHGlobal(allocData);

            // Debug: output some data
            String cf = string.Format("Data for {0} transferred to byte[].", name);
            for (int i = 0; i < 4 && i < data.Count(); i++)
            {
                cf += string.Format(" {0:x}", data[i]);
            }
            _logger.Debug(cf);

            // Translate returned byte[] into type appropriate object
            switch (kind)
            {
                case RegistryValueKind.Binary:
                    _logger.Debug(string.Format("Returning {1} element byte[] for {0}.", name, data.Count()));
                    return data;
                case RegistryValueKind.DWord:
                    // The four bytes are reinterpreted as unsigned. Example: FF FF FF FF returns
                    // 4294967295.
                    Int32 dwordValue = BitConverter.ToInt32(data, 0);
                    _logger.Debug(string.Format("Returning DWORD for {0}.", name));
                    return (UInt32)dwordValue;
                case RegistryValueKind.MultiString:
                    var stringList = new List<String>();
                    StringBuilder multiStringValue = new StringBuilder();
                    // Data is read as UTF-16 little-endian, two bytes per character. A zero
                    // character followed by another ends the list. A single zero character ends
                    // one string. Example: bytes for "ab\0c\0\0" give {"ab",
                    // "c"}.
                    for (int i = 0; i < data.Count() - 2; i += 2) // -2 because data[i + 2] must not exceed data
                    {
                        if ((BitConverter.ToChar(data, i) == 0) && (BitConverter.ToChar(data, i + 2) == 0))
                        {
                            stringList.Add(multiStringValue.ToString());
                            break;
                        }
                        else if (BitConverter.ToChar(data, i) == 0)
                        {
                            stringList.Add(multiStringValue.ToString());
                            multiStringValue.Length = 0;
                        }
                        else
                        {
                            multiStringValue.Append(BitConverter.ToChar(data, i));
                        }
                    }

                    // A value holding no strings gives defaultValue, not an empty array.
                    if (stringList.Count == 0)
                    {
                        _logger.Debug(string.Format("Returning default value for {0}.", name));
                        return defaultValue;
                    }
                    _logger.Debug(string.Format("Returning {1} element string[] for {0}.", name, stringList.Count()));
                    return stringList.ToArray();
                case RegistryValueKind.QWord:
                    Int64 qwordValue = BitConverter.ToInt64(data, 0);
                    _logger.Debug(string.Format("Returning DWORD for {0}.", name));
                    return (UInt64)qwordValue;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    _logger.Debug(string.Format("Coercing to string type for {0}", name));
                    StringBuilder stringValue = new StringBuilder();
                    // Decoding stops at the first zero character or at the end of data, whichever
                    // comes first.
                    for (int i = 0; i < data.Count(); i += 2)
                    {
                        if (BitConverter.ToChar(data, i) == 0)
                        {
                            break;
                        }
                        stringValue.Append(BitConverter.ToChar(data, i));
                    }
                    if (kind == RegistryValueKind.ExpandString)
                    {
                        // Environment references are expanded with this process's variables on
                        // read. SetValue stores text unexpanded.
                        stringValue = new StringBuilder(Environment.ExpandEnvironmentVariables(stringValue.ToString()));
                    }
                    _logger.Debug(string.Format("Returning string for {0}.", name));
                    return stringValue.ToString();
            }

            // data was retrieved as byte[] but Type[] is unknown
            _logger.Debug(string.Format("Returning default value for {0}.", name));
            return defaultValue;
        }

        private static UIntPtr RegistryHive2UIntPtr(RegistryHive value)
        {
            // Registry hive enum values are negative as Int32. The byte round trip reads the same
            // bit pattern as UInt32, so the predefined handle value keeps its 32 bits without sign
            // extension.
            return (UIntPtr) BitConverter.ToUInt32(BitConverter.GetBytes((Int32)value), 0);
        }

        /// <summary>
        /// Used to look up names to return for the base keys returned by OpenBaseKey
        /// </summary>
        static Dictionary<RegistryHive, string> baseKeyNameDictionary = new Dictionary<RegistryHive, string>()
        {
            {RegistryHive.ClassesRoot, "HKEY_CLASSES_ROOT" },
            {RegistryHive.CurrentUser, "HKEY_CURRENT_USER" },
            {RegistryHive.LocalMachine, "HKEY_LOCAL_MACHINE" },
            {RegistryHive.Users, "HKEY_USERS" },
            {RegistryHive.CurrentConfig, "HKEY_CURRENT_CONFIG" }
        };

        public static IRegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            UIntPtr keyResult;
            // RegistryView.Registry32 and Registry64 are the WOW64 view flags, and Default is
            // zero. OR-ing the view into the access mask is what picks the 32- or 64-bit hive.
            NativeMethods.REGSAM regsam = (NativeMethods.REGSAM)(
                (UInt32)(NativeMethods.REGSAM.KEY_QUERY_VALUE | NativeMethods.REGSAM.KEY_ENUMERATE_SUB_KEYS | NativeMethods.REGSAM.KEY_READ) | (UInt32)view
                );
            if (NativeMethods.RegOpenKeyEx(RegistryHive2UIntPtr(hKey), "", 0, regsam, out keyResult) == 0)
            {
                // Only the five hives in baseKeyNameDictionary are listed. Any other hive throws
                // KeyNotFoundException here, after the handle has already been opened.
                return new RegistryKeyEx(keyResult, baseKeyNameDictionary[hKey]);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// This is an instance form for IRegistryKey callers. It does not use this key's handle.
        /// </summary>
        public IRegistryKey OpenLocalBaseKey(RegistryHive hKey, RegistryView view)
        {
            return OpenBaseKey(hKey, view);
        }

        public IRegistryKey OpenSubKey(String name)
        {
            return OpenSubKey(name, false);
        }

        public IRegistryKey OpenSubKey(String name, Boolean writable)
        {
            UIntPtr keyResult;
            NativeMethods.REGSAM regsam = NativeMethods.REGSAM.KEY_READ;
            if (writable)
            {
                regsam = regsam | NativeMethods.REGSAM.KEY_WRITE;
            }
            // A missing key and a refused access both give null. Asking for writable adds
            // KEY_WRITE, which can be refused where read access alone is allowed.
            if (NativeMethods.RegOpenKeyEx(_keyHandle, name, 0, (NativeMethods.REGSAM)regsam, out keyResult) == 0)
            {
                return new RegistryKeyEx(keyResult, Path.Combine(Name, name));
            }
            else
            {
                return null;
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        public void SetValue(String name, Object value, RegistryValueKind kind)
        {
            int dataLength = 0;
            IntPtr lpData = IntPtr.Zero;

            switch (kind)
            {
                case RegistryValueKind.Binary:
                    Byte[] byteData = (Byte[])value;
                    dataLength = byteData.Count();
                    lpData = Marshal.AllocHGlobal(dataLength);
                    Marshal.Copy(byteData, 0, lpData, dataLength);
                    break;
                case RegistryValueKind.DWord:
                    // Convert.ToUInt32 throws OverflowException for negative or oversized numbers,
                    // before anything is allocated.
                    UInt32 uint32Data = Convert.ToUInt32(value);
                    dataLength = 4; // Size of DWORD
                    lpData = Marshal.AllocHGlobal(dataLength);
                    Marshal.Copy(BitConverter.GetBytes(uint32Data), 0, lpData, dataLength);
                    break;
                case RegistryValueKind.MultiString:
                    IEnumerable<String> stringsData = (IEnumerable<String>)value;
                    // An empty sequence leaves lpData zero, so nothing is written. If every string
                    // is empty, strData is "" and only a 2-byte terminator is stored.
                    if (stringsData.Count() > 0)
                    {
                        int[] count = new int[stringsData.Count()];
                        StringBuilder strData = new StringBuilder();
                        dataLength = 1;
                        int subStringCount = 0;
                        foreach (String subStr in stringsData)
                        {
                            // Empty strings are ignored
                            if (subStr.Length > 0)
                            {
                                strData.AppendFormat("{0}+", subStr);
                                count[subStringCount++] = subStr.Length;
                            }
                        }
                        // Each kept string was followed by a '+' placeholder, and
                        // StringToHGlobalUni adds one null character. The loop then overwrites
                        // each placeholder with a null, using the stored lengths rather than
                        // searching. A '+' inside a string is therefore left intact. Example:
                        // {"ab", "c"} builds "ab+c+", so dataLength is 2*(5+1)=12 bytes.
                        // Characters 2 and 4 become nulls, giving "ab\0c\0\0".
                        dataLength = 2 * (strData.Length + 1);
                        lpData = Marshal.StringToHGlobalUni(strData.ToString());
                        Int32 index = 0;
                        for (int i = 0; i < subStringCount; i++)
                        {
                            index += count[i];
                            Marshal.WriteInt16(lpData, 2 * index, 0);
                            index++;
                        }
                    }
                    break;
                case RegistryValueKind.QWord:
                    // Convert.ToUInt64 throws OverflowException for negative or oversized numbers,
                    // before anything is allocated.
                    UInt64 uint64Data = Convert.ToUInt64(value);
                    dataLength = 8; // QWORD is 8 bytes
                    lpData = Marshal.AllocHGlobal(dataLength);
                    Marshal.Copy(BitConverter.GetBytes(uint64Data), 0, lpData, dataLength);
                    break;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    // Always converts to Unicode
                    String stringData = Convert.ToString(value);
                    // The byte count includes the terminating null. Example: "abc" gives 2*(3+1)=8
                    // bytes.
                    dataLength = 2 * (stringData.Length + 1);
                    lpData = Marshal.StringToHGlobalUni(stringData);
                    break;
            }

            // If memeory has been allocated to point to data
            if (lpData != IntPtr.Zero)
            {
                uint result = NativeMethods.RegSetValueEx(_keyHandle, name, 0, kind, lpData, (uint)dataLength);
                Marshal.FreeHGlobal(lpData);
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception((int)result);
                }
            }
        }
        #endregion Methods
    }
}
