/*
 * Declares a JSON switch and a state-directory override for listing; ListCommand binds its own
 * nested ListCommand.ListSettings instead of this class.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    /// <summary>
    /// Settings for list command.
    /// </summary>
    public class ListSettings : CommandSettings
    {
        [CommandOption("--json")]
        [Description("Output results as JSON")]
        public bool Json { get; set; }

        [CommandOption("--state-dir")]
        [Description("Override default state directory for operations/logs")]
        public string? StateDir { get; set; }
    }
}
