using Backup.Interop;
using Backup.Services.MachineList.Enums;

namespace Backup.Framework
{
    /// <summary>
    /// Where a job's files go, and the client's directory cache of what has been sent there.
    /// </summary>
    public class ObjectDestination
    {
        private readonly FileCache _cache;

        public ObjectDestination(BackupJobType jobType, string cacheFile)
        {
            Name = jobType.ToString();
            CacheFile = cacheFile;
            if (!string.IsNullOrEmpty(cacheFile))
            {
                _cache = new FileCache(cacheFile);
            }
        }

        public string Name { get; private set; }

        public string CacheFile { get; private set; }

        public bool IsInCache(string relativePath, string name)
        {
            return _cache != null && _cache.Contains(relativePath, name);
        }
    }
}
