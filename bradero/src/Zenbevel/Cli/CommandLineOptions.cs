namespace bradero.Zenbevel.Cli
{
    /// <summary>
    /// Both DSN values are optional; the registry supplies the defaults when absent.
    /// </summary>
    public class CommandLineOptions {

        public string CmsLogsDsn { get; set; }
        public bool DisplayHelp { get; set; }
        public string ReportsDsn { get; set; }
        public int LogLevel { get; set; }
        public bool Console { get; set; }
    }
}
