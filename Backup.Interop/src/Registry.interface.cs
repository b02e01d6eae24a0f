/*
 * Locates the backup client's Settings key in the Windows registry and reads values under it. The
 * first lookup searches the current-user hive, then the 64-bit and 32-bit local-machine views, for
 * a product whose FoldersEx or Account subkey looks valid, preferring one installed where this
 * process runs. The hive, view and path it finds are cached in static fields for later lookups.
 * FoldersExObjects and FoldersExPolicies wrap raw binary values as ByteStreams, while
 * AccountUsername and AdvancedUseCloudMonitorRules read once and keep the result for the life of
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using Microsoft.Win32;

namespace Backup.Interop
{
    using Backup.Util;

    public class Registry
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Registry));

        /// <summary>
        /// Set only once a search succeeds; while it is false, every lookup repeats the full
        /// search.
        /// </summary>
        internal static bool _settingsFound = false;

        /// <summary>
        /// Assigned each time the parameterless OpenClientSettingsKey opens a key.
        /// </summary>
        private static IRegistryKey _clientSettingsKey;

        /// <summary>
        /// Opens a new key on every read, so each use should be wrapped in using, as the getters
        /// below do.
        /// </summary>
        public static IRegistryKey ClientSettingsKey
        {
            get
            {
                return OpenClientSettingsKey();
            }
        }

        /// <summary>
        /// Returns null when the settings key, FoldersEx or its Objects value is missing.
        /// </summary>
        public static ByteStream FoldersExObjects
        {
            get
            {
                ByteStream bs = null;
                using (IRegistryKey key = ClientSettingsKey)
                {
                    if (key == null)
                    {
                        return null;
                    }
                    using (IRegistryKey subKey = key.OpenSubKey("FoldersEx"))
                    {
                        if (subKey == null)
                        {
                            return null;
                        }
                        // The value has to be binary (byte[]); any other stored type makes the
                        // cast throw InvalidCastException.
                        byte[] rawBytes = (byte[])subKey.GetValue("Objects");
                        if (rawBytes == null)
                        {
                            return null;
                        }
                        _logger.Debug(String.Format("Read {0} bytes for objects.", rawBytes.Count()));
                        bs = new ByteStream(rawBytes);
                        _logger.Debug(String.Format("ByteStream constructed for objects with {0} bytes.", bs.Count));
                    }
                }
                return bs;
            }
        }

        /// <summary>
        /// Returns null when the settings key, FoldersEx or its Policies value is missing.
        /// </summary>
        public static ByteStream FoldersExPolicies
        {
            get
            {
                ByteStream bs = null;
                using (IRegistryKey key = ClientSettingsKey)
                {
                    if (key == null)
                    {
                        return null;
                    }
                    using (IRegistryKey subKey = key.OpenSubKey("FoldersEx"))
                    {
                        if (subKey == null)
                        {
                            return null;
                        }
                        // Follows the same rule as Objects: a non-binary Policies value makes the
                        // cast throw.
                        byte[] rawBytes = (byte[])subKey.GetValue("Policies");
                        if (rawBytes == null)
                        {
                            return null;
                        }
                        _logger.Debug(String.Format("Read {0} bytes for policies.", rawBytes.Count()));
                        bs = new ByteStream(rawBytes);
                        _logger.Debug(String.Format("ByteStream constructed for policies with {0} bytes.", bs.Count));
                    }
                }
                return bs;
            }
        }

        /// <summary>
        /// A null value means the username has not been read yet; an empty string is a cached
        /// result.
        /// </summary>
        private static string _accountUsername;
        public static string AccountUsername
        {
            get
            {
                if (_accountUsername == null)
                {
                    // Set to empty before the lookup, so a failed or missing read is cached too
                    // and the registry isn't consulted again in this process.
                    _accountUsername = "";
                    using (IRegistryKey key = ClientSettingsKey)
                    {
                        if (key != null)
                        {
                            try
                            {
                                // A missing Account subkey leaves accountKey null, so the next
                                // call throws; the catch swallows that and the empty name stands.
                                // A non-string Username makes the cast throw with the same result.
                                using (IRegistryKey accountKey = key.OpenSubKey("Account"))
                                {
                                    _accountUsername = (string)(accountKey.GetValue("Username", _accountUsername));
                                }
                            }
                            catch (Exception)
                            {
                                // Just return the "" value.
                            }
                        }
                    }
                }
                return _accountUsername;
            }
        }

        /// <summary>
        /// A null value means the flag has not been read yet.
        /// </summary>
        private static bool? _advancedUseCloudMonitorRules;
        public static bool AdvancedUseCloudMonitorRules
        {
            get
            {
                if (!_advancedUseCloudMonitorRules.HasValue)
                {
                    // Set to false first, so a failed read is cached and never retried.
                    _advancedUseCloudMonitorRules = false;
                    using (IRegistryKey key = ClientSettingsKey)
                    {
                        if (key != null)
                        {
                            try
                            {
                                using (IRegistryKey advancedKey = key.OpenSubKey("Advanced"))
                                {
                                    // A missing value defaults to 0, giving false, and a DWORD of
                                    // 1 gives true. A value that can't convert, such as a negative
                                    // number or non-numeric text, throws, and the cached false
                                    // stands.
                                    _advancedUseCloudMonitorRules = Convert.ToUInt32(advancedKey.GetValue("UseCloudMonitorRules", 0)) != 0;
                                }
                            }
                            catch (Exception)
                            {
                                // Just return the false value.
                            }
                        }
                    }
                }
                return _advancedUseCloudMonitorRules.Value;
            }
        }

        /// <summary>
        /// The hive, view and path of the last Settings key found, meaningful only while
        /// _settingsFound is true.
        /// </summary>
        internal static RegistryHive _settingsHive;
        internal static RegistryView _settingsView;
        internal static string _settingsPath;
        /// <summary>
        /// Signature of the base-key opener that OpenClientSettingsKey calls for each hive and view
        /// it tries.
        /// </summary>
        internal delegate IRegistryKey BaseKeyFactoryDelegate(RegistryHive hive, RegistryView view);

        /// <summary>
        /// This is the default factory, and it forwards to RegistryKeyEx.OpenBaseKey.
        /// </summary>
        internal static IRegistryKey BaseKeyFactory(RegistryHive hive, RegistryView view)
        {
            return RegistryKeyEx.OpenBaseKey(hive, view);
        }

        /// <summary>
        /// Uses the current process's main-module file path as the application path for matching
        /// installs, and records the returned key in _clientSettingsKey.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        internal static IRegistryKey OpenClientSettingsKey()
        {
            string executingPath;
            using (Process process = Process.GetCurrentProcess())
            {
                executingPath = process.MainModule.FileName;
            }
            return _clientSettingsKey = OpenClientSettingsKey(BaseKeyFactory, executingPath);
        }

        /// <summary>
        /// Returns the Settings key, or null. It tries the cached location first; if that no longer
        /// opens, it falls back to the full search, which also refreshes the cache.
        /// </summary>
        internal static IRegistryKey OpenClientSettingsKey(BaseKeyFactoryDelegate factory, string applicationPath)
        {
            IRegistryKey foundKey = null;
            if (_settingsFound)
            {
                try
                {
                    // An ArgumentException from the factory or from OpenSubKey counts as not
                    // found, and the full search runs.
                    using (IRegistryKey keyBase = factory(_settingsHive, _settingsView))
                    {
                        foundKey = keyBase.OpenSubKey(_settingsPath);
                    }
                }
                catch (ArgumentException)
                { }
            }

            if (foundKey != null)
            {
                return foundKey;
            }

            // The search order matters: a match under the current user wins over local-machine
            // entries, and the 64-bit view is tried before the 32-bit one.
            List<Tuple<RegistryHive, RegistryView>> hiveTests = new List<Tuple<RegistryHive, RegistryView>>();
            hiveTests.Add(new Tuple<RegistryHive, RegistryView>(
                RegistryHive.CurrentUser, RegistryView.Default));
            hiveTests.Add(new Tuple<RegistryHive, RegistryView>(
                RegistryHive.LocalMachine, RegistryView.Registry64));
            hiveTests.Add(new Tuple<RegistryHive, RegistryView>(
                RegistryHive.LocalMachine, RegistryView.Registry32));

            foreach (Tuple<RegistryHive, RegistryView> options in hiveTests)
            {
                try
                {
                    // An ArgumentException skips to the next hive; other exception types propagate
                    // to the caller.
                    using (IRegistryKey keyBase = factory(options.Item1, options.Item2))
                    {
                        foundKey = SearchClientSettingsKey(keyBase, applicationPath);
                    }
                }
                catch (ArgumentException)
                { }
                if (foundKey != null)
                {
                    // client was found so populate the settings path to be able to look quickly next time
                    _settingsFound = true;
                    _settingsHive = options.Item1;
                    _settingsView = options.Item2;
                    // The key name starts with the hive root, and dropping everything up to the
                    // first separator leaves a path relative to the base key. Example:
                    // "HKEY_CURRENT_USER\SOFTWARE\Vendor\Product\Settings" becomes
                    // "SOFTWARE\Vendor\Product\Settings".
                    _settingsPath = foundKey.Name;
                    _settingsPath = _settingsPath.Substring(
                        _settingsPath.IndexOfAny(new [] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + 1);
                    break;
                }
            }
            
            return foundKey;
        }

        /// <summary>
        /// Returns the Settings key of the chosen product under keyBase, or null when no product
        /// qualifies.
        /// </summary>
        private static IRegistryKey SearchClientSettingsKey(IRegistryKey keyBase, string applicationPath)
        {
            // Registry key names are cut at '\' as well as '/', whatever the platform's path separators.
            char[] pathTrimChars = new[] { '\\', '/' };
            // Trailing separators are removed so that "C:\App\" and "C:\App" compare alike with
            // the install path, which is trimmed the same way.
            applicationPath = applicationPath.TrimEnd(pathTrimChars);
            _logger.Debug(String.Format("Searching for settings key for client running at {0}", applicationPath));

            // These are the top-level SOFTWARE entries to skip, compared against the lowercased
            // manufacturer name.
            List<string> productExclude = new List<string>
            {
                "classes", "google", "intel", "microsoft", "odbc", "policies", "wow6432node"
            };

            // Enumerate all the products installed to find the backup client's settings.
            // The candidates list contains tuples of the full registry path to the
            // Settings\FoldersEx key and a boolean indicating if that folder was found
            // to be the same path as the process running. If that's true, we search
            // the candidates for the boolean setting and return that, otherwise, we
            // just take the first candidate returned.
            List<Tuple<string, bool>> candidates = new List<Tuple<string, bool>>();
            using (IRegistryKey softwareKey = keyBase.OpenSubKey("SOFTWARE"))
            {
                string[] subkeyNames = softwareKey.GetSubKeyNames();
                // When the name list is null, no candidates are added and the method returns null.
                if (subkeyNames != null)
                {
                    foreach (string manufacturer in subkeyNames)
                    {
                        _logger.Debug(String.Format(@"Evaluating {0}\{1}", softwareKey.Name, manufacturer));
                        if (!productExclude.Contains(manufacturer.ToLower()))
                        {
                            using (IRegistryKey manufacturerKey = softwareKey.OpenSubKey(manufacturer))
                            {
                                _logger.Debug(String.Format("Opened {0}", manufacturerKey.Name));
                                string[] manufacturerSubkeyNames = manufacturerKey.GetSubKeyNames();
                                if (manufacturerSubkeyNames != null)
                                {
                                    _logger.Debug(String.Format("{0} has {1} subkeys",manufacturerKey.Name, manufacturerSubkeyNames.Count()));
                                    foreach (string product in manufacturerSubkeyNames)
                                    {
                                        // Now, check the installed path of the manufacturer subkey against this process' name.
                                        _logger.Debug(String.Format(@"Evaluating {0}\{1}", manufacturerKey.Name, product));
                                        string installedPath = null;
                                        using (IRegistryKey productKey = manufacturerKey.OpenSubKey(product))
                                        {
                                            _logger.Debug(String.Format(@"Checking for presence of InstalledPath value"));
                                            if (productKey != null)
                                            {
                                                _logger.Debug(String.Format(@"Retrieving value names"));
                                                string[] valueNames = productKey.GetValueNames();
                                                if (valueNames != null)
                                                {
                                                    // InstalledPath is read only when it is listed among
                                                    // the value names, so a product without it can still
                                                    // become a candidate but never a matching one.
                                                    if (valueNames.ToList().Contains("InstalledPath"))
                                                    {
                                                        _logger.Debug(String.Format(@"GetValue for InstalledPath"));
                                                        // A non-string InstalledPath counts as none.
                                                        installedPath = (productKey.GetValue("InstalledPath") as string ?? "").TrimEnd(pathTrimChars);
                                                        _logger.Debug(String.Format(@"InstalledPath available {0}", installedPath));
                                                    }

                                                }
                                                else
                                                {
                                                    _logger.Debug(String.Format(@"No values available"));
                                                }

                                            }
                                            else
                                            {
                                                _logger.Debug(String.Format(@"Could not open subkey"));
                                            }
                                        }

                                        // A case-insensitive prefix test of the executable path
                                        // against the install folder, ending at a separator.
                                        bool foundMatch = ((!string.IsNullOrEmpty(installedPath)) &&
                                            applicationPath.ToLower().StartsWith(installedPath.ToLower()) &&
                                            (applicationPath.Length == installedPath.Length || pathTrimChars.Contains(applicationPath[installedPath.Length])));

                                        // The separator test stops false prefixes. With install
                                        // path "C:\Vendor\Client", "C:\Vendor\Client\bin\app.exe"
                                        // matches because the next character is '\', but
                                        // "C:\Vendor\ClientX\app.exe" does not. An empty or
                                        // missing InstalledPath never matches.
                                        if (foundMatch)
                                        {
                                            _logger.Debug(String.Format(@"Executing path matches with registry value."));
                                        }

                                        // Now, check it for the presence of the FoldersEx data in the setting path
                                        _logger.Debug(String.Format(@"Checking for presence of key Settings\FoldersEx"));
                                        // A product qualifies through a FoldersEx key holding both
                                        // Objects and Policies, or through an Account key holding
                                        // ProductVersion. Both tests can add the same product,
                                        // each time with the same match flag.
                                        using (IRegistryKey productKey = manufacturerKey.OpenSubKey(product + @"\Settings\FoldersEx"))
                                        {
                                            if (productKey != null)
                                            {
                                                _logger.Debug(String.Format("Opened {0}", productKey.Name));
                                                string[] valueNames = productKey.GetValueNames();
                                                if (valueNames != null)
                                                {
                                                    List<string> vnList = valueNames.ToList();
                                                    if (vnList.Contains("Objects") && vnList.Contains("Policies"))
                                                    {
                                                        _logger.Debug(String.Format("Valid {0}", productKey.Name));
                                                        // The full key name is stored here; it is turned
                                                        // into a Settings path only when this candidate is
                                                        // chosen.
                                                        candidates.Add(
                                                            new Tuple<string, bool>(productKey.Name, foundMatch));
                                                    }
                                                }
                                            }
                                        }
                                        _logger.Debug(String.Format(@"Evaluating Settings\FoldersEx complete"));

                                        _logger.Debug(String.Format(@"Checking for presence of key Settings\Account"));
                                        using (IRegistryKey productKey = manufacturerKey.OpenSubKey(product + @"\Settings\Account"))
                                        {
                                            if (productKey != null)
                                            {
                                                _logger.Debug(String.Format("Opened {0}", productKey.Name));
                                                string[] valueNames = productKey.GetValueNames();
                                                if (valueNames != null)
                                                {
                                                    List<string> vnList = valueNames.ToList();
                                                    if (vnList.Contains("ProductVersion"))
                                                    {
                                                        _logger.Debug(String.Format("Valid {0}", productKey.Name));
                                                        candidates.Add(
                                                            new Tuple<string, bool>(productKey.Name, foundMatch));
                                                    }
                                                }
                                            }
                                        }
                                        _logger.Debug(String.Format(@"Evaluating Settings\Account complete"));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            _logger.Debug(String.Format(@"Search completed. Evaluating {0} candidates.", candidates.Count));

            // A product installed where this process runs wins; otherwise the first candidate in
            // enumeration order is used, whether it came from FoldersEx or from Account.
            if (candidates.Count > 0)
            {
                // if executing process name matches something we found, return that.
                foreach (Tuple<string, bool> candidate in candidates)
                {
                    if (candidate.Item2)
                    {
                        string keyName = candidate.Item1;
                        // Strips the hive root and the last segment (FoldersEx or Account), so
                        // "HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\Product\Settings\Account" opens
                        // "SOFTWARE\Vendor\Product\Settings" under keyBase.
                        string candidatePath = keyName.Substring(
                            keyName.IndexOfAny(pathTrimChars) + 1);
                        candidatePath = candidatePath.Substring(
                            0, candidatePath.LastIndexOfAny(pathTrimChars));
                        return keyBase.OpenSubKey(candidatePath);
                    }
                }

                // otherwise return the first candidate
                string rawPath = candidates[0].Item1.Substring(
                    candidates[0].Item1.IndexOfAny(pathTrimChars) + 1);
                rawPath = rawPath.Substring(
                    0, rawPath.LastIndexOfAny(pathTrimChars));
                return keyBase.OpenSubKey(rawPath);
            }

            // No product under SOFTWARE qualified, so OpenClientSettingsKey goes on to the next
            // hive and view.
            return null;
        }

    }
}
