using System;
using Xunit;

namespace DiscoveryTool.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void UnknownOptionPrintsHelpAndErrorAndExits11()
        {
            // An unknown option goes to the error stream together with the help text, and the exit
            // code is 11.
            var run = StandIn.Run("-x");

            Assert.Equal(11, run.ExitCode);
            Assert.Contains("Option 'x' is unknown.", run.Error);
            Assert.Contains("--noregistry", run.Error);
        }

        [Fact]
        public void InvalidDelayPrintsMessageAndUsageAndExits11()
        {
            // A delay of 700 is rejected; unlike an unknown option, its message and usage go to
            // standard output.
            var run = StandIn.Run("-d 700");

            Assert.Equal(11, run.ExitCode);
            Assert.Contains("Invalid delay value supplied: 700secs.", run.Output);
            Assert.Contains("--delay", run.Output);
        }

        [Fact]
        public void DelayPrintsStartLineBeforeAnalysis()
        {
            var run = StandIn.Run("-d 1 -n -c");

            // A delay of 1 reads "1sec.", and this line must come before any other output.
            Assert.StartsWith("INTEL-SA-00086 Detection Tool will start analysis in 1sec.", run.Output);
        }

        [Fact]
        public void ResolverLoadsOnlyEmbeddedAssemblies()
        {
            // The resolver returns only assemblies embedded in the app; for any other name it
            // returns null, leaving the load unresolved.
            FileExtractor.Init("DiscoveryTool.CLI", AppDomain.CurrentDomain);

            var commandLine = FileExtractor.AssemblyResolveEventHandler(null,
                new ResolveEventArgs("CommandLine, Version=2.9.1.0, Culture=neutral, PublicKeyToken=null"));
            Assert.Equal("CommandLine", commandLine.GetName().Name);
            Assert.Null(FileExtractor.AssemblyResolveEventHandler(null, new ResolveEventArgs("Missing, Version=1.0.0.0")));
        }
    }
}
