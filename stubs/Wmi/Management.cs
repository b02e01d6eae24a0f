// Stand-in for WMI (System.Management), a Windows service that these machines lack and whose Mono
// copy throws NotImplementedException. Only the members that WmiInformationAdapter calls, answering
// the three queries it makes from this machine. A Windows drive path (C:\...) is looked up under
// the folder named by the WMI_DRIVE_ROOT environment variable, one subfolder per drive letter.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementPath
    {
        public static ManagementPath DefaultPath
        {
            get { return new ManagementPath(); }
        }
    }

    public class ManagementScope
    {
        public ManagementScope(ManagementPath path)
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            // A query string is read only for the class name after FROM; any WHERE clause is
            // dropped, unlike WMI, which filters on it.
            ClassName = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public SelectQuery(string className, string condition)
        {
            ClassName = className;
            Condition = condition;
        }

        public string ClassName { get; private set; }
        public string Condition { get; private set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { object value; return _properties.TryGetValue(propertyName, out value) ? value : null; }
            set { _properties[propertyName] = value; }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            _query = query;
        }

        public List<ManagementObject> Get()
        {
            switch (_query.ClassName.ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration": return NetworkAdapters();
                case "win32_operatingsystem": return new List<ManagementObject> { OperatingSystem() };
                case "cim_datafile": return DataFiles(_query.Condition);
                default: throw new ArgumentException("Invalid class " + _query.ClassName);
            }
        }

        private static List<ManagementObject> NetworkAdapters()
        {
            var adapters = new List<ManagementObject>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var addresses = adapter.GetIPProperties().UnicastAddresses
                    .OrderBy(a => a.Address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                    .Select(a => a.Address.ToString()).ToArray();
                var obj = new ManagementObject();
                obj["IPAddress"] = addresses.Length == 0 ? null : addresses;
                obj["ServiceName"] = adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ? "msloop" : adapter.Name;
                adapters.Add(obj);
            }
            return adapters;
        }

        private static ManagementObject OperatingSystem()
        {
            var caption = Environment.OSVersion.VersionString;
            if (File.Exists("/etc/os-release"))
            {
                // Caption comes from PRETTY_NAME in /etc/os-release when that file exists, else
                // from the runtime's version string, rather than the Windows product name that WMI
                // gives.
                var match = Regex.Match(File.ReadAllText("/etc/os-release"), "^PRETTY_NAME=\"?([^\"\\n]*)", RegexOptions.Multiline);
                if (match.Success) caption = match.Groups[1].Value;
            }
            var obj = new ManagementObject();
            obj["Caption"] = caption;
            obj["Version"] = Environment.OSVersion.Version.ToString();
            obj["CSName"] = Environment.MachineName;
            return obj;
        }

        private static List<ManagementObject> DataFiles(string condition)
        {
            var files = new List<ManagementObject>();
            // Only a single Name = '...' condition is understood, with its backslash escapes
            // undone; any other condition throws ArgumentException, unlike WMI, which evaluates
            // any WQL condition.
            var match = Regex.Match(condition ?? "", @"^\s*Name\s*=\s*'((?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new ArgumentException("Invalid query");
            var name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");

            var localPath = name;
            var drive = Regex.Match(name, @"^([A-Za-z]):\\(.*)$");
            if (drive.Success)
            {
                var root = Environment.GetEnvironmentVariable("WMI_DRIVE_ROOT") ?? "";
                localPath = Path.Combine(root, drive.Groups[1].Value.ToUpperInvariant(), drive.Groups[2].Value.Replace('\\', '/'));
            }
            if (!File.Exists(localPath)) return files;

            var directory = name.Substring(0, name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var obj = new ManagementObject();
            obj["FileName"] = Path.GetFileNameWithoutExtension(localPath);
            obj["Name"] = name.ToLowerInvariant();
            obj["Path"] = (drive.Success ? directory.Substring(2) : directory).ToLowerInvariant();
            obj["Version"] = FileVersionInfo.GetVersionInfo(localPath).FileVersion;
            files.Add(obj);
            return files;
        }
    }
}
