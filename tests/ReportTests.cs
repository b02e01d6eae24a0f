/*
 * Seeds two SQL Server databases through a reflection-driven Insert helper, runs the report job
 * through BraderoTests.Run and checks the single line it writes to an output file. Archive,
 * Statistics and Machine each fill one table with fixed column values plus the ids, names and
 * dates a test varies. The first test empties the tables, seeds vaults, machines, archives, plans,
 * tasks, activities and events, and builds a drive tree under a temp folder holding a copy of the
 * program's assembly. It then asserts which rows reach the line and which are left out. The second
 * test points the job at a port with no listener and expects exit code 1 and no file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The report job against the SQL Server stand-in that stubs/SqlServer/start.sh starts.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// The string ends with "Initial Catalog=" so callers append the database name. The port
        /// comes from TDS_PORT, falling back to 14330.
        /// </summary>
        static readonly string Server = "Data Source=127.0.0.1," + (Environment.GetEnvironmentVariable("TDS_PORT") ?? "14330")
            + ";User ID=sa;Password=unused;Connect Timeout=5;Initial Catalog=";

        /// <summary>
        /// The table name goes into the SQL text exactly as passed, so callers pass it already
        /// bracketed and qualified with database and schema.
        /// </summary>
        static void Insert(SqlConnection connection, string table, object row)
        {
            var properties = row.GetType().GetProperties();
            // Column list and parameter list are both built from the same properties array, so
            // they pair up whatever order reflection returns. For example, new { ID = x, Name =
            // "P" } gives INSERT INTO t ([ID],[Name]) VALUES (@ID,@Name).
            var command = new SqlCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table,
                string.Join(",", properties.Select(p => "[" + p.Name + "]")),
                string.Join(",", properties.Select(p => "@" + p.Name))), connection);
            foreach (var p in properties) command.Parameters.AddWithValue("@" + p.Name, p.GetValue(row));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Each call adds one backup row. Calls that share the archive id and name describe several
        /// backups of one archive. BackupID is fresh every time, and the backup is stamped one hour
        /// after the archive's creation time.
        /// </summary>
        static void Archive(SqlConnection c, Guid machine, Guid archive, Guid vault, string name, DateTime created, string backupType)
        {
            Insert(c, "[zenbevel_reports].[dbo].[ArchivesAndBackups]", new
            {
                Name = name, ArchiveType = "TIB", MachineName = "m", ArchiveOccupiedSpace = 10L, ArchiveBackedupDataSize = 20L,
                ArchiveOriginalDataSize = 30L, NumberOfFullBackups = 1, NumberOfIncrementalBackups = 2, NumberOfDifferentialBackups = 0,
                ArchiveComments = "", IsEncrypted = true, EncryptionAlgorithm = "AES", ArchiveCreationTime = created,
                BackupType = backupType, BackupCreationTime = created.AddHours(1), BackupComments = "", IsSectorBySectorBackup = 0,
                IsLiveLinuxBackup = 0, BackupID = Guid.NewGuid(), VaultID = vault, ArchiveID = archive, ManagedEntityID = machine,
            });
        }

        /// <summary>
        /// Repeated calls with the same vault id and different dates build a dated history for that
        /// vault. The test expects the report to keep only one of those rows.
        /// </summary>
        static void Statistics(SqlConnection c, Guid vault, string name, DateTime date, long occupied)
        {
            Insert(c, "[zenbevel_reports].[dbo].[Vaults]", new
            {
                Date = date, FreeSpace = 1L, OccupiedSpace = occupied, NumberOfArchives = 1L, NumberOfBackups = 2L,
                TotalRatio = 1.5f, BackedUpDataRatio = 1f, CompressionRatio = 2f, VaultName = name, Name = name, ID = vault,
                StorageNodeName = "node", StorageURI = "bsp://node/" + name, IsEncrypted = 0, IsDeDuplicated = 1,
            });
        }

        /// <summary>
        /// Returns the ManagedEntityID so archive rows can point at this machine.
        /// </summary>
        static Guid Machine(SqlConnection c, string name)
        {
            var id = Guid.NewGuid();
            Insert(c, "[zenbevel_reports].[dbo].[Machines]", new
            {
                Name = name, Status = "OK", MachineAddress = name + ".lan", OperatingSystem = "Linux", Availability = "Online",
                ManagedEntityType = "Machine", ManagedEntityID = id, HostID = Guid.NewGuid(), HostType = "Agent",
            });
            return id;
        }

        [Fact]
        public void ReportHoldsWhatTheDatabasesHold()
        {
            var now = DateTime.UtcNow;
            Guid vaultOne = Guid.NewGuid(), vaultTwo = Guid.NewGuid(), planOne = Guid.NewGuid(), taskOne = Guid.NewGuid(), taskTwo = Guid.NewGuid();
            using (var c = new SqlConnection(Server + "zenbevel_reports"))
            {
                c.Open();
                // Emptying every seeded table first keeps rows from earlier runs out of the Single
                // and count assertions below. The logs database is reached from the same
                // connection through its three-part name.
                foreach (var table in new[] { "ArchivesAndBackups", "Vaults", "Machines", "BackupPlans", "Tasks", "TaskActivities" })
                    new SqlCommand("DELETE FROM [zenbevel_reports].[dbo].[" + table + "]", c).ExecuteNonQuery();
                new SqlCommand("DELETE FROM [zenbevel_cms_logs].[dbo].[Events]", c).ExecuteNonQuery();

                // Vault one's window opens at its newest archive, ten days ago; vault two's three days ago.
                Statistics(c, vaultOne, "VaultOne", now.AddDays(-20), 111);
                Statistics(c, vaultOne, "VaultOne", now.AddDays(-5), 222);
                Statistics(c, vaultOne, "VaultOne", now.AddDays(-2), 333);
                // Of these rows, the assertions accept only 333. The older 111 and 222 rows, the
                // row dated a day ahead and vault two's 555 must all stay out of the line.
                Statistics(c, vaultOne, "VaultOne", now.AddDays(1), 444);
                Statistics(c, vaultTwo, "VaultTwo", now.AddDays(-10), 555);

                var alpha = Machine(c, "alpha");
                // This machine gets no archives and must not appear anywhere in the output.
                Machine(c, "idle");
                Guid archiveA = Guid.NewGuid(), archiveB = Guid.NewGuid();
                // ArchiveA gets two backups and ArchiveB one. ArchiveC sits in vault two on a
                // machine id with no Machines row. The check on BackupType counts four fields, one
                // per row inserted here.
                Archive(c, alpha, archiveA, vaultOne, "ArchiveA", now.AddDays(-12), "full");
                Archive(c, alpha, archiveA, vaultOne, "ArchiveA", now.AddDays(-12), "incremental");
                Archive(c, alpha, archiveB, vaultOne, "ArchiveB", now.AddDays(-10), "full");
                Archive(c, Guid.NewGuid(), Guid.NewGuid(), vaultTwo, "ArchiveC", now.AddDays(-3), "full");

                Insert(c, "[zenbevel_reports].[dbo].[BackupPlans]", new { ID = planOne, Name = "PlanOne", Owner = "admin", LastBackupTime = now });
                // PlanTwo has no LastBackupTime and is still expected in the output.
                Insert(c, "[zenbevel_reports].[dbo].[BackupPlans]", new { ID = Guid.NewGuid(), Name = "PlanTwo", Owner = "admin" });
                Insert(c, "[zenbevel_reports].[dbo].[Tasks]", new { ID = taskOne, Name = "TaskOne", BackupPlanID = planOne, LastResult = "ok", Duration = 5L });
                // TaskTwo points at a plan id absent from BackupPlans. The task is still listed,
                // but its event is dropped.
                Insert(c, "[zenbevel_reports].[dbo].[Tasks]", new { ID = taskTwo, Name = "TaskTwo", BackupPlanID = Guid.NewGuid(), LastResult = "failed" });
                Insert(c, "[zenbevel_reports].[dbo].[TaskActivities]", new { ID = Guid.NewGuid(), ActivityName = "Act1", TaskID = taskOne, StartTime = now });
                Insert(c, "[zenbevel_reports].[dbo].[TaskActivities]", new { ID = Guid.NewGuid(), ActivityName = "Act2", TaskID = taskOne, StartTime = now });
                // Only the event whose task belongs to a known plan should survive, carrying
                // BackupPlanName=PlanOne. The events for the planless task and the unknown task
                // must not appear.
                Insert(c, "[zenbevel_cms_logs].[dbo].[Events]", new { TaskID = taskOne, TaskName = "TaskOne", Severity = 2, Category = "c", Time = 7L, Message = "EventJoined" });
                Insert(c, "[zenbevel_cms_logs].[dbo].[Events]", new { TaskID = taskTwo, TaskName = "TaskTwo", Severity = 2, Category = "c", Time = 8L, Message = "EventNoPlan" });
                Insert(c, "[zenbevel_cms_logs].[dbo].[Events]", new { TaskID = Guid.NewGuid(), TaskName = "Gone", Severity = 2, Category = "c", Time = 9L, Message = "EventNoTask" });
            }

            // Each run gets its own empty folder. The program's assembly is copied into the
            // install path beneath it, and WMI_DRIVE_ROOT names the folder. The variable stays set
            // for the rest of the test process.
            var drives = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var ams = Path.Combine(drives, "C", "Program Files (x86)", "Zenbevel", "AMS");
            Directory.CreateDirectory(ams);
            File.Copy(typeof(bradero.Program).Assembly.Location, Path.Combine(ams, "acroinst.exe"));
            Environment.SetEnvironmentVariable("WMI_DRIVE_ROOT", drives);

            var file = Path.Combine(drives, "out.rlist");
            string output;
            // The arguments are -c, -r with the reports connection string, -m with the logs
            // connection string, then the output path. Single() fails unless the file holds
            // exactly one line.
            Assert.Equal(0, BraderoTests.Run(out output, "-c", "-r", Server + "zenbevel_reports", "-m", Server + "zenbevel_cms_logs", file));
            var line = File.ReadAllLines(file).Single();

            // The machine name is expected in URI-escaped form at the start of the line.
            Assert.StartsWith("(Name=" + Uri.EscapeDataString(Environment.MachineName) + ",IPAddress=", line);
            Assert.Contains(",Version=1.0.0.0,", line);
            Assert.Contains("OccupiedSpace=333,", line);
            Assert.DoesNotMatch("OccupiedSpace=(111|222|444|555),", line);
            Assert.Contains("VaultName=VaultOne,VaultID=" + vaultOne, line);
            Assert.DoesNotContain("VaultTwo,VaultID", line);
            // Alpha has three backup rows but must be listed once.
            Assert.Single(Regex.Matches(line, "MachineAddress=alpha.lan").Cast<Match>());
            Assert.DoesNotContain("idle", line);
            // [^)]* stops the match from running past the end of one parenthesised record.
            Assert.Single(Regex.Matches(line, @"Name=ArchiveA,ArchiveType=TIB,[^)]*VaultName=VaultOne,").Cast<Match>());
            Assert.Single(Regex.Matches(line, @"Name=ArchiveB,ArchiveType=TIB,[^)]*VaultName=VaultOne,").Cast<Match>());
            Assert.Equal(4, Regex.Matches(line, "BackupType=").Count);
            Assert.Contains("Name=PlanOne", line);
            Assert.Contains("Name=PlanTwo", line);
            // TaskOne must be followed, before any opening parenthesis, by TaskActivities holding
            // two records whose names match Act and a digit.
            Assert.Matches(@"Name=TaskOne,[^(]*TaskActivities=\(\([^)]*ActivityName=Act\d[^)]*\),\([^)]*ActivityName=Act\d", line);
            Assert.Contains("Name=TaskTwo,", line);
            Assert.Contains("Message=EventJoined", line);
            Assert.Contains("BackupPlanName=PlanOne", line);
            Assert.DoesNotContain("EventNoPlan", line);
            Assert.DoesNotContain("EventNoTask", line);
        }

        [Fact]
        public void UnreachableDatabaseGivesNoFile()
        {
            // Binding to port 0 yields a free port. Stopping the listener right away leaves
            // nothing accepting connections there, so the connection fails within the two-second
            // timeout.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dsn = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=unused;Connect Timeout=2;Initial Catalog=zenbevel_reports";
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rlist");

            string output;
            // A failed connection must give exit code 1 and must not leave even a partial output
            // file.
            Assert.Equal(1, BraderoTests.Run(out output, "-c", "-r", dsn, "-m", dsn, file));
            Assert.False(File.Exists(file));
        }
    }
}
