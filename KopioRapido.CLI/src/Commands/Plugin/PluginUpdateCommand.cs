/*
 * Updates either one named plugin or every plugin that has a newer version, printing progress in
 * colour. With no name, it asks PluginManager for the update status of all plugins and calls
 * UpdatePluginAsync for each one that has an update. With a name, it finds that plugin among those
 * installed and updates it from its installed version. Exit code 1 occurs only when a single
 * plugin is named.
 */
using KopioRapido.Plugins.Host;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands.Plugin;

/// <summary>
/// Update a plugin to the latest version, or all plugins.
/// 
/// kp plugin update              (all)
/// kp plugin update ipfs        (single)
/// </summary>
public class PluginUpdateCommand : PluginBaseCommand<PluginUpdateSettings>
{
    private readonly ILogger<PluginUpdateCommand> _logger;

    public PluginUpdateCommand(
        PluginManager pluginManager,
        ILogger<PluginUpdateCommand> logger) : base(pluginManager)
    {
        _logger = logger;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, PluginUpdateSettings settings)
    {
        var installedPlugins = PluginManager.GetInstalledPlugins();

        // A null or empty name selects the path that updates everything.
        if (string.IsNullOrEmpty(settings.Name))
        {
            // Update all plugins
            AnsiConsole.MarkupLine("[blue]Checking for plugin updates...[/]");

            var updates = await PluginManager.CheckAllUpdatesAsync();
            // If no entry reports Available, nothing is changed and the command ends with
            // success.
            if (!updates.Any(u => u.Value.Status == UpdateStatus.Available))
            {
                AnsiConsole.MarkupLine("[green]✓ All plugins are up to date.[/]");
                return 0;
            }

            foreach (var (name, result) in updates)
            {
                // Entries with any other status are skipped without output.
                if (result.Status == UpdateStatus.Available)
                {
                    AnsiConsole.MarkupLine($"[blue]Updating plugin '{name}' {result.CurrentVersion} -> {result.AvailableVersion}...[/]");
                    var plugin = installedPlugins.FirstOrDefault(p => p.Name == name);
                    // A name returned by the check but absent from the installed list gets only
                    // its "Updating" line, with no result message.
                    if (plugin != null)
                    {
                        // The version passed in comes from the update check, not from the
                        // installed record.
                        var registryResult = await PluginManager.UpdatePluginAsync(name, result.CurrentVersion!);
                        if (registryResult.IsSuccess)
                        {
                            AnsiConsole.MarkupLine($"[green]✓ Plugin '{name}' updated to v{registryResult.ToVersion}[/]");
                        }
                        else
                        {
                            AnsiConsole.MarkupLine($"[red]✗ Failed to update plugin '{name}': {registryResult.ErrorMessage}[/]");
                        }
                    }
                }
            }
            // Returns 0 even when some updates failed; failures show only as red lines.
            return 0;
        }

        // Update single plugin
        var installedPlugin = installedPlugins.FirstOrDefault(p => p.Name == settings.Name);
        if (installedPlugin == null)
        {
            AnsiConsole.MarkupLine($"[red]Plugin '{settings.Name}' is not installed.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[blue]Updating plugin '{settings.Name}' {installedPlugin.Version} -> latest...[/]");
        
        var updateResult = await PluginManager.UpdatePluginAsync(settings.Name, installedPlugin.Version);
        // IsSuccess is tested before IsUpToDate, so a result that is neither gives the failure
        // message and exit code 1.
        if (updateResult.IsSuccess)
        {
            AnsiConsole.MarkupLine($"[green]✓ Plugin '{settings.Name}' updated to v{updateResult.ToVersion}[/]");
            return 0;
        }
        else if (updateResult.IsUpToDate)
        {
            AnsiConsole.MarkupLine($"[green]✓ Plugin '{settings.Name}' is already up to date.[/]");
            return 0;
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]✗ Failed to update plugin: {updateResult.ErrorMessage}[/]");
            return 1;
        }
    }
}
