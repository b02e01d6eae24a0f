using System.IO;
using Backup.Interop;

namespace Backup.Framework
{
    /// <summary>
    /// A backup source as the scan sees it: where to look and which files it takes.
    /// </summary>
    public class ObjectSource
    {
        private readonly BackupSource _source;

        public ObjectSource(BackupSource source)
        {
            _source = source;
        }

        public string Name
        {
            get { return _source.Name; }
        }

        public string Folder
        {
            get { return _source.Folder; }
        }

        public bool Recurse
        {
            get { return _source.Recurse; }
        }

        /// <summary>
        /// A files source takes only the files its list names; a folder source asks its policy,
        /// and takes every file when it has none.
        /// </summary>
        public bool Test(string fileName)
        {
            var files = _source as BackupSource_Files;
            if (files != null)
            {
                return files.FileDictionary.ContainsKey(Path.GetFileName(fileName).ToLower());
            }

            BackupPolicy policy;
            if (ClientSettings.Instance.BackupPolicies.TryGetValue(_source.PolicyKey, out policy))
            {
                return policy.Evaluate(Folder, fileName);
            }
            return true;
        }
    }
}
