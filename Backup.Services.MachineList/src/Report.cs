/*
 * Builds the machine list report from scanned image sets. A Report pairs one SourceRecord with a
 * list of MachineRecords. The SourceRecord stamps the monitor account, this machine's name and the
 * UTC time when it is constructed. Each MachineRecord turns one machine's sorted image sets into
 * ImageSetRecords or, without a machine, lists orphan files. Every file becomes an ImageFileRecord
 * that nests its span members recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backup.Framework;
using Backup.Services.MachineList.Enums;
using Backup.SybeVan;

namespace Backup.Services.MachineList
{
    /// <summary>
    /// The machine list report: who ran it, and the image sets of each machine.
    /// </summary>
    public class Report
    {
        public SourceRecord Source { get; set; }
        public List<MachineRecord> Machines { get; set; }
    }

    public class SourceRecord
    {
        public SourceRecord()
        {
            // State.MonitorAccount gives the override while one is set, else the client's account
            // username.
            MonitorAccount = State.Instance.MonitorAccount;
            MachineName = Environment.MachineName;
            RunTime = DateTime.UtcNow;
        }

        public string MonitorAccount { get; set; }
        public string MachineName { get; set; }
        public DateTime RunTime { get; set; }
    }

    /// <summary>
    /// One machine's image sets under their sorted names, or, with no machine, the files that
    /// belong to no set.
    /// </summary>
    public class MachineRecord
    {
        public MachineRecord(SortedList<string, VolumeImageSet> sets, BackupJobType backupJobType)
        {
            // The ID and name come from the first set in sort order, so an empty list throws
            // ArgumentOutOfRangeException; the other sets' machines are not checked.
            MachineID = sets.Values[0].MachineID;
            MachineName = sets.Values[0].MachineName;
            BackupJobType = backupJobType.ToString();
            // ImageSets keep the sorted list's key order, and each key becomes that set record's
            // Name.
            ImageSets = sets.Select(s => new ImageSetRecord(s.Key, s.Value)).ToList();
            OrphanFiles = new List<ImageFileRecord>();
        }

        public MachineRecord(VolumeImageFileList orphanFiles, BackupJobType backupJobType)
        {
            // An empty ID and name mark the record that holds files belonging to no set.
            MachineID = "";
            MachineName = "";
            BackupJobType = backupJobType.ToString();
            ImageSets = new List<ImageSetRecord>();
            OrphanFiles = orphanFiles.Select(f => new ImageFileRecord(f)).ToList();
        }

        public string MachineID { get; set; }
        public string MachineName { get; set; }
        public string BackupJobType { get; set; }
        public List<ImageSetRecord> ImageSets { get; set; }
        public List<ImageFileRecord> OrphanFiles { get; set; }
    }

    public class ImageSetRecord
    {
        public ImageSetRecord(string name, VolumeImageSet set)
        {
            Name = name;
            Folder = set.SourceFolder;
            InCache = set.InCache;
            Files = set.Members.Select(f => new ImageFileRecord(f)).ToList();
        }

        public string Name { get; set; }
        public string Folder { get; set; }
        public bool InCache { get; set; }
        public List<ImageFileRecord> Files { get; set; }
    }

    public class ImageFileRecord
    {
        public ImageFileRecord(VolumeImageFile file)
        {
            Name = file.Name;
            InCache = file.InCache;
            // Span members are taken from the keys of SpanMembers and recursed into, so each
            // nested file carries its own span list.
            SpanMembers = file.SpanMembers.Keys.Select(f => new ImageFileRecord(f)).ToList();
        }

        public string Name { get; set; }
        public bool InCache { get; set; }
        public List<ImageFileRecord> SpanMembers { get; set; }
    }
}
