using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class BraderoTests
    {
        [Fact]
        public void HelpPrintsUsageAndOptions()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Assert.Equal(0, bradero.Program.Execute(new[] { "-h" }));
            Assert.Contains("--reports-dsn=DSN", output.ToString());
        }
    }
}
