/*
 * Prints a shell-completion script for kp to standard output. Execute picks a generator from the
 * shell name, and each generator builds a script with StringBuilder from the same three static
 * word lists: top-level commands, plugin subcommands and option tokens. Editing those arrays
 * changes every generated script at once. Each script completes plugin subcommands after "plugin"
 * and otherwise offers commands and options, with a different rule per shell for when each set
 * applies.
 */
using System;
using System.Linq;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    /// <summary>
    /// Generates shell-completion scripts for bash, zsh, or PowerShell.
    ///
    /// Usage:
    ///   kp completion bash                          # print bash completion
    ///   kp completion zsh                           # print zsh completion
    ///   kp completion powershell                    # print PowerShell completion
    /// </summary>
    public class CompletionCommand : Command<CompletionSettings>
    {
        private readonly IServiceProvider _services;

        // All top-level commands
        private static readonly string[] Commands = new[]
        {
            "copy", "move", "sync", "mirror", "bidirectional-sync",
            "resume", "list", "benchmark", "completion",
            "remote-init", "remote", "remote-connect", "remote-disconnect",
            "remote-list", "remote-remove", "remote-status", "remote-stop",
            "remote-autostart", "remote-pending", "remote-allow", "remote-deny",
            "remote-revoke", "remote-permissions", "remote-passphrase",
            "remote-diagnostics", "remote-mkdir", "remote-delete", "remote-browse",
            "help", "plugin"
        };

        // Sub-commands of the plugin group
        private static readonly string[] PluginSubcommands = new[]
        {
            "add", "remove", "update", "list", "toggle", "status", "pin", "new", "dev"
        };

        // Option tokens accepted anywhere on the command line
        private static readonly string[] Options = new[]
        {
            "--analyze", "--autostart", "--buffer-size", "--color", "--compare",
            "--depth", "--exclude", "--export", "--extensions", "--fast",
            "--hidden", "--host", "--include", "--json", "--log-level",
            "--max-concurrent", "--max-size", "--min-size", "--no-compression",
            "--no-delta-sync", "--output", "--plain", "--port", "--recursive",
            "--registry", "--safe", "--scenario", "--secret", "--skip-junk",
            "--state-dir", "--strategy", "--verbose", "--verify", "--version",
            "--work-dir", "--yes", "--help", "-h", "-r", "-d", "-v", "-a",
            "-k", "-l", "--alias", "--passphrase", "--key", "--path"
        };

        public CompletionCommand(IServiceProvider services)
        {
            _services = services;
        }

        private static string Joined(params string[][] sets) =>
            string.Join(" ", sets.SelectMany(s => s));

        /// <summary>
        /// Exit codes: 2 when no shell argument was given, 1 for an unrecognised shell, 0 after the
        /// script has been printed.
        /// </summary>
        public override int Execute(CommandContext context, CompletionSettings settings)
        {
            if (settings.Shell == null)
            {
                AnsiConsole.MarkupLine("[red]Error: Shell type argument is required (bash, zsh, or powershell).[/]");
                return 2;
            }

            // The name is lower-cased first, so "Bash" and "BASH" both match; "pwsh" is accepted
            // as another name for PowerShell, and any other value maps to null, which the next
            // check reports.
            var output = settings.Shell.ToLowerInvariant() switch
            {
                "bash" => GenerateBashCompletion(),
                "zsh" => GenerateZshCompletion(),
                "powershell" or "pwsh" => GeneratePowerShellCompletion(),
                _ => null
            };

            if (output == null)
            {
                // The shell name comes from the user, so it is escaped; otherwise square brackets
                // in it would be parsed as Spectre markup and could make MarkupLine throw.
                AnsiConsole.MarkupLine($"[red]Unknown shell: {Markup.Escape(settings.Shell)}[/]");
                AnsiConsole.MarkupLine("Supported shells: bash, zsh, powershell");
                return 1;
            }

            // Plain Console output, not AnsiConsole markup, so the script's own brackets such as
            // [[ and ${...} are written verbatim and can be redirected to a file or evaluated.
            Console.WriteLine(output);
            return 0;
        }

        /// <summary>
        /// The bash function reads the current and previous words from COMP_WORDS, and compgen -W
        /// keeps only the words that start with the current one. For "kp plugin up&lt;TAB&gt;",
        /// prev is "plugin" and cur is "up", so the reply is "update".
        /// </summary>
        private static string GenerateBashCompletion()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# KopioRapido bash completion");
            sb.AppendLine("_kp() {");
            sb.AppendLine($"    local cmds=\"{string.Join(" ", Commands)}\"");
            sb.AppendLine($"    local plugin_subcmds=\"{string.Join(" ", PluginSubcommands)}\"");
            sb.AppendLine($"    local opts=\"{string.Join(" ", Options)}\"");
            sb.AppendLine("    local cur=\"${COMP_WORDS[COMP_CWORD]}\"");
            sb.AppendLine("    local prev=\"${COMP_WORDS[COMP_CWORD-1]}\"");
            sb.AppendLine("    if [[ \"${prev}\" == \"plugin\" ]]; then");
            sb.AppendLine("        COMPREPLY=( $(compgen -W \"${plugin_subcmds}\" -- \"${cur}\") )");
            sb.AppendLine("        return");
            sb.AppendLine("    fi");
            // Outside the plugin case, every position is offered both the commands and the
            // options.
            sb.AppendLine("    COMPREPLY=( $(compgen -W \"${cmds} ${opts}\" -- \"${cur}\") )");
            sb.AppendLine("}");
            sb.AppendLine("complete -F _kp kp");
            return sb.ToString();
        }

        /// <summary>
        /// In zsh, CURRENT == 2 means the first word after kp, which gets the command list. Later
        /// words get plugin subcommands if the first argument was "plugin", and options otherwise.
        /// </summary>
        private static string GenerateZshCompletion()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("#compdef kp");
            sb.AppendLine("# KopioRapido zsh completion");
            sb.AppendLine("_kp() {");
            sb.AppendLine("    local -a commands");
            sb.AppendLine($"    commands=({string.Join(" ", Commands)})");
            sb.AppendLine("    local -a plugin_subcmds");
            sb.AppendLine($"    plugin_subcmds=({string.Join(" ", PluginSubcommands)})");
            sb.AppendLine("    if (( CURRENT == 2 )); then");
            sb.AppendLine("        _describe 'command' commands");
            sb.AppendLine("    elif [[ \"${words[2]}\" == plugin ]]; then");
            sb.AppendLine("        _describe 'plugin command' plugin_subcmds");
            sb.AppendLine("    else");
            sb.AppendLine("        compadd -- \\");
            // Each option is wrapped in single quotes and joined with a backslash-newline, so
            // every option lands on its own continued line of the compadd call; "--analyze" and
            // "--autostart" become "'--analyze' \" followed by "'--autostart'".
            var opts = string.Join(" \\\n        ", Options.Select(o => $"'{o}'"));
            sb.AppendLine("        " + opts);
            sb.AppendLine("    fi");
            sb.AppendLine("}");
            // Autoloaded from fpath the file runs as _kp itself and completes; sourced, it
            // registers _kp for kp.
            sb.AppendLine("if [[ \"${funcstack[1]}\" == _kp ]]; then");
            sb.AppendLine("    _kp \"$@\"");
            sb.AppendLine("else");
            sb.AppendLine("    compdef _kp kp");
            sb.AppendLine("fi");
            return sb.ToString();
        }

        /// <summary>
        /// PowerShell's CommandElements includes kp itself as element 0. Plugin subcommands are
        /// offered only once a third element exists and element 1 is "plugin". With two or fewer
        /// elements, commands and options are offered; in every other case only options are.
        /// </summary>
        private static string GeneratePowerShellCompletion()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# KopioRapido PowerShell completion");
            sb.AppendLine("Register-ArgumentCompleter -Native -CommandName kp -ScriptBlock {");
            sb.AppendLine("    param($wordToComplete, $commandAst, $cursorPosition)");
            sb.AppendLine("    $cmds = @('" + string.Join("','", Commands) + "')");
            sb.AppendLine("    $opts = @('" + string.Join("','", Options) + "')");
            sb.AppendLine("    $pluginSub = @('" + string.Join("','", PluginSubcommands) + "')");
            sb.AppendLine("    $elements = $commandAst.CommandElements");
            sb.AppendLine("    if ($elements.Count -ge 3 -and $elements[1].Value -eq 'plugin') {");
            sb.AppendLine("        $candidates = $pluginSub");
            sb.AppendLine("    } elseif ($elements.Count -le 2) {");
            sb.AppendLine("        $candidates = $cmds + $opts");
            sb.AppendLine("    } else {");
            sb.AppendLine("        $candidates = $opts");
            sb.AppendLine("    }");
            // -like with a trailing * is a prefix match, and each surviving candidate becomes a
            // CompletionResult whose completion text, list text and tooltip are all the candidate
            // itself.
            sb.AppendLine("    $candidates | Where-Object { $_ -like \"$wordToComplete*\" } | ForEach-Object {");
            sb.AppendLine("        [System.Management.Automation.CompletionResult]::new($_, $_, 'ParameterValue', $_)");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
