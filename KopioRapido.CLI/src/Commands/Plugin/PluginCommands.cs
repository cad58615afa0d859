/*
 * Defines the Spectre.Console.Cli settings and command classes behind the `kp plugin` command
 * group, plus a passthrough command that forwards arguments to a loaded plugin's own command
 * handler. Each settings class is filled by the parser from positional arguments and options, then
 * handed to the matching command's ExecuteAsync. Most commands take a PluginManager through their
 * constructor, pass it to PluginBaseCommand and read it back through the PluginManager member;
 * list and status also use PluginRegistryClient. Results are printed with AnsiConsole, and the
 * returned integer is the exit code: 0 for success, 1 for a failure, and 2 when the passthrough
 * command finds no handler.
 */
using System.ComponentModel;
using KopioRapido.Plugins.Api;
using KopioRapido.Plugins.Host;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands.Plugin;

/// <summary>
/// Angle brackets in "&lt;name&gt;" make the argument required for Spectre's parser; Version stays
/// null when --version is not given.
/// </summary>
public class PluginAddSettings : CommandSettings
{
    [CommandArgument(0, "<name>")]
    [Description("Plugin name (e.g., 'remote')")]
    public string Name { get; init; } = string.Empty;

    [CommandOption("--version")]
    [Description("Specific version to install (e.g., '1.0.0'). Defaults to latest.")]
    public string? Version { get; init; }
}

public class PluginRemoveSettings : CommandSettings
{
    [CommandArgument(0, "<name>")]
    [Description("Plugin name to remove")]
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// Square brackets in "[name]" make the argument optional, so Name is null when it is omitted.
/// </summary>
public class PluginUpdateSettings : CommandSettings
{
    [CommandArgument(0, "[name]")]
    [Description("Plugin name to update. Omit to update all plugins.")]
    public string? Name { get; init; }
}

public class PluginListSettings : CommandSettings
{
    [CommandOption("--registry")]
    [Description("Show registry plugins instead of installed plugins")]
    public bool ShowRegistry { get; init; }
}

/// <summary>
/// State is kept as raw text with no parsing here, and is null when the second argument is absent.
/// </summary>
public class PluginToggleSettings : CommandSettings
{
    [CommandArgument(0, "<name>")]
    [Description("Plugin name to toggle")]
    public string Name { get; init; } = string.Empty;

    [CommandArgument(1, "[state]")]
    [Description("Target state: on or off (default: flip the current state)")]
    public string? State { get; init; }
}

public class PluginStatusSettings : CommandSettings
{
    [CommandArgument(0, "[name]")]
    [Description("Plugin name. Omit to show all plugins.")]
    public string? Name { get; init; }
}

/// <summary>
/// Both positional arguments are required; Version is stored as given, without format checks.
/// </summary>
public class PluginPinSettings : CommandSettings
{
    [CommandArgument(0, "<name>")]
    [Description("Plugin name to pin")]
    public string Name { get; init; } = string.Empty;

    [CommandArgument(1, "<version>")]
    [Description("Version to pin to (e.g., '1.0.0')")]
    public string Version { get; init; } = string.Empty;
}

/// <summary>
/// When Output is null, PluginNewCommand creates the plugin folder under the current working
/// directory.
/// </summary>
public class PluginNewSettings : CommandSettings
{
    [CommandArgument(0, "<name>")]
    [Description("Plugin name (e.g., 'my-plugin')")]
    public string Name { get; init; } = string.Empty;

    [CommandOption("--output")]
    [Description("Output directory. Defaults to current directory.")]
    public string? Output { get; init; }
}

public class PluginDevSettings : CommandSettings
{
    [CommandArgument(0, "<name>")]
    [Description("Plugin name to develop")]
    public string Name { get; init; } = string.Empty;
}

/// <summary>
/// An empty settings class, so the bare group command accepts no arguments of its own.
/// </summary>
public class PluginCommandSettings : CommandSettings
{
}

public class PluginCommand : AsyncCommand<PluginCommandSettings>
{
    /// <summary>
    /// Prints a fixed usage listing and returns exit code 0 without touching PluginManager or the
    /// registry.
    /// </summary>
    public override Task<int> ExecuteAsync(CommandContext context, PluginCommandSettings settings)
    {
        // Show help when running `kp plugin` with no subcommand
        Console.WriteLine("Plugin management commands:");
        Console.WriteLine("  kp plugin add <name>[@version]  Install a plugin from registry");
        Console.WriteLine("  kp plugin remove <name>          Remove a plugin");
        Console.WriteLine("  kp plugin update [name]          Update plugins");
        Console.WriteLine("  kp plugin list [--registry]      List plugins");
        Console.WriteLine("  kp plugin toggle <name>          Enable/disable a plugin");
        Console.WriteLine("  kp plugin status [name]          Show plugin details");
        Console.WriteLine("  kp plugin pin <name> <version>   Pin a plugin to a version");
        Console.WriteLine("  kp plugin new <name>             Create plugin template");
        Console.WriteLine("  kp plugin dev <name>             Start plugin dev server");
        return Task.FromResult(0);
    }
}

public class PluginDevCommand : PluginBaseCommand<PluginDevSettings>
{
    private readonly ILogger<PluginDevCommand> _logger;

    public PluginDevCommand(PluginManager pluginManager, ILogger<PluginDevCommand> logger)
        : base(pluginManager)
    {
        _logger = logger;
    }

    /// <summary>
    /// Watches a plugin's folder under PluginsDirectory and asks PluginManager to reload the plugin
    /// after each change event, running until the process is stopped.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, PluginDevSettings settings)
    {
        if (string.IsNullOrEmpty(settings.Name))
        {
            AnsiConsole.MarkupLine("[red]Error: Plugin name is required.[/]");
            return 1;
        }

        var pluginPath = Path.Combine(PluginManager.PluginsDirectory, settings.Name);

        if (!Directory.Exists(pluginPath))
        {
            AnsiConsole.MarkupLine($"[red]Plugin directory not found: {pluginPath}[/]");
            AnsiConsole.MarkupLine($"  Run [bold]kp plugin add {settings.Name}[/] first, or [bold]kp plugin new {settings.Name}[/] to create a template.");
            return 1;
        }

        AnsiConsole.MarkupLine($"[blue]Starting dev server for plugin '{settings.Name}'...[/]");
        AnsiConsole.MarkupLine($"  Watching: {pluginPath}");
        AnsiConsole.MarkupLine("  Press [bold]Ctrl+C[/] to stop");
        AnsiConsole.MarkupLine("");

        // FileSystemWatcher does not include subdirectories by default, so only changes in the top
        // level of the plugin folder are seen. Only Changed is subscribed below, so Created,
        // Deleted and Renamed events have no handler.
        var watcher = new FileSystemWatcher(pluginPath)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName,
            EnableRaisingEvents = true
        };

        // Runs on a watcher callback thread for every Changed event. A single save can raise more
        // than one event, and each one triggers a separate ReloadPlugin call.
        watcher.Changed += async (s, e) =>
        {
            _logger.LogDebug("File changed: {FullPath}", e.FullPath);
            // e.Name is escaped because Spectre would otherwise read brackets in a file name as
            // markup.
            AnsiConsole.MarkupLine($"[yellow]File changed: {Markup.Escape(e.Name ?? string.Empty)}[/]");

            var result = PluginManager.ReloadPlugin(settings.Name);
            if (result.IsSuccess)
            {
                // Any status other than SilentReload is reported as a full reload.
                var method = result.Status == ReloadStatus.SilentReload ? "[green]Silent reload[/]" : "[green]Full reload[/]";
                AnsiConsole.MarkupLine($"  {method}");
            }
            else
            {
                AnsiConsole.MarkupLine($"[red]Reload failed: {Markup.Escape(result.ErrorMessage ?? string.Empty)}[/]");
            }
        };

        // A delay of -1 waits forever, which keeps the process and the watcher alive, so the
        // return below is not reached in normal operation.
        await Task.Delay(-1);
        return 0;
    }
}

public class PluginListCommand : PluginBaseCommand<PluginListSettings>
{
    private readonly ILogger<PluginListCommand> _logger;
    private readonly PluginRegistryClient _registryClient;

    public PluginListCommand(PluginManager pluginManager, ILogger<PluginListCommand> logger, PluginRegistryClient registryClient)
        : base(pluginManager)
    {
        _logger = logger;
        _registryClient = registryClient;
    }

    /// <summary>
    /// Shows either the remote registry or the locally installed plugins. Both paths return 0,
    /// including when the list is empty.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, PluginListSettings settings)
    {
        if (settings.ShowRegistry)
        {
            AnsiConsole.MarkupLine("[blue]Registry Plugins:[/]");

            var registry = await _registryClient.FetchRegistryAsync();
            if (!registry.Any())
            {
                AnsiConsole.MarkupLine("  No plugins in registry.");
                return 0;
            }

            var registryTable = new Table();
            registryTable.AddColumn("Name");
            registryTable.AddColumn("Version");
            registryTable.AddColumn("Description");
            registryTable.AddColumn("Type");

            // Each registry item is deconstructed into its name key and entry, giving one table
            // row per registry plugin.
            foreach (var (name, entry) in registry)
            {
                registryTable.AddRow(name, entry.Version, entry.Description, entry.Type);
            }

            AnsiConsole.Write(registryTable);
            return 0;
        }

        AnsiConsole.MarkupLine("[blue]Installed Plugins:[/]");
        var installed = PluginManager.GetInstalledPlugins();

        if (!installed.Any())
        {
            AnsiConsole.MarkupLine("  No plugins installed. Run [bold]kp plugin add name[/] to install.");
            return 0;
        }

        var table = new Table();
        table.AddColumn("Name");
        table.AddColumn("Version");
        table.AddColumn("Type");
        table.AddColumn("Status");
        table.AddColumn("Description");

        foreach (var plugin in installed)
        {
            // Loaded takes precedence over Enabled. For example, IsLoaded=true shows Loaded
            // whatever Enabled is; IsLoaded=false with Enabled=true shows Unloaded; both false
            // shows Disabled. The markup tags are rendered as colours because AddRow parses string
            // cells as markup.
            var status = plugin.IsLoaded ? "[green]Loaded[/]" : plugin.Enabled ? "[red]Unloaded[/]" : "[yellow]Disabled[/]";
            table.AddRow(plugin.Name, plugin.Version, plugin.Type, status, plugin.Description);
        }

        AnsiConsole.Write(table);
        return 0;
    }
}

public class PluginNewCommand : PluginBaseCommand<PluginNewSettings>
{
    private readonly ILogger<PluginNewCommand> _logger;

    public PluginNewCommand(PluginManager pluginManager, ILogger<PluginNewCommand> logger)
        : base(pluginManager)
    {
        _logger = logger;
    }

    /// <summary>
    /// Scaffolds a plugin project by copying three template files with their placeholders replaced,
    /// then copies any plugin API sources found beside the templates.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, PluginNewSettings settings)
    {
        if (string.IsNullOrEmpty(settings.Name))
        {
            AnsiConsole.MarkupLine("[red]Error: Plugin name is required.[/]");
            return 1;
        }

        // Example: Output null, current directory /work, name "my-plugin" gives /work/my-plugin.
        // Refusing an existing directory below means nothing in it is ever overwritten.
        var outputDir = Path.Combine(settings.Output ?? Directory.GetCurrentDirectory(), settings.Name);

        if (Directory.Exists(outputDir))
        {
            AnsiConsole.MarkupLine($"[red]Plugin directory already exists: {outputDir}[/]");
            return 1;
        }

        // Look for templates next to the executable
        var templateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
        // The fallback goes four directory levels above the application base directory, then into
        // plugins/templates. It is used only when no "templates" folder sits next to the
        // executable.
        if (!Directory.Exists(templateDir))
        {
            // Fallback: look relative to the executable's parent
            templateDir = Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "plugins", "templates"));
        }

        if (!Directory.Exists(templateDir))
        {
            AnsiConsole.MarkupLine("[red]Template directory not found. Please copy templates from plugins/templates/[/]");
            return 1;
        }

        // The API folder is located before the output directory is created. A null result just
        // skips the API copy further down.
        var apiDir = FindApiDir(templateDir);

        Directory.CreateDirectory(outputDir);

        // Only these three names are copied, and a missing template file is skipped silently
        // rather than treated as an error.
        foreach (var file in new[] { "plugin.json", "MyPlugin.cs", "PluginTemplate.csproj" })
        {
            var source = Path.Combine(templateDir, file);
            var dest = Path.Combine(outputDir, file);

            if (File.Exists(source))
            {
                var content = File.ReadAllText(source);
                // The replacements use distinct, case-sensitive tokens. For "my-plugin":
                // YourPluginName becomes "MyPlugin", your-plugin-name becomes "myplugin" (hyphens
                // dropped), and your-capability becomes "my-plugin".
                content = content.Replace("YourPluginName", ToPascalCase(settings.Name));
                content = content.Replace("your-plugin-name", settings.Name.Replace("-", ""));
                content = content.Replace("your-capability", settings.Name);
                File.WriteAllText(dest, content);
            }
        }

        if (apiDir != null)
        {
            var apiDest = Path.Combine(outputDir, "api");
            Directory.CreateDirectory(apiDest);

            // Only top-level .cs and .csproj files are copied. File.Copy without overwrite works
            // here because apiDest was just created inside a new directory.
            foreach (var file in Directory.GetFiles(apiDir, "*.cs", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(apiDir, "*.csproj", SearchOption.TopDirectoryOnly)))
            {
                File.Copy(file, Path.Combine(apiDest, Path.GetFileName(file)));
            }
        }

        AnsiConsole.MarkupLine($"[green]✓ Plugin template created at {outputDir}[/]");
        AnsiConsole.MarkupLine("");
        AnsiConsole.MarkupLine("[bold]Next steps:[/]");
        AnsiConsole.MarkupLine($"  1. Edit {settings.Name}.cs with your plugin logic");
        AnsiConsole.MarkupLine($"  2. Update plugin.json with your metadata");
        AnsiConsole.MarkupLine($"  3. Build: dotnet build {settings.Name}");
        AnsiConsole.MarkupLine($"  4. Install: kp plugin add {outputDir}");

        return 0;
    }

    /// <summary>
    /// A folder counts as the API folder only if it holds at least one top-level .cs file. The
    /// second check normalizes the path with GetFullPath, so it can differ from the first when
    /// templateDir ends with a separator.
    /// </summary>
    private static string? FindApiDir(string templateDir)
    {
        var candidate = Path.Combine(Path.GetDirectoryName(templateDir) ?? "", "api");
        if (Directory.Exists(candidate) && Directory.GetFiles(candidate, "*.cs").Length > 0)
            return candidate;

        var relative = Path.GetFullPath(Path.Combine(templateDir, "..", "api"));
        if (Directory.Exists(relative) && Directory.GetFiles(relative, "*.cs").Length > 0)
            return relative;

        return null;
    }

    /// <summary>
    /// Splits on '-', uppercases the first character of each part and keeps the rest unchanged. For
    /// example, "my-plugin" becomes "MyPlugin" and "abc" becomes "Abc".
    /// </summary>
    private static string ToPascalCase(string name)
    {
        var parts = name.Split('-');
        return string.Join("", parts.Select(p => char.ToUpper(p[0]) + p[1..]));
    }
}

/// <summary>
/// Runs a plugin-provided command by looking up a loaded plugin whose handler claims the invoked
/// command name, then passing it the raw arguments.
/// </summary>
public class PluginPassthroughCommand : AsyncCommand<PluginPassthroughCommand.Settings>
{
    private readonly IServiceProvider _services;

    /// <summary>
    /// Takes the service provider instead of PluginManager, so the manager is resolved only when
    /// the command actually runs.
    /// </summary>
    public PluginPassthroughCommand(IServiceProvider services)
    {
        _services = services;
    }

    public class Settings : CommandSettings
    {
        [CommandArgument(0, "[args...]")]
        public string[] Args { get; set; } = [];
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // The plugin's command name is the name of the invoked command
        var pluginName = context.Name;
        if (string.IsNullOrEmpty(pluginName))
        {
            AnsiConsole.MarkupLine("[red]Plugin command name unavailable.[/]");
            return 2;
        }

        var manager = _services.GetRequiredService<PluginManager>();
        // Each loaded item is passed to GetPlugin. Only results that implement
        // IPluginCommandHandler are kept, and the first one whose CommandPath matches the invoked
        // name, ignoring case, is used.
        var handler = manager.GetLoadedPlugins()
            .Select(path => manager.GetPlugin(path))
            .OfType<IPluginCommandHandler>()
            .FirstOrDefault(h => string.Equals(h.CommandPath, pluginName, StringComparison.OrdinalIgnoreCase));

        if (handler is null)
        {
            // The "not available" exit code 2 keeps this case separate from exit code 1, which is
            // used when a handler throws.
            AnsiConsole.MarkupLine($"[red]Plugin command '{pluginName}' is not available. See 'kp plugin list'.[/]");
            return 2;
        }

        try
        {
            // The handler's own return value becomes the exit code. CancellationToken.None means
            // the handler receives no cancellation signal through this token.
            return await handler.HandleAsync(settings.Args, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The exception message is escaped so that brackets in it are not parsed as Spectre
            // markup.
            AnsiConsole.MarkupLine($"[red]✗ {ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }
}

public class PluginPinCommand : PluginBaseCommand<PluginPinSettings>
{
    private readonly ILogger<PluginPinCommand> _logger;

    public PluginPinCommand(PluginManager pluginManager, ILogger<PluginPinCommand> logger)
        : base(pluginManager)
    {
        _logger = logger;
    }

    /// <summary>
    /// Records a pinned version in the installed plugin's plugin.json by reading the manifest,
    /// setting PinnedVersion and writing it back.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, PluginPinSettings settings)
    {
        if (string.IsNullOrEmpty(settings.Name))
        {
            AnsiConsole.MarkupLine("[red]Error: Plugin name is required.[/]");
            return 1;
        }

        // The name match is exact and case-sensitive, so "Remote" will not find a plugin installed
        // as "remote".
        var installed = PluginManager.GetInstalledPlugins().FirstOrDefault(p => p.Name == settings.Name);
        if (installed == null)
        {
            AnsiConsole.MarkupLine($"[red]Plugin '{settings.Name}' is not installed.[/]");
            return 1;
        }

        var pluginDir = installed.Path;
        var manifestPath = Path.Combine(pluginDir, "plugin.json");

        if (File.Exists(manifestPath))
        {
            var reader = new PluginManifestReader(_logger);
            var json = reader.ReadManifestJson(pluginDir);
            // Both a missing plugin.json and a manifest the reader returns as null fall through to
            // the same failure message below.
            if (json != null)
            {
                json.PinnedVersion = settings.Version;
                reader.WriteManifest(pluginDir, json);
                AnsiConsole.MarkupLine($"[green]✓ Plugin '{settings.Name}' pinned to version {settings.Version}[/]");
                AnsiConsole.MarkupLine($"  To unpin: [bold]kp plugin update {settings.Name}[/]");
                return 0;
            }
        }

        AnsiConsole.MarkupLine($"[red]✗ Failed to find plugin manifest for '{settings.Name}'.[/]");
        return 1;
    }
}

public class PluginRemoveCommand : PluginBaseCommand<PluginRemoveSettings>
{
    private readonly ILogger<PluginRemoveCommand> _logger;

    public PluginRemoveCommand(PluginManager pluginManager, ILogger<PluginRemoveCommand> logger)
        : base(pluginManager)
    {
        _logger = logger;
    }

    /// <summary>
    /// Delegates removal entirely to PluginManager.RemovePluginAsync and maps its IsSuccess flag to
    /// exit code 0 or 1.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, PluginRemoveSettings settings)
    {
        if (string.IsNullOrEmpty(settings.Name))
        {
            AnsiConsole.MarkupLine("[red]Error: Plugin name is required.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[blue]Removing plugin '{settings.Name}'...[/]");

        var result = await PluginManager.RemovePluginAsync(settings.Name);

        if (result.IsSuccess)
        {
            AnsiConsole.MarkupLine($"[green]✓ Plugin '{settings.Name}' removed successfully.[/]");
            return 0;
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]✗ Failed to remove plugin: {result.ErrorMessage}[/]");
            return 1;
        }
    }
}

public class PluginStatusCommand : PluginBaseCommand<PluginStatusSettings>
{
    private readonly ILogger<PluginStatusCommand> _logger;
    private readonly PluginRegistryClient _registryClient;

    public PluginStatusCommand(PluginManager pluginManager, ILogger<PluginStatusCommand> logger, PluginRegistryClient registryClient)
        : base(pluginManager)
    {
        _logger = logger;
        _registryClient = registryClient;
    }

    /// <summary>
    /// Without a name, prints every installed plugin and returns 0. With a name, prints that
    /// plugin's details plus its update state, or returns 1 if no installed plugin has that exact
    /// name.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, PluginStatusSettings settings)
    {
        var installed = PluginManager.GetInstalledPlugins();

        if (string.IsNullOrEmpty(settings.Name))
        {
            // With nothing installed the loop prints nothing, and the message below is shown
            // instead.
            foreach (var item in installed)
            {
                AnsiConsole.MarkupLine($"[bold]{item.Name}[/] v{item.Version}");
                AnsiConsole.MarkupLine($"  Type: {item.Type}");
                AnsiConsole.MarkupLine($"  Author: {item.Author}");
                AnsiConsole.MarkupLine($"  Enabled: {item.Enabled}");
                AnsiConsole.MarkupLine($"  Loaded: {item.IsLoaded}");
                AnsiConsole.MarkupLine($"  Path: {item.Path}");
                AnsiConsole.MarkupLine($"  Description: {item.Description}");
                AnsiConsole.MarkupLine("");
            }

            if (!installed.Any())
                AnsiConsole.MarkupLine("No plugins installed.");

            return 0;
        }

        var plugin = installed.FirstOrDefault(p => p.Name == settings.Name);
        if (plugin == null)
        {
            AnsiConsole.MarkupLine($"[red]Plugin '{settings.Name}' is not installed.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[bold]{plugin.Name}[/] v{plugin.Version}");
        AnsiConsole.MarkupLine($"  Type: {plugin.Type}");
        AnsiConsole.MarkupLine($"  Author: {plugin.Author}");
        AnsiConsole.MarkupLine($"  Enabled: {plugin.Enabled}");
        AnsiConsole.MarkupLine($"  Loaded: {plugin.IsLoaded}");
        AnsiConsole.MarkupLine($"  Path: {plugin.Path}");
        AnsiConsole.MarkupLine($"  Description: {plugin.Description}");

        // Checks updates for all plugins, then looks up only this one by name. If it has no entry
        // in the result, no update line is printed.
        var updates = await PluginManager.CheckAllUpdatesAsync();
        if (updates.TryGetValue(plugin.Name, out var update))
        {
            if (update.Status == UpdateStatus.Available)
            {
                AnsiConsole.MarkupLine($"[yellow]Update available: {update.AvailableVersion}[/]");
            }
            else if (update.Status == UpdateStatus.Pinned)
            {
                AnsiConsole.MarkupLine($"[blue]Pinned to version: {update.PinnedVersion}[/]");
            }
            else
            {
                AnsiConsole.MarkupLine("[green]Up to date[/]");
            }
        }

        return 0;
    }
}
