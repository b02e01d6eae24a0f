using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Backup.Util;

namespace Backup.SybeVan
{
    /// <summary>
    /// The image files of one FileSetGuid, kept in image order.
    /// </summary>
    public class VolumeImageSet
    {
        // The system folders that BackupPolicyRule_RegEx's fixups exclude.
        private static readonly Regex IgnoredFolder = new Regex(
            @"(^|[\\/])((NT)?(Recycler|Recycled|\$Recycle\.bin)|System Volume Information)([\\/]|$)", RegexOptions.IgnoreCase);

        private readonly List<VolumeImageFile> _members = new List<VolumeImageFile>();

        public VolumeImageSet(Guid fileSetGuid, string sourceFolder)
        {
            FileSetGuid = fileSetGuid;
            SourceFolder = sourceFolder;
        }

        public Guid FileSetGuid { get; private set; }
        public string SourceFolder { get; private set; }
        public bool InCache { get; set; }

        public List<VolumeImageFile> Members
        {
            get { return _members; }
        }

        public void AddMember(VolumeImageFile file)
        {
            _members.Add(file);
            _members.Sort(VolumeImageFileComparer.ImageOrderComparer);
        }

        public string MachineName
        {
            get { return _members.Count == 0 ? "" : _members[0].MachineName; }
        }

        /// <summary>
        /// The same for every spelling of one machine name.
        /// </summary>
        public string MachineID
        {
            get { return Hash.SHA256Hash(MachineName.ToLowerInvariant()); }
        }

        /// <summary>
        /// The image name's prefix, before its backup and incremental numbers.
        /// </summary>
        public string BaseFileName
        {
            get
            {
                string prefix, backup, extension;
                string[] suffixTokens;
                KnownFileFactory.FactorImageName(_members.Count == 0 ? "" : _members[0].Name, out prefix, out backup, out suffixTokens, out extension);
                return prefix;
            }
        }

        public static bool IsIgnored(string folder)
        {
            return IgnoredFolder.IsMatch(folder);
        }
    }
}
