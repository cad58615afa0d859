/*
 * Turns an installed plugin on or off from the command line, returning 0 on success and 1 on any
 * error. It checks the name, finds the plugin among those PluginManager reports as installed,
 * works out the wanted state, then hands the change to TogglePluginAsync and prints a coloured
 * result.
 */
using KopioRapido.Plugins.Host;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands.Plugin;

/// <summary>
/// Toggle a plugin on or off.
/// Without a state the current state is flipped.
/// </summary>
public class PluginToggleCommand : PluginBaseCommand<PluginToggleSettings>
{
    private readonly ILogger<PluginToggleCommand> _logger;

    public PluginToggleCommand(
        PluginManager pluginManager,
        ILogger<PluginToggleCommand> logger) : base(pluginManager)
    {
        _logger = logger;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, PluginToggleSettings settings)
    {
        // An empty or null name stops here, before the manager is queried.
        if (string.IsNullOrEmpty(settings.Name))
        {
            AnsiConsole.MarkupLine("[red]Error: Plugin name is required.[/]");
            return 1;
        }

        var installedPlugins = PluginManager.GetInstalledPlugins();
        // The match is exact and case-sensitive, so a differently cased name is reported as not
        // installed.
        var plugin = installedPlugins.FirstOrDefault(p => p.Name == settings.Name);

        if (plugin == null)
        {
            AnsiConsole.MarkupLine($"[red]Plugin '{settings.Name}' is not installed. Run [bold]kp plugin add {settings.Name}[/] to install.[/]");
            return 1;
        }

        // Parse desired state
        bool? newState = settings.State?.ToLowerInvariant() switch
        {
            "on"  => true,
            "off" => false,
            null  => !plugin.Enabled, // toggle
            _      => null
        };

        // The state is lower-cased before matching, so "ON" enables. Omitting it flips the current
        // Enabled value, and any other word, such as "yes", maps to null and ends here.
        if (!newState.HasValue)
        {
            AnsiConsole.MarkupLine($"[red]Invalid state '{settings.State}' — use 'on' or 'off'.[/]");
            return 1;
        }

        var result = await PluginManager.TogglePluginAsync(settings.Name, newState.Value);

        if (result.IsSuccess)
        {
            var stateLabel = newState.Value ? "[green]Enabled[/]" : "[yellow]Disabled[/]";
            AnsiConsole.MarkupLine($"[green]✓ Plugin '{settings.Name}' {stateLabel} successfully.[/]");
            return 0;
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]✗ Failed to toggle plugin: {result.ErrorMessage}[/]");
            return 1;
        }
    }
}
