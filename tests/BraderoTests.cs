/*
 * Tests the bradero command-line program in-process and checks its exit codes and printed text.
 * Run swaps Console.Out for a StringWriter around Program.Execute. UseRegistry points the static
 * RegistryConfiguration.LocalKey at a throwaway key under the current user's hive, and Dispose
 * clears it and deletes that key. The tests cover help and error output, resolving the Reports and
 * CmsLogs DSNs from options or that key, stripping Provider pairs from DSNs, and the escaped line
 * RListFormatter writes for a Machine. Parallel runs are turned off because tests change
 * process-wide state: the console, LocalKey and the TZ variable.
 */
using System;
using System.IO;
using bradero;
using bradero.Serialization;
using bradero.Zenbevel;
using bradero.Zenbevel.Agent;
using bradero.Zenbevel.Cli;
using Microsoft.Win32;
using SystemWrapper.Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BraderoTests : IDisposable
    {
        /// <summary>
        /// Subkey path below the test root where UseRegistry writes the DSN values.
        /// </summary>
        const string ConnectionStrings = @"SOFTWARE\Zenbevel\AMS\ConnectionStrings";
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID-named key; the "N"
        /// format gives 32 hex digits with no dashes.
        /// </summary>
        readonly string testKey = @"Software\BraderoTests\" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// The registry that RegistryConfiguration reads: a key of the current user's hive standing
        /// in for HKLM, with the given connection string values.
        /// </summary>
        void UseRegistry(string reports, string cmsLogs)
        {
            var root = Registry.CurrentUser.CreateSubKey(testKey);
            var key = root.CreateSubKey(ConnectionStrings);
            // A null argument leaves that value out, so the lookup finds no registry DSN, as
            // MissingDsnIsTracedAndFails needs.
            if (reports != null) key.SetValue("zenbevel_reports", reports);
            if (cmsLogs != null) key.SetValue("zenbevel_cms_logs", cmsLogs);
            // The root, not the ConnectionStrings subkey, is assigned, and only after the values
            // exist.
            RegistryConfiguration.LocalKey = new RegistryKeyWrap(root);
        }

        /// <summary>
        /// Clears the static key before deleting the subtree, so no later test reads a deleted key;
        /// false means no exception if a test never created the key.
        /// </summary>
        public void Dispose()
        {
            RegistryConfiguration.LocalKey = null;
            Registry.CurrentUser.DeleteSubKeyTree(testKey, false);
        }

        /// <summary>
        /// The finally block restores Console.Out and reads the writer even when Execute throws, so
        /// one failing run cannot leave later tests printing into a dead writer.
        /// </summary>
        internal static int Run(out string output, params string[] args)
        {
            var writer = new StringWriter();
            var original = Console.Out;
            Console.SetOut(writer);
            try { return Program.Execute(args); }
            finally { Console.SetOut(original); output = writer.ToString(); }
        }

        [Fact]
        public void HelpPrintsUsageVersionAndOptions()
        {
            string output;
            Assert.Equal(0, Run(out output, "-h"));
            Assert.Contains("[OPTIONS]+ RLIST-FILE", output);
            Assert.Contains("Version: 1.0.0.0", output);
            foreach (var option in new[] { "--reports-dsn=DSN", "--cmslogs-dsn=DSN", "--console", "--help" })
                Assert.Contains(option, output);
        }

        [Fact]
        public void MissingRlistFileIsAnErrorWithUsage()
        {
            string output;
            // Only the -c switch and no file: exit code 1, with usage printed after the error.
            Assert.Equal(1, Run(out output, "-c"));
            Assert.Contains("Error: An output RLIST file to write to must be specified.", output);
            Assert.Contains("Options:", output);
        }

        [Fact]
        public void MissingDsnIsTracedAndFails()
        {
            UseRegistry(null, null);
            string output;
            // With neither registry value present, the Reports DSN is resolved first and is the
            // one reported.
            Assert.Equal(1, Run(out output, "-c", Path.GetTempFileName()));
            Assert.Contains("Unable to resolve Reports DSN value from command line options or registry key.", output);

            // Supplying the Reports DSN via -r moves the failure on to the CmsLogs DSN.
            Assert.Equal(1, Run(out output, "-c", "-r", "Data Source=reports", Path.GetTempFileName()));
            Assert.Contains("Unable to resolve CmsLogs DSN value", output);
        }

        [Fact]
        public void RegistryDsnsAreUsedAndOptionsOverrideThem()
        {
            UseRegistry("Provider=SQLOLEDB;Data Source=registry;Initial Catalog=zenbevel_reports", "Data Source=registry-logs");
            var options = new CommandLineOptions();
            // The registry value comes back with its leading "Provider=SQLOLEDB;" removed.
            Assert.Equal("Data Source=registry;Initial Catalog=zenbevel_reports", Program.GetReportsDsn(options));
            Assert.Equal("Data Source=registry-logs", Program.GetCmsLogsDsn(options));

            // Option values win over the registry and are sanitized the same way:
            // "Provider=SQLNCLI11;Data Source=option" becomes "Data Source=option".
            options.ReportsDsn = "Provider=SQLNCLI11;Data Source=option";
            options.CmsLogsDsn = "Data Source=option-logs";
            Assert.Equal("Data Source=option", Program.GetReportsDsn(options));
            Assert.Equal("Data Source=option-logs", Program.GetCmsLogsDsn(options));
        }

        [Fact]
        public void SanitizeDsnStripsEveryProviderPair()
        {
            Assert.Null(Program.SanitizeDsn(null));
            // Both Provider pairs are dropped wherever they stand; the other pairs keep their
            // order and the trailing ';'.
            Assert.Equal("Data Source=a;User ID=b;", Program.SanitizeDsn("Provider=SQLOLEDB;Data Source=a;Provider=X1;User ID=b;"));
            // Only plain provider names followed by ';' are matched.
            Assert.Equal("Provider=SQLOLEDB.1;Data Source=a", Program.SanitizeDsn("Provider=SQLOLEDB.1;Data Source=a"));
        }

        [Fact]
        public void RListFormatterWritesOneEscapedLine()
        {
            // The name holds ',', '=' and parentheses, which also delimit the output, so they must
            // come out percent-escaped.
            var machine = new Machine
            {
                Name = "a,b=(c)",
                LastBackup = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local),
                Archives = new[] { new Archive { Name = "x y", IsEncrypted = true }, new Archive { IsEncrypted = false } },
            };
            var stream = new MemoryStream();
            // A local time in a zone away from UTC keeps its ticks and is written with +00:00.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // TZ is set before ClearCachedData so that TimeZoneInfo.Local is rebuilt from it; the
            // finally block restores TZ and clears the cache again so later tests see the original
            // zone.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try { new RListFormatter().Serialize(stream, machine); }
            finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
            // The formatter's bytes are decoded as UTF-8 to compare them as text.
            var line = System.Text.Encoding.UTF8.GetString(stream.ToArray());

            Assert.EndsWith(")" + Environment.NewLine, line);
            Assert.StartsWith("(Name=a%2Cb%3D%28c%29,Status=,", line);
            Assert.Contains(",LastBackup=2020-01-02T03%3A04%3A05.0000000%2B00%3A00,", line);
            // An archive built without an ArchiveID prints the default Guid, and the space in "x
            // y" becomes %20.
            Assert.Contains("Archives=((ArchiveID=00000000-0000-0000-0000-000000000000,Name=x%20y,", line);
            // Booleans are written as 1 and 0, one of each here because the two archives differ.
            Assert.Contains("IsEncrypted=1,", line);
            Assert.Contains("IsEncrypted=0,", line);
            // An unset field is still written, with an empty value.
            Assert.Contains("ArchiveUniqueDataSize=,", line);
        }
    }
}
