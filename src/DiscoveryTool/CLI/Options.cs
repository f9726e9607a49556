/*
 * Declares the command-line switches that the CommandLine library parses into an Options instance.
 * Program stores the parse result back on the same instance so GetUsage can build help and error
 * text from it, which means GetUsage is only meaningful after that assignment.
 */
using CommandLine;
using CommandLine.Text;

namespace DiscoveryTool.CLI
{
    internal class Options
    {
        [Option('n', "noregistry",
            HelpText = "Prevent writing to registry. By default data is saved to registry.")]
        public bool DontWriteRegistry { get; set; }

        [Option('c', "noconsole", HelpText = "Prevent output to console.")]
        public bool Noconsole { get; set; }

        [Option('f', "writefile", HelpText = "Specify if the output should be written to an xml file.")]
        public bool WriteFile { get; set; }

        /// <summary>
        /// The default ".\\" acts as a marker: Program replaces any value containing ".\\" with the
        /// current directory.
        /// </summary>
        [Option('p', "filepath",
             HelpText =
                 "Optional directory where to save the xml output file, must be used with -f option. Default is current directory.")]
        public string FilePath { get; set; } = ".\\";

        /// <summary>
        /// Program accepts 0 as no wait, sleeps for 1 to 600, and exits with usage for anything
        /// outside 0 to 600.
        /// </summary>
        [Option('d', "delay",
             HelpText =
                 "Optional delay in seconds before system is analyzed. Default is 8 secs. Valid range [0..600] secs.")]
        public int DelayInSecs { get; set; }

        /// <summary>
        /// Set by Program from the parse; GetUsage builds its text from it.
        /// </summary>
        public ParserResult<Options> ParseResult { get; set; }

        public string GetUsage()
        {
            // DefaultParsingErrorsHandler adds the parse errors to the generated help text, and
            // the example selector leaves usage examples unchanged.
            return HelpText.AutoBuild(ParseResult, (HelpText current) => HelpText.DefaultParsingErrorsHandler(ParseResult, current), example => example, false);
        }
    }
}
