/*
 * Reads a SQLite cache of previously seen files into memory once, keyed by a normalized
 * directory-plus-filename path, and answers whether an item is in it. FileCacheEntry converts one
 * row's raw column values. FileCache loads every row of the Entries1 table in its constructor, and
 * Contains builds the same key form for lookups. A missing database file gives a cache that
 * reports every item as missing; a read error keeps whatever rows were added before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;
using log4net;

namespace Backup.Interop
{
    public class FileCacheEntry
    {
        /// <summary>
        /// Takes column values as objects straight from the reader. A database NULL in a numeric
        /// column makes Convert throw InvalidCastException, which the FileCache constructor
        /// catches.
        /// </summary>
        public FileCacheEntry(Object id, Object dir, Object filename, Object isDir, 
			Object fileSize, Object modifiedTime, Object blockNumber,
			Object fingerprint1, Object fingerprint2, Object forceFullBackup)
        {
            ID = Convert.ToInt32(id);
            Dir = dir.ToString();
            Filename = filename.ToString();
            IsDir = Convert.ToInt32(isDir) != 0;
            FileSize = Convert.ToInt64(fileSize);
            // The stored time is parsed from its text form using the current culture's date rules.
            ModifiedTime = DateTime.Parse(modifiedTime.ToString());
            BlockNumber = Convert.ToInt64(blockNumber);
            Fingerprint1 = Convert.ToInt64(fingerprint1);
            Fingerprint2 = Convert.ToInt64(fingerprint2);
            ForceFullBackup = Convert.ToInt32(forceFullBackup) != 0;
        }

        public string Key
        {
            get
            {
                return MakeKey(Dir, Filename);
            }
        }

        /// <summary>
        /// Normalizes backslashes both before and after Path.Combine, whose own separator may be a
        /// backslash: dir "C:\Data" and file "a.txt" give "C:/Data/a.txt". The dictionary compares
        /// these keys case-sensitively.
        /// </summary>
        public static string MakeKey(string dir, string filename)
        {
            return Path.Combine(dir.Replace('\\', '/'), filename).Replace('\\', '/');
            
        }

        public int ID { get; private set; }
        public string Dir { get; private set; }
        public string Filename { get; private set; }
        public bool IsDir { get; private set; }
        public long FileSize { get; private set; }
        public DateTime ModifiedTime { get; private set; }
        public long BlockNumber { get; private set; }
        public long Fingerprint1 { get; private set; }
        public long Fingerprint2 { get; private set; }
        public bool ForceFullBackup { get; private set; }
    }

    public class FileCache
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof (FileCache));

        public FileCache(string databaseFilePathname)
        {
            _logger.Info(String.Format("Constructing file cache for {0}", databaseFilePathname));
            // Without the file, _entries stays null and Contains returns false for every item.
            if (!File.Exists(databaseFilePathname))
            {
                _logger.Warn("Cache file not found. Depending on system configuration, this may be expected.");
                return;
            }

            _entries = new Dictionary<string, FileCacheEntry>();
            string connString = String.Format("Data Source={0};Version=3;", databaseFilePathname);
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connString))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("select * from Entries1", conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        FileCacheEntry entry = new FileCacheEntry(
                            reader["ID"], reader["Dir"], reader["Filename"], reader["IsDir"], 
                            reader["FileSize"], reader["ModifiedDT"], reader["BlockNumber"],
                            reader["Fingerprint1"], reader["Fingerprint2"], reader["ForceFullBackup"]);
                        _logger.Debug(String.Format("Adding cache entry {0} - {1}, {2}", entry.Dir, entry.Filename, entry.Key));
                        // A second row with the same key makes Add throw ArgumentException. The
                        // catch below then ends the load, keeping the rows added so far.
                        _entries.Add(entry.Key, entry);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("There was an exception thrown reading the cache database file.", ex);
            }
        }

        /// <summary>
        /// Builds its lookup key with MakeKey, so folder "C:\Data" and item "a.txt" match an entry
        /// stored as dir "C:/Data" and filename "a.txt".
        /// </summary>
        public bool Contains(string folder, string item)
        {
            bool found = (_entries != null) && _entries.ContainsKey(FileCacheEntry.MakeKey(folder, item));
            _logger.Debug(String.Format("Item {0} {1}", FileCacheEntry.MakeKey(folder, item), found ? "FOUND" : "MISSING"));
            return found;
        }

        private Dictionary<string, FileCacheEntry> _entries;
    }
}
