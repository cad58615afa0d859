/*
 * Installs a plugin by name, and optionally at a given version, through the injected
 * PluginManager. It prints the installed name, version and install path, with an extra setup hint
 * for the plugin named "remote". A missing name or a failed install prints an error and returns
 * exit code 1, and install failures are also logged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using Spectre.Console.Cli;
using KopioRapido.Plugins.Host;

namespace KopioRapido.CLI.Commands.Plugin
{
    public class PluginAddCommand : PluginBaseCommand<PluginAddSettings>
    {
        private readonly ILogger<PluginAddCommand> _logger;

        public PluginAddCommand(PluginManager pluginManager, ILogger<PluginAddCommand> logger)
            : base(pluginManager)
        {
            _logger = logger;
        }

        public override async Task<int> ExecuteAsync(CommandContext context, PluginAddSettings settings)
        {
            // Both null and empty names are rejected here with exit code 1, before any install is
            // attempted.
            if (string.IsNullOrEmpty(settings.Name))
            {
                AnsiConsole.MarkupLine("[red]Error: Plugin name is required.[/]");
                return 1;
            }

            AnsiConsole.MarkupLine($"[blue]Installing plugin '{settings.Name}'...[/]");

            var result = await PluginManager.InstallPluginAsync(settings.Name, settings.Version);

            if (result.IsSuccess)
            {
                AnsiConsole.MarkupLine($"[green]✓ Plugin '{result.PluginName}' v{result.Version} installed successfully.[/]");
                // A null PluginName is replaced by an empty string, and combining with an empty
                // string yields the plugins directory itself.
                var path = System.IO.Path.Combine(PluginManager.PluginsDirectory, result.PluginName ?? string.Empty);
                AnsiConsole.MarkupLine($"  Path: {path}");

                // Only an exact, case-sensitive match on "remote" prints the remote-init hint.
                if (result.PluginName == "remote")
                {
                    AnsiConsole.MarkupLine("\n[yellow]Note:[/] To use the remote plugin, run [bold]kp remote-init[/] to start the bridge daemon.");
                }

                return 0;
            }
            else
            {
                // The error text is escaped because brackets in it would otherwise be read as
                // Spectre markup; a null message prints as empty.
                AnsiConsole.MarkupLine($"[red]✗ Failed to install plugin: {Markup.Escape(result.ErrorMessage ?? string.Empty)}[/]");
                _logger.LogError("Plugin install failed: {ErrorMessage}", result.ErrorMessage);
                return 1;
            }
        }
    }
}
