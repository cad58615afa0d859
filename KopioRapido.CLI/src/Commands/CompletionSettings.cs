/*
 * Carries the optional shell-name argument; CompletionCommand reports the missing case itself with
 * exit code 2.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    public class CompletionSettings : CommandSettings
    {
        [CommandArgument(0, "[shell]")]
        [Description("Shell type: bash, zsh, or powershell")]
        public string? Shell { get; set; }
    }
}
