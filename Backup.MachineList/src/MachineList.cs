/*
 * Runs the machine-list backup service once, configured from command-line switches and guarded by
 * a lock file. Main sets up log4net, logs the arguments, and opens the lock file exclusively; a
 * second instance started in the same working directory fails to open it and exits. DecodeArgs
 * then builds an abbreviation table with DetermineMinimumSwitchValues and copies each switch value
 * into a Parameters object. Main hands that object to Service.RunOnce.
 */
namespace Backup.MachineList {
    using Backup.Services.MachineList;
    using Backup.Services.MachineList.Enums;
    using log4net;
    using log4net.Config;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    internal class MachineList {

        private static readonly ILog _logger = LogManager.GetLogger(typeof(MachineList));

        /// <summary>
        /// Names of the accepted switches. DetermineMinimumSwitchValues lower-cases this array in
        /// place, which DecodeArgs relies on because its case labels are lower-case.
        /// </summary>
        private static string[] switches =
            new string[] {
            "accountNumber",
            "backupJobType",
            "cacheRootPath",
            "outputFilename",
            "userName"
        };

        /// <summary>
        /// Lower-cases the switches and maps the shortest unambiguous prefix of each to the switch.
        /// </summary>
        /// <param name="switches"></param>
        /// <param name="minimumToSwitchDictionary"></param>
        private static void DetermineMinimumSwitchValues(string[] switches, out SortedDictionary<string, string> minimumToSwitchDictionary) {
            minimumToSwitchDictionary = new SortedDictionary<string, string>();

            int numberOfSwitches = switches.Count();

            for (int i = 0; i < numberOfSwitches; i++) {
                switches[i] = switches[i].ToLower();
            }

            // For each switch, grow the prefix one character at a time until no other switch
            // starts with it. The prefix is capped at the full name, so a switch that is a prefix
            // of another keeps its whole name as its key. With the current list, every switch
            // starts with a different letter, so each key is one letter, such as "a" for
            // accountnumber.
            for (int i = 0; i < numberOfSwitches; i++) {
                int minimumLength = 1;
                while (true) {
                    if (minimumLength == switches[i].Length) {
                        break;
                    }

                    bool doTheySatisfy = false;
                    for (int j = 0; j < numberOfSwitches && !doTheySatisfy; j++) {
                        if (i == j) {
                            continue;
                        }

                        if (switches[j].StartsWith(switches[i].Substring(0, minimumLength))) {
                            doTheySatisfy = true;
                        }
                    }
                    if (!doTheySatisfy) {
                        break;
                    }

                    minimumLength++;
                }
                // Add throws if two switches produce the same key, for example when the array
                // holds duplicates.
                minimumToSwitchDictionary.Add(switches[i].Substring(0, minimumLength), switches[i]);
            }
        }

        /// <summary>
        /// Reads the command line switches into the parameters.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="parameters"></param>
        private static void DecodeArgs(string[] args, Parameters parameters) {
            SortedDictionary<string, string> minimumToSwitchDictionary;

            DetermineMinimumSwitchValues(switches, out minimumToSwitchDictionary);

            foreach (string arg in args) {
                string decodedSwitch = "";
                string value = "";
                // An argument counts as a switch only when its first character is '-' or '/'. Any
                // other argument leaves decodedSwitch empty and is ignored.
                switch (arg.IndexOfAny(new char[] { '-', '/' })) {
                    case 0:
                        string lcarg = arg.Substring(1).ToLower();

                        // Keys are walked in descending order, and the first key that prefixes the
                        // argument wins. Because every key is unique to one switch, any argument
                        // that begins with a key is treated as that switch, even when the rest of
                        // the word does not match.
                        foreach (var pair in minimumToSwitchDictionary.Reverse()) {
                            if (lcarg.StartsWith(pair.Key) == false) {
                                continue;
                            }

                            decodedSwitch = pair.Value;
                            value = "";

                            if (lcarg.IndexOf("=") < 0) {
                                break;
                            }
                            // lcarg has lost its leading character, so its '=' position is one
                            // less than the position in arg; adding 2 skips that offset and the
                            // '=' itself. Example: "/U=Admin" gives lcarg "u=admin", whose '=' is
                            // at index 1, and arg.Substring(3) is "Admin". The value keeps its
                            // original case.
                            value = arg.Substring(lcarg.IndexOf("=") + 2);

                            break;
                        }
                        break;
                    default:
                        break;
                }
                switch (decodedSwitch) {
                    case "accountnumber":
                        parameters.MonitorAccountNumber = value;
                        break;
                    case "backupjobtype":
                        // Matching is case-sensitive. An unrecognised job type leaves
                        // BackupJobType at whatever value it already had.
                        switch (value) {
                            case "obm_cloud":
                                parameters.BackupJobType = BackupJobType.obm_cloud;
                                break;
                            case "obm_network":
                                parameters.BackupJobType = BackupJobType.obm_network;
                                break;
                            case "obm_local":
                                parameters.BackupJobType = BackupJobType.obm_local;
                                break;
                            default:
                                break;
                        }
                        break;
                    case "cacherootpath":
                        parameters.CacheRootPath = value;
                        break;
                    case "outputfilename":
                        parameters.OutputFileName = value;
                        break;
                    case "username":
                        parameters.MonitorUserName = value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args) {
            XmlConfigurator.Configure();
            _logger.Info("Application started.");

            // Log the arguments joined by single spaces.
            if (args.Count() > 0) {
                string nl = "";
                foreach (var arg in args) {
                    nl = nl + " " + arg;
                }
                _logger.Info(nl.Trim());
            }

            FileStream _lockFileStream = null;
            try {
                // FileShare.None makes the open fail while another process holds the file.
                // DeleteOnClose removes the file once the stream is closed.
                _lockFileStream = new FileStream("MachineList.Lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 32, FileOptions.DeleteOnClose);
            }
            catch (Exception) {
                _logger.Warn("An instance is already running. Application terminating.");
                return;
            }
            _logger.Info("Application running.");

            _logger.Info("Parsing command line arguments");
            Parameters parameters = new Parameters();
            DecodeArgs(args, parameters);

            parameters.InfoDumpToLogger();
            var serv = new Service();
            serv.RunOnce(parameters);

            _logger.Info("Application terminating.");
            // Closing the stream releases the lock and deletes the lock file.
            _lockFileStream.Close();
        }
    }
}
