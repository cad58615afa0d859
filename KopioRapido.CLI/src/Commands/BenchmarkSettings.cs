/*
 * Holds the options a benchmark command reads: a JSON output switch, a native-versus-managed
 * comparison switch, a scenario chosen from the BenchmarkScenario enum, and a directory for
 * temporary files.
 */
using System.ComponentModel;
using KopioRapido.Core.Services;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    public class BenchmarkSettings : CommandSettings
    {
        [CommandOption("--json")]
        [Description("Output results as JSON")]
        public bool Json { get; set; }

        [CommandOption("--compare")]
        [Description("Run comparison between native and managed implementations")]
        public bool Compare { get; set; }

        [CommandOption("--scenario")]
        [Description("Specific benchmark scenario to run")]
        public BenchmarkScenario Scenario { get; set; }

        /// <summary>
        /// When --work-dir is omitted this is an empty string rather than null, so consumers test
        /// for empty to detect "not given".
        /// </summary>
        [CommandOption("--work-dir")]
        [Description("Directory to use for temporary benchmark files")]
        public string WorkDir { get; set; } = string.Empty;
    }
}
