/*
 * Declares P/Invoke bindings to the Windows registry functions in advapi32, together with the flag
 * enums they take for access rights, value-type filters and return codes. Keys are passed as
 * UIntPtr handles, and a key opened or created through these calls has to be released with
 * RegCloseKey. RegQueryInfoKeyW is bound under three names with different parameter types, so
 * callers can pass IntPtr.Zero for the outputs they don't need.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Backup.Util
{
    class NativeMethods
    {
        /// <summary>
        /// Access mask for opening keys; members combine with bitwise OR. KEY_READ works out to
        /// 0x20019, KEY_WRITE to 0x20006 and KEY_ALL_ACCESS to 0xF003F.
        /// </summary>
        [Flags]
        internal enum REGSAM : uint
        {
            NONE = 0x00000000,
            READ_CONTROL = 0x00020000,
            STANDARD_RIGHTS_READ = READ_CONTROL,
            STANDARD_RIGHTS_WRITE = READ_CONTROL,
            STANDARD_RIGHTS_EXECUTE = READ_CONTROL,
            STANDARD_RIGHTS_REQUIRED = 0x000F0000,
            KEY_QUERY_VALUE = 0x00000001,
            KEY_SET_VALUE = 0x00000002,
            KEY_CREATE_SUB_KEY = 0x00000004,
            KEY_ENUMERATE_SUB_KEYS = 0x00000008,
            KEY_NOTIFY = 0x00000010,
            KEY_CREATE_LINK = 0x00000020,
            KEY_READ = (STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY),
            KEY_WRITE = (STANDARD_RIGHTS_WRITE | KEY_SET_VALUE | KEY_CREATE_SUB_KEY),
            KEY_ALL_ACCESS = KEY_QUERY_VALUE | KEY_SET_VALUE | KEY_CREATE_SUB_KEY | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY | KEY_CREATE_LINK | STANDARD_RIGHTS_REQUIRED,
        }

        /// <summary>
        /// Value-type filters for RegGetValue; RRF_RT_DWORD is 8 | 16 = 24, accepting a value
        /// stored either as binary or as a DWORD.
        /// </summary>
        [Flags]
        public enum REGFLAGS : uint
        {
            RRF_RT_REG_NONE = 1,
            RRF_RT_REG_SZ = 2,
            RRF_RT_REG_EXPAND_SZ = 4,
            RRF_RT_REG_BINARY = 8,
            RRF_RT_REG_DWORD = 16,
            RRF_RT_REG_MULTI_SZ = 32,
            RRF_RT_REG_QWORD = 64,
            RRF_RT_DWORD = (RRF_RT_REG_BINARY | RRF_RT_REG_DWORD),
            RRF_RT_QWORD = (RRF_RT_REG_BINARY | RRF_RT_REG_QWORD),
            RRF_RT_ANY = 65535,
        }

        /// <summary>
        /// Creates the subkey or opens it if it already exists; disposition reports which of the
        /// two happened, and the returned handle needs RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", CharSet = CharSet.Unicode)]
        internal static extern int RegCreateKeyEx(UIntPtr hKey, string subKey, UInt32 reserved, string userClass, uint ulOptions, REGSAM samDesired, IntPtr securityAttributes, out UIntPtr hkResult, out uint disposition);

		[DllImport("advapi32.dll", EntryPoint = "RegDeleteKeyExW", CharSet = CharSet.Unicode)]
		internal static extern int RegDeleteKeyEx(UIntPtr hKey, string subKey, REGSAM samDesired, uint reserved);

		[DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        internal static extern int RegOpenKeyEx(UIntPtr hKey, string subKey, uint ulOptions, REGSAM samDesired, out UIntPtr hkResult);

		[DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
		internal static extern int RegCloseKey(UIntPtr hKey);

		[DllImport("advapi32.dll", EntryPoint = "RegFlushKey")]
		internal static extern int RegFlushKey(UIntPtr hKey);

        /// <summary>
        /// userClass is a buffer whose size in characters goes in through ccUserClass; the counts
        /// and maximum lengths come back as out values.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
		internal static extern int RegQueryInfoKey(UIntPtr hKey, StringBuilder userClass, ref UInt32 ccUserClass, IntPtr reserved, out UInt32 countSubKeys, out UInt32 ccMaxSubKeyLen, out UInt32 ccMaxSubKeyClassLen, out UInt32 countValues, out UInt32 ccMaxValueNameLen, out UInt32 cbMaxValueLen, out UInt32 cbSecurityDescriptor, IntPtr filetime);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryInfoSubKeys(UIntPtr hKey, IntPtr userClass, IntPtr ccUserClass, IntPtr reserved, out UInt32 countSubKeys, out UInt32 ccMaxSubKeyLen, out UInt32 ccMaxSubKeyClassLen, IntPtr countValues, IntPtr ccMaxValueNameLen, IntPtr cbMaxValueLen, IntPtr cbSecurityDescriptor, IntPtr filetime);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
        internal static extern int RegQueryInfoValues(UIntPtr hKey, IntPtr userClass, IntPtr ccUserClass, IntPtr reserved, IntPtr countSubKeys, IntPtr ccMaxSubKeyLen, IntPtr ccMaxSubKeyClassLen, out UInt32 countValues, out UInt32 ccMaxValueNameLen, out UInt32 cbMaxValueLen, IntPtr cbSecurityDescriptor, IntPtr filetime);

        /// <summary>
        /// ccName carries the buffer size in characters in and the name length out; enumeration
        /// goes by index upward from 0 until the call stops succeeding.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegEnumKeyExW", CharSet = CharSet.Unicode)]
		internal static extern int RegEnumKeyNames(UIntPtr hkey, uint index, StringBuilder name, ref uint ccName, IntPtr reserved, IntPtr userClass, IntPtr ccUserClass, IntPtr filetime);

        [DllImport("advapi32.dll", EntryPoint = "RegEnumValueW", CharSet = CharSet.Unicode)]
		internal static extern int RegEnumValueNames(UIntPtr hkey, uint index, StringBuilder name, ref uint ccName, IntPtr reserved, IntPtr type, IntPtr data, IntPtr cbData);

		/// <summary>
		/// lpData must point to cbData bytes laid out as dwType requires.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
		internal static extern uint RegSetValueEx(UIntPtr hKey, string valueName, UInt32 Reserved, RegistryValueKind dwType, IntPtr lpData, uint cbData);

		/// <summary>
		/// A zero subKey pointer reads the value from hKey itself; pcbData passes the buffer size
		/// in bytes and returns the size needed, with ERROR_MORE_DATA when the buffer is too small.
		/// </summary>
		[DllImport("Advapi32.dll", EntryPoint = "RegGetValueW", CharSet = CharSet.Unicode)]
        internal static extern RETCODES RegGetValue(UIntPtr hKey, IntPtr subKey, string valueName, REGFLAGS dwFlags, out RegistryValueKind pdwType, IntPtr lpData, ref UInt32 pcbData);

        /// <summary>
        /// Only success and ERROR_MORE_DATA are named; any other Win32 error code still comes back,
        /// as an unnamed value of this enum.
        /// </summary>
        internal enum RETCODES : uint { ERROR_SUCCESS = 0x0, ERROR_MORE_DATA = 234 }

		/// <summary>
		/// Same size protocol as RegGetValue: passing a zero lpData lets a first call learn the
		/// byte count to allocate.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
		internal static extern RETCODES RegQueryValueEx(UIntPtr hKey, string valueName, IntPtr lpReserved, out RegistryValueKind pdwType, IntPtr lpData, ref UInt32 pcbData); 
    }
}
