/*
 * Runs the built MachineList.exe under mono as a separate process and checks the rlist line it
 * writes. Each instance works in its own temp folder. Key creates folders under
 * registry/HKEY_CURRENT_USER, which the child reads through REGISTRY_ROOT, with value files named
 * by kind (.REG_BINARY, .REG_SZ). Run deletes the last output, starts the program, waits for it
 * and returns the output text. The single test lays out images, a source list, a policy and a
 * directory cache, then checks how machines, sets, cache flags and orphans appear and how the
 * account is chosen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MachineList.exe run as a user runs it, over a registry folder (the advapi32 stand-in's),
    /// image files and a directory cache that the test writes.
    /// </summary>
    public class MachineListRunTests
    {
        /// <summary>
        /// A new folder for each test instance; nothing here deletes it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        string Key(string path)
        {
            // Forward slashes in path produce nested folders, one per key level.
            var folder = Path.Combine(root, "registry", "HKEY_CURRENT_USER", path);
            Directory.CreateDirectory(folder);
            return folder;
        }

        string Run(params string[] args)
        {
            // Path from the test's output folder to the Debug net48 build of MachineList.exe, so
            // that project must be built first.
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../Backup.MachineList/bin/Debug/net48/MachineList.exe"));
            var output = Path.Combine(root, "machines.rlist");
            // Deleted first so that the File.Exists check proves this run wrote the file.
            File.Delete(output);
            // Arguments are joined with spaces exactly as given, so callers must quote any value
            // that may hold spaces, as the -c cache path does.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" -o=\"" + output + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, WorkingDirectory = root, RedirectStandardOutput = true,
            };
            // Points the child process at the test's registry folder instead of a real registry.
            start.EnvironmentVariables["REGISTRY_ROOT"] = Path.Combine(root, "registry");
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, because waiting first can
                // block once the child fills the pipe.
                var log = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // On failure the assertion message carries the child's log.
                Assert.True(File.Exists(output), log);
            }
            return File.ReadAllText(output);
        }

        [Fact]
        public void ListsImageSetsByMachineFromTheRegistrySources()
        {
            var images = Path.Combine(root, "images");
            var sub = Path.Combine(images, "sub");
            var files = Path.Combine(root, "files");
            var recycled = Path.Combine(images, "$Recycle.Bin");
            foreach (var folder in new[] { sub, files, recycled }) Directory.CreateDirectory(folder);
            var t = new DateTime(2023, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            Guid setA = Guid.NewGuid(), setB = Guid.NewGuid(), span = Guid.NewGuid();
            // Files are written out of time order, i002 first, yet the assertions expect full,
            // i001, i002, so the order comes from the program and not from file creation.
            Bytes.Image(Path.Combine(images, "C_VOL-b001-i002.spi"), "alpha", setA, t.AddHours(2));
            Bytes.Image(Path.Combine(images, "C_VOL-b001.spf"), "alpha", setA, t);
            Bytes.Image(Path.Combine(images, "C_VOL-b001-i001.spi"), "alpha", setA, t.AddHours(1));
            // beta's two files share span set span: the .spf is file 1 and not last, and the .sp2
            // is file 2 and last, so the .sp2 shows up as the .spf's span member.
            Bytes.Image(Path.Combine(images, "D_VOL-b001.spf"), "beta", setB, t, span, 1, 0);
            Bytes.Image(Path.Combine(images, "D_VOL-b001.sp2"), "beta", setB, t, span, 2, 1);
            // Not an image header, so it is expected under an entry with an empty machine name.
            File.WriteAllText(Path.Combine(images, "BAD_VOL-b001.spf"), "not an image");
            File.WriteAllText(Path.Combine(images, "notes.txt"), "other kind");
            // A different file set whose machine name differs only in case; it is expected under
            // alpha as a second set named "C_VOL (1)", marked in cache by the entry below.
            Bytes.Image(Path.Combine(sub, "C_VOL-b001.spf"), "ALPHA", Guid.NewGuid(), t);
            // Under $Recycle.Bin, so R_VOL must not appear in the output.
            Bytes.Image(Path.Combine(recycled, "R_VOL-b001.spf"), "alpha", Guid.NewGuid(), t);
            Bytes.Image(Path.Combine(files, "E_VOL-b001.spf"), "gamma", Guid.NewGuid(), t);
            Bytes.Image(Path.Combine(files, "F_VOL-b001.spf"), "delta", Guid.NewGuid(), t);
            // The cache file name starts with the -u value and records the sub image under "/sub".
            MachineListTests.Cache(Path.Combine(root, "cache", "images", "a", "monitor.dir-cache.sqdb3"), "/sub", "C_VOL-b001.spf");

            var settings = Key(@"SOFTWARE/AAA Maker/Product/Settings");
            Directory.CreateDirectory(Path.Combine(settings, "FoldersEx"));
            // Source 1 is the images folder with policy 1; source 2 is the files folder listing
            // only E_VOL-b001.spf, so gamma is reported and delta is not.
            File.WriteAllBytes(Path.Combine(settings, "FoldersEx", "Objects.REG_BINARY"),
                Bytes.Sources(Bytes.FolderSource(1, "Images", images, 1), Bytes.FilesSource(2, "Files", files, "E_VOL-b001.spf")));
            File.WriteAllBytes(Path.Combine(settings, "FoldersEx", "Policies.REG_BINARY"), Bytes.Policies(Bytes.Policy(1, "All", "*.*", "")));
            Directory.CreateDirectory(Path.Combine(settings, "Account"));
            File.WriteAllText(Path.Combine(settings, "Account", "Username.REG_SZ"), "registry-user-\u0100");

            // The -acc value becomes MonitorAccount, and MachineName is this host's name, escaped.
            var line = Run("-b=obm_local", "-acc=123", "-u=monitor", "-c=\"" + Path.Combine(root, "cache") + "\"");

            Assert.StartsWith("(Source=(MonitorAccount=123,MachineName=" + Uri.EscapeDataString(Environment.MachineName) + ",RunTime=", line);
            // MachineID is 64 word characters; the lazy group captures alpha's image sets up to
            // the first "),OrphanFiles=())".
            var alpha = Regex.Match(line, @"\(MachineID=\w{64},MachineName=alpha,BackupJobType=obm_local,ImageSets=\((.*?)\),OrphanFiles=\(\)\)");
            Assert.True(alpha.Success, line);
            Assert.Matches(@"^\(Name=C_VOL,Folder=[^,]*,InCache=0,Files=\(\(Name=C_VOL-b001.spf,InCache=0,SpanMembers=\(\)\),\(Name=C_VOL-b001-i001.spi,[^)]*\)\),\(Name=C_VOL-b001-i002.spi,", alpha.Groups[1].Value);
            Assert.Contains("(Name=C_VOL%20%281%29,Folder=" + Uri.EscapeDataString(images) + ",InCache=1,Files=((Name=C_VOL-b001.spf,InCache=1,", alpha.Groups[1].Value);
            Assert.Contains("MachineName=beta,BackupJobType=obm_local,ImageSets=((Name=D_VOL,", line);
            Assert.Contains("(Name=D_VOL-b001.spf,InCache=0,SpanMembers=((Name=D_VOL-b001.sp2,InCache=0,SpanMembers=())))", line);
            Assert.Contains("MachineName=gamma,", line);
            // Unreadable images are collected in an entry whose MachineID and MachineName are
            // empty.
            Assert.Contains("(MachineID=,MachineName=,BackupJobType=obm_local,ImageSets=(),OrphanFiles=((Name=BAD_VOL-b001.spf,", line);
            Assert.DoesNotContain("delta", line);
            Assert.DoesNotContain("R_VOL", line);
            Assert.DoesNotContain("notes", line);

            // Without the account switch the registry's Username is reported whole (U+0100's low byte
            // is zero), taken from the product whose InstalledPath holds the running program, else
            // from the first candidate.
            Assert.StartsWith("(Source=(MonitorAccount=registry-user-%C4%80,", Run("-b=obm_cloud"));
            // InstalledPath is set to the folder of the current process's main module; the
            // expected installed-user shows this product is chosen over the AAA Maker settings.
            var other = Key(@"SOFTWARE/ZZZ Maker/Other");
            File.WriteAllText(Path.Combine(other, "InstalledPath.REG_SZ"), Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            Directory.CreateDirectory(Path.Combine(other, "Settings", "Account"));
            File.WriteAllText(Path.Combine(other, "Settings", "Account", "ProductVersion.REG_SZ"), "1.0");
            File.WriteAllText(Path.Combine(other, "Settings", "Account", "Username.REG_SZ"), "installed-user");
            Assert.StartsWith("(Source=(MonitorAccount=installed-user,", Run("-b=obm_cloud"));
        }
    }
}
