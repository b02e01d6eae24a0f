/*
 * Builds a per-machine report of volume image sets and writes it to a file in the RList format.
 * RunOnce is the entry point, since OnStart and OnStop do nothing. It scans every object source
 * from the shared State singleton into per-folder dictionaries keyed by the lowercased folder
 * path, descending into subfolders when a source has Recurse set. It then regroups the sets by
 * machine ID under unique base-name keys. Finally it builds a Report with one MachineRecord per
 * machine, plus one for orphan files when any exist, and serializes it.
 */
using System;
using System.ServiceProcess;
using Backup.Framework;
using Backup.SybeVan;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using bradero.Serialization;

namespace Backup.Services.MachineList
{
	public class Service : ServiceBase
	{
	
		/// <summary>
		/// Static, so one logger is shared by every Service instance.
		/// </summary>
		static private readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(Service));

		public Service()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
		}

		protected override void OnStop()
		{
		}

		/// <summary>
		/// The monitor account override on the shared State is applied only when
		/// MonitorAccountNumber is non-empty, and is cleared the same way after the output file is
		/// written.
		/// </summary>
		public void RunOnce(Parameters runParameters)
		{
			if (!string.IsNullOrEmpty(runParameters.MonitorAccountNumber))
				State.Instance.OverrideMonitorAccount(runParameters.MonitorAccountNumber);
			
			// Build file lists from any number of object sources...
			VolumeImageFileList orphanFiles;
			Dictionary<string, VolumeImageSetDictionary> volumesInFolders = ScanObjectSources(runParameters, out orphanFiles);

			// Sort and pair off volume image sets by machine for properties report..
			var volumeSetList = SortVolumeImageSetsByMachine(volumesInFolders);

			// Build report structure...
			Report report = BuildReport(volumeSetList, runParameters.BackupJobType, orphanFiles);

			// Serialize into RList format properties file...
			RListFormatter listFormatter = new RListFormatter();
			// FileMode.Create replaces any existing output file, and the using block closes the
			// stream even if Serialize throws.
			using (FileStream outputStream = new FileStream(runParameters.OutputFileName, FileMode.Create))
				listFormatter.Serialize(outputStream, report);

			if (!string.IsNullOrEmpty(runParameters.MonitorAccountNumber))
				State.Instance.OverrideMonitorAccount(string.Empty);
		}

		/// <summary>
		/// Checks each immediate subfolder of cacheRootPath\sourceName for dbFileName and returns
		/// the first match in the order Directory.GetDirectories gives. For example, root C:\cache,
		/// source "srv" and a subfolder "a" holding the file yield
		/// C:\cache\srv\a\&lt;dbFileName&gt;. Returns an empty string if the root folder is missing
		/// or no subfolder has the file.
		/// </summary>
		string DetermineCacheFile(string cacheRootPath, string sourceName, string dbFileName)
		{
			_logger.Info("Determining cache file, if any.");
			string result = "";

			string pathRoot = Path.Combine(cacheRootPath, sourceName);
			if (Directory.Exists(pathRoot))
			{
				List<string> subDirs = new List<string>();

				string[] paths = Directory.GetDirectories(pathRoot);
				foreach (String path in paths)
				{
					string dbFilePath = Path.Combine(path, dbFileName);
					if (File.Exists(dbFilePath))
						subDirs.Add(dbFilePath);
				}
				if (subDirs.Count > 0)
				{
					result = subDirs[0];
					if (subDirs.Count > 1)
						_logger.Warn(string.Format("Multiple cache folders were found for \"{0}\". This is unexpected.", sourceName));
				}
			}

			return result;
		}

		Dictionary<string, VolumeImageSetDictionary> ScanObjectSources(Parameters runParameters, out VolumeImageFileList orphanFiles)
		{
			_logger.Info("Scanning object sources for volume image files.");

			Dictionary<string, VolumeImageSetDictionary> folderToVolumesDictionary = new Dictionary<string, VolumeImageSetDictionary>();

			orphanFiles = new VolumeImageFileList();
			foreach (KeyValuePair<int, ObjectSource> source in State.Instance.ObjectSources)
			{
				_logger.Info(string.Format("Processing object source {0}.", source.Value.Name));
				string cacheFile = "";
				// A cache lookup happens only when both the cache root and the monitor user name
				// are non-empty; user "Ops" gives the file name "ops.dir-cache.sqdb3".
				if (runParameters.CacheRootPath.Length > 0 && runParameters.MonitorUserName.Length > 0)
					cacheFile = DetermineCacheFile(runParameters.CacheRootPath, source.Value.Name.ToLower(), string.Format("{0}.dir-cache.sqdb3", runParameters.MonitorUserName.ToLower()));
				// Each source gets its own destination, with an empty cache file when no lookup
				// was made or nothing was found.
				ObjectDestination destination = new ObjectDestination(runParameters.BackupJobType, cacheFile);
				_logger.Info(string.Format("Constructed object destination \"{0}\". Cache available? {1}", destination.Name, !string.IsNullOrEmpty(destination.CacheFile)));
				ProcessSource(folderToVolumesDictionary, source.Value, source.Value.Folder, destination, orphanFiles);
			}

			return folderToVolumesDictionary;
		}

		/// <summary>
		/// Fills folderToVolumesDictionary with the sets found in processFolder, merging with any
		/// earlier result for the same folder, then recurses depth-first into its subfolders when
		/// the source allows it.
		/// </summary>
		void ProcessSource(Dictionary<string, VolumeImageSetDictionary> folderToVolumesDictionary, ObjectSource source, string processFolder, ObjectDestination destination, VolumeImageFileList orphanFiles)
		{
			_logger.Info(string.Format("Do object source folder processing for {0}-{1}.", source.Name, processFolder));

			VolumeImageSetDictionary volumes = new VolumeImageSetDictionary();

			// Skips empty folders...
			if (volumes.ProcessFolder(source, processFolder, destination, orphanFiles) > 0)
			{
				_logger.Debug(string.Format("Volume image sets found for source folder processing for {0}-{1}.", source.Name, processFolder));

				// Keys are lowercased, so folders that differ only in case share one entry. For a
				// GUID already present, the earlier set is kept unless the new one is in cache and
				// the old one is not; GUIDs not yet present are added.
				if (folderToVolumesDictionary.ContainsKey(processFolder.ToLower()))
				{
					_logger.Debug("Folder previously processed. Merge required.");

					VolumeImageSetDictionary volumesAlreadyProcessed = folderToVolumesDictionary[processFolder.ToLower()];
					foreach (KeyValuePair<Guid, VolumeImageSet> current in volumes)
					{
						if (volumesAlreadyProcessed.ContainsKey(current.Key))
						{
							VolumeImageSet previouslyProcessedFile = volumesAlreadyProcessed[current.Key];
							VolumeImageSet currentProcessedFile = current.Value;
							if (currentProcessedFile.InCache && !previouslyProcessedFile.InCache)
							{
								_logger.Debug("Source image set in cache. Target image set is not. Swapping.");
								volumesAlreadyProcessed[current.Key] = currentProcessedFile;
							}
						}
						else
						{
							_logger.Warn("Unexpected condition. Image set not found in previously processed folder.");
							folderToVolumesDictionary[processFolder.ToLower()].Add(current.Key, current.Value);
						}
					}
				}
				else
				{
					_logger.Debug("Adding folder to folderToVolumesDictionary dictionary.");
					folderToVolumesDictionary.Add(processFolder.ToLower(), volumes);
				}
			}

			// Recursion depends only on source.Recurse, so subfolders are still visited when the
			// current folder held no image sets.
			if (!source.Recurse) return;

			_logger.Info("Recurse into subfolders.");

			if (!Directory.Exists(processFolder))
				return;
			// An exception anywhere in this subtree stops the remaining sibling folders at this
			// level. It is logged rather than rethrown, and sets already gathered are kept.
			try
			{
				var dirs = Directory.GetDirectories(processFolder);
				foreach (String dir in dirs)
					ProcessSource(folderToVolumesDictionary, source, dir, destination, orphanFiles);

			}
			catch(Exception ex)
			{
				_logger.Error("An exception was thrown while processing the list of directories. Processing was stopped at this location.", ex);
			}
		}

		/// <summary>
		/// Regroups all sets across folders by MachineID; each machine's SortedList keeps its sets
		/// ordered by base file name.
		/// </summary>
		Dictionary<string, SortedList<string, VolumeImageSet>> SortVolumeImageSetsByMachine(Dictionary<string, VolumeImageSetDictionary> folderToVolumesDictionary)
		{
			_logger.Info("Sorting image sets by machine.");
			Dictionary<string, SortedList<string, VolumeImageSet>> machineToVolumesDictionary = new Dictionary<string, SortedList<string, VolumeImageSet>>();

			foreach (KeyValuePair<string, VolumeImageSetDictionary> folder in folderToVolumesDictionary)
			{
				// Writes the folder to Trace output in addition to the log4net logger.
				Trace.WriteLine(string.Format("Folder: {0}", folder.Key));
				foreach (KeyValuePair<Guid, VolumeImageSet> volume in folder.Value)
				{
					string machineID = volume.Value.MachineID;
					if (!machineToVolumesDictionary.ContainsKey(machineID))
					{
						_logger.Debug(string.Format("Adding volume image set container for machine {1} [{0}]", machineID, volume.Value.MachineName));
						machineToVolumesDictionary.Add(machineID, new SortedList<string, VolumeImageSet>());
					}
					int volIdx = 0;
					string fileBaseName = volume.Value.BaseFileName;
					// Makes the key unique within a machine: if "C_Drive" is taken, it tries
					// "C_Drive (1)", then "C_Drive (2)", and so on, always appending to the
					// original base name.
					while (machineToVolumesDictionary[machineID].ContainsKey(fileBaseName))
						fileBaseName = volume.Value.BaseFileName + string.Format(" ({0})", ++volIdx);
					_logger.Debug(string.Format("Adding volume {0} to volume image set container for machine {2} [{1}]", fileBaseName, machineID, volume.Value.MachineName));
					machineToVolumesDictionary[machineID].Add(fileBaseName, volume.Value);
				}
			}

			return machineToVolumesDictionary;
		}

		/// <summary>
		/// Machine records follow the dictionary's enumeration order. The orphan-file record is
		/// appended last, and only when there are orphans; Source is a fresh SourceRecord.
		/// </summary>
		Report BuildReport(Dictionary<string, SortedList<string, VolumeImageSet>> machineToVolumesDictionary, Enums.BackupJobType backupJobType, VolumeImageFileList orphanFiles)
		{
			Report report = new Report();
			report.Source = new SourceRecord();
			report.Machines = new List<MachineRecord>();
			foreach (KeyValuePair<string, SortedList<string, VolumeImageSet>> machine in machineToVolumesDictionary)
				report.Machines.Add(new MachineRecord(machine.Value, backupJobType));
			if (orphanFiles.Count > 0)
				report.Machines.Add(new MachineRecord(orphanFiles, backupJobType));
			return report;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The container made in InitializeComponent is disposed only on an explicit Dispose,
			// not from a finalizer.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}
		#endregion

		/// <summary>
		/// Created by InitializeComponent and released in Dispose.
		/// </summary>
		System.ComponentModel.IContainer components;
	}
}
