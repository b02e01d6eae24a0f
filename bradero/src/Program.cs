/*
 * Command-line entry point: parses options, picks a trace destination, resolves two database
 * connection strings and wires the report pipeline in an Autofac container before passing the
 * output path to Application.Run. Execute does the work and returns an exit code; Main turns any
 * escaping exception into 1 and ends the process with that code. Each DSN is read from the
 * registry, may be overridden by an option, and has any OLE DB provider clause stripped before a
 * LINQ to SQL DataContext is built from it.
 */
using System;
using System.Data.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;

using NDesk.Options;
using Autofac;
using Autofac.Core;
using Autofac.Builder;

using bradero.Zenbevel;
using bradero.Zenbevel.Cli;
using bradero.Zenbevel.Agent;
using bradero.System;
using bradero.Serialization;
using bradero.Zenbevel.Reporting;

namespace bradero
{
    class Program
    {
        public static Autofac.IContainer Container
        {
            get;
            set;
        }

        /// <summary>
        /// Environment.Exit in finally makes returnCode the process exit code, including the 1 set
        /// when Execute throws.
        /// </summary>
        static void Main(string[] args)
        {
            var returnCode = 0;

            try
            {
                returnCode = Execute(args);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Unexpected exception: " + ex.ToString());
                returnCode = 1;
            }
            finally
            {
                Environment.Exit(returnCode);
            }
        }

        public static int Execute(string [] args)
        {
            // Drops the default listener so trace output goes only to the console or event log
            // listener added once options are parsed.
            Trace.Listeners.Clear();

            //initialize options
            var commandLineOptions = new CommandLineOptions() { DisplayHelp = false, LogLevel = 1, ReportsDsn = null };
 
            //load options
#region OptionSet
            var optionSet = new OptionSet() {
                {"r|reports-dsn=", "Overrides the default {DSN} for the reports database.", v => commandLineOptions.ReportsDsn = v},
                {"m|cmslogs-dsn=", "Overrides the default {DSN} for the cms logs database.", v => commandLineOptions.CmsLogsDsn = v},
                {"c|console", "When set it will write to the console instead of the Windows event log.", v => commandLineOptions.Console = v != null},
                {"h|?|help", "Display this help information.", v => commandLineOptions.DisplayHelp = (v != null) }
            };
#endregion

            // Parse runs each matched option's callback and returns the unmatched arguments; the
            // first one is used as the output file and any others are ignored.
            var otherArguments = optionSet.Parse(args);

            // Help takes priority: no output file or DSN is needed and the exit code is 0.
            if (commandLineOptions.DisplayHelp)
            {
                DisplayHelp(optionSet);
                return 0;
            }

            if (otherArguments.Count == 0)
            {
                Console.WriteLine("Error: An output RLIST file to write to must be specified.");
                DisplayHelp(optionSet);
                return 1;    //error
            }

            //setup tracing
            if (commandLineOptions.Console)
            {
                Trace.Listeners.Add(new ConsoleTraceListener());
            }
            else
            {
                Trace.Listeners.Add(new EventLogTraceListener("zenbevel-reporting-agent"));
            }

            // Null means neither the option nor the registry supplied a value; the run stops with
            // code 1 before any container is built.
            var reportsDsn = GetReportsDsn(commandLineOptions);
            if (reportsDsn == null)
            {
                Trace.TraceError("Unable to resolve Reports DSN value from command line options or registry key.");
                return 1;
            }

            var cmsLogsDsn = GetCmsLogsDsn(commandLineOptions);
            if (cmsLogsDsn == null)
            {
                Trace.TraceError("Unable to resolve CmsLogs DSN value from command line options or registry key.");
                return 1;
            }

            //setup IoC container
            var builder = new Autofac.ContainerBuilder();

            // Registrations use Autofac's default per-dependency lifetime, so each Resolve builds
            // a new object, and OnActivated handlers fill dependencies through properties after
            // construction.
            builder.Register(c => new WmiInformationAdapter() as IInformationAdapter);
            builder.Register(c => new RListFormatter());

            builder.Register(c => new ReportWriter())
                .OnActivated(e => e.Instance.Formatter = e.Context.Resolve<RListFormatter>());

            // ReportsApi and CmsLogsApi resolve different named DataContexts, one per database.
            builder.Register(c => new ReportsApi())
                .OnActivated(e => e.Instance.Context = e.Context.ResolveNamed<DataContext>("ReportsDb"))
                .OnActivated(e => e.Instance.OsInformationAdapter = e.Context.Resolve<IInformationAdapter>());

            builder.Register(c => new CmsLogsApi())
                .OnActivated(e => e.Instance.Context = e.Context.ResolveNamed<DataContext>("CmsLogsDb"));

            builder.Register(c => new Application())
                .OnActivated(e => e.Instance.ReportingAgent = e.Context.Resolve<ReportingAgent>())
                .OnActivated(e => e.Instance.ReportWriter = e.Context.Resolve<ReportWriter>());

            builder.Register(c => new ReportingAgent())
                .OnActivated(e => e.Instance.ReportsApi = e.Context.Resolve<ReportsApi>())
                .OnActivated(e => e.Instance.CmsLogs = e.Context.Resolve<CmsLogsApi>());

            builder.Register(c => new DataContext(reportsDsn)).Named<DataContext>("ReportsDb");
            builder.Register(c => new DataContext(cmsLogsDsn)).Named<DataContext>("CmsLogsDb");

            var container = builder.Build();

            // This single Resolve builds the whole chain: ReportingAgent with both APIs and their
            // DataContexts, and ReportWriter with its RListFormatter.
            var application = container.Resolve<Application>();
            var returnCode = 0;
            
            try
            {
                // Failures during generation or file writing are traced with message and stack and
                // become exit code 1.
                returnCode = application.Run(otherArguments[0]);
            }
            catch(Exception ex)
            {
                returnCode = 1;
                Trace.TraceError("Unable to execute application run state. Unexpected exception" + ex.Message);
                Trace.TraceError(ex.StackTrace);
            }

            return returnCode;
        }

        /// <summary>
        /// Precedence is registry first, then the -r option if given, then SanitizeDsn; null is
        /// returned only when the registry gives null and no option was passed.
        /// </summary>
        public static string GetReportsDsn(CommandLineOptions options)
        {
            //get value from registry first (uses default if not found)
            var dsn = RegistryConfiguration.GetReportsDsn();

            //if there was a command line option specified, it overrides the registry key
            if (options.ReportsDsn != null)
            {
                dsn = options.ReportsDsn;
            }

            //clean up the DSN string for LINQ to SQL
            dsn = SanitizeDsn(dsn);

            return dsn;
        }

        /// <summary>
        /// Same precedence for the CmsLogs database, with -m as the override.
        /// </summary>
        public static string GetCmsLogsDsn(CommandLineOptions options)
        {
            //get value from registry first (uses default if not found)
            var dsn = RegistryConfiguration.GetCmsLogsDsn();

            //if there was a command line option specified, it overrides the registry key
            if (options.CmsLogsDsn != null)
            {
                dsn = options.CmsLogsDsn;
            }

            //clean up the DSN string for LINQ to SQL
            dsn = SanitizeDsn(dsn);

            return dsn;
        }

        /// <summary>
        /// Sanitizes the provided DSN string for use by LINQ to SQL
        /// </summary>
        public static string SanitizeDsn(string dsn)
        {
            if (dsn == null) return null;

            //SQLOLEDB may be specified which will be unsupported by LINQ to SQL
            if (dsn.Contains("Provider="))
            {
                // Strips each provider clause of letters and digits ending in a semicolon, e.g.
                // "Provider=SQLOLEDB;Data Source=srv;" becomes "Data Source=srv;"; other forms do
                // not match and stay in the string.
                var providerRegex = new Regex("Provider=[A-Za-z0-9]+;");
                dsn = providerRegex.Replace(dsn, string.Empty);
            }

            return dsn;
        }

        public static void DisplayHelp(OptionSet optionSet)
        {
            Console.WriteLine("Usage: " + AppDomain.CurrentDomain.FriendlyName + " [OPTIONS]+ RLIST-FILE");
            Console.WriteLine(string.Format("Version: {0}", global::System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            Console.WriteLine("");
            Console.WriteLine("Collects information from an Zenbevel database and generates an rlist report to be uploaded.");
            Console.WriteLine();
            Console.WriteLine("Options:");
            // Prints each option's aliases and description, with {DSN} shown as the value
            // placeholder.
            optionSet.WriteOptionDescriptions(Console.Out);
        }
    }
}
