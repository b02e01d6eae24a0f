/*
 * Reads database connection strings stored as named values under one fixed subkey of the local
 * machine registry hive. Each Get...Dsn method passes that subkey and its own value name to
 * GetRegistryValue, and the caller's default comes back whenever a lookup fails. LocalKey opens
 * the base key on first use and caches it in a static field that every call shares. Callers can
 * assign LocalKey before the first lookup to supply a different key.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using SystemInterface.Microsoft.Win32;
using SystemWrapper.Microsoft.Win32;

namespace bradero.Zenbevel.Agent
{
    public class RegistryConfiguration
    {
        /// <summary>
        /// Path relative to the local machine hive that LocalKey opens, so it carries no hive
        /// prefix.
        /// </summary>
        private const string REG_KEY = @"SOFTWARE\Zenbevel\AMS\ConnectionStrings";

        private const string REG_VALUE_NAME_ZENBEVEL_CMS_ARCHIVES = "zenbevel_cms_archives";
        private const string REG_VALUE_NAME_ZENBEVEL_CMS_LOGS = "zenbevel_cms_logs";
        private const string REG_VALUE_NAME_ZENBEVEL_CMS = "zenbevel_cms";
        private const string REG_VALUE_NAME_ZENBEVEL_CMS_CARDS = "zenbevel_cms_cards";
        private const string REG_VALUE_NAME_ZENBEVEL_DML_OBJECTS = "zenbevel_dml_objects";
        private const string REG_VALUE_NAME_ZENBEVEL_REPORTS = "zenbevel_reports";
        private const string REG_VALUE_NAME_ZENBEVEL_CMS_STATS = "zenbevel_cms_stats";

        /// <summary>
        /// Shared cache for the opened base key; it stays null until the first LocalKey read or an
        /// explicit assignment.
        /// </summary>
        protected static IRegistryKey localKey;
        public static IRegistryKey LocalKey {
            get {
                if (localKey == null) {
                    RegistryWrap registry = new RegistryWrap ();
                    // The view follows the operating system's bitness, not the process's. On a
                    // 64-bit OS even a 32-bit process reads the 64-bit view, so it avoids the
                    // redirected 32-bit branch.
                    if (Environment.Is64BitOperatingSystem == true) {
                        localKey = registry.LocalMachine.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry64);
                    } else {
                        localKey = registry.LocalMachine.OpenBaseKey (RegistryHive.LocalMachine, RegistryView.Registry32);
                    }
                }

                return localKey;
            }
            set { localKey = value; }
        }

        /// <summary>
        /// The Dsn getters differ only in value name. With the default left as null, a missing or
        /// unreadable value yields null.
        /// </summary>
        public static string GetCmsArchivesDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_CMS_ARCHIVES, @default);
        }

        public static string GetCmsLogsDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_CMS_LOGS, @default);
        }

        public static string GetCmsDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_CMS, @default);
        }

        public static string GetCmsCardsDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_CMS_CARDS, @default);
        }

        public static string GetDmlObjectsDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_DML_OBJECTS, @default);
        }

        public static string GetReportsDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_REPORTS, @default);
        }
        
        public static string GetCmsStatsDsn(string @default = null) {
            return GetRegistryValue (REG_KEY, REG_VALUE_NAME_ZENBEVEL_CMS_STATS, @default);
        }

        /// <summary>
        /// Works in two guarded steps, opening the subkey read-only and then reading the value. An
        /// exception in either step is traced and the default is returned, so callers never see a
        /// registry exception from here.
        /// </summary>
        public static string GetRegistryValue(string key, string name, string @default) {
            string value = @default;
            IRegistryKey rkey;
            try {
                rkey = LocalKey.OpenSubKey (key, false);
            } catch (Exception e) {
                Trace.TraceError ("Unable to access registry key '" + key + "': " + e.ToString ());
                return value;
            }
            try {
                // GetValue returns the default when the name is absent. The string cast throws for
                // non-string data such as a DWORD, and the catch below then returns the default.
                value = (string)rkey.GetValue (name, @default);
            } catch (Exception e) {
                Trace.TraceError ("Unable to retrieve registry value for '" + name + "'" + e.ToString ());
                return value;
            }
            return value;
        }
    }
}
