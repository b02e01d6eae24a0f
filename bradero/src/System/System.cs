/*
 * Reads machine facts through WMI: the first usable IP address, the operating system caption,
 * version and computer name, and properties of a single file, each returned as a plain object. All
 * queries share one ManagementScope on the default WMI path, created on first use by the Scope
 * getter. When a query matches nothing, the results keep their empty-string defaults.
 */
using System;
using System.Management;

namespace bradero.System
{
    public class FileProperties
    {
        public string FileName { get; set;}
        public string Name { get; set; }
        public string Version { get; set; }    
        public string Path { get; set; }
    }

    public class OSInformation
    {
        public string Name { get; set; }
        public string MachineName { get; set; }
        public string Version { get; set; }
    }

    public class WmiInformationAdapter : IInformationAdapter
    {
        protected ManagementScope scope;

        public ManagementScope Scope
        {
            get 
            {
                if (scope == null)
                    scope = new ManagementScope(ManagementPath.DefaultPath);

                return scope;
            }
        }

        public string GetIpAddress()
        {
            // Adapters with no configured address have a null IPAddress and are skipped, as is the
            // msloop service; the first address of the first remaining adapter is returned.
            var query = new SelectQuery("SELECT IpAddress, ServiceName FROM Win32_NetworkAdapterConfiguration");
            var searcher = new ManagementObjectSearcher(Scope, query);

            foreach (var queryObj in searcher.Get())
            {
                //filter the msloop to make sure we don't return 127.0.0.1
                if (queryObj["IPAddress"] != null && !(queryObj["ServiceName"].Equals("msloop")))
                {
                    return (queryObj["IPAddress"] as string[])[0];
                }
            }

            return string.Empty;
        }

        public OSInformation GetOsInformation()
        {
            var query = new SelectQuery("SELECT caption, version, csname FROM Win32_OperatingSystem");
            var searcher = new ManagementObjectSearcher(Scope, query);
            var result = new OSInformation() { Name = String.Empty, MachineName = String.Empty, Version = String.Empty };

            // If several rows come back, the last row's values are kept.
            foreach (ManagementObject queryObj in searcher.Get())
            {
                result.Name = (string)queryObj["Caption"];
                result.MachineName = (string)queryObj["CSName"];
                result.Version = (string)queryObj["Version"];
            }

            return result;
        }

        public FileProperties GetFileProperties(string path)
        {
            // A single quote is backslash-escaped so it stays inside the WQL string literal; a
            // null path gives the condition Name = ''.
            var escapedPath = path == null ? path : path.Replace("'", "\\'");
            var query = new SelectQuery("CIM_Datafile", String.Format("Name = '{0}'", escapedPath));
            var searcher = new ManagementObjectSearcher(Scope, query);
            // These defaults stay in place when no file matches the name; with several matches the
            // last one wins.
            var result = new FileProperties() { FileName = String.Empty, Name = String.Empty, Path = String.Empty, Version = String.Empty };

            foreach (ManagementObject queryObj in searcher.Get())
            {
                result.FileName = (string)queryObj["FileName"];
                result.Name = (string)queryObj["Name"];
                result.Path = (string)queryObj["Path"];
                result.Version = (string)queryObj["Version"];
            }

            return result;
        }
    }
}
