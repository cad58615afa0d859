/*
 * Runs a two-way folder sync. Missing paths give exit code 2; otherwise every option is passed to
 * the shared TransferCommandBase routine with the BiDirectionalSync operation type, and that
 * routine's result becomes the exit code.
 */
using KopioRapido.Models;
using KopioRapido.Core;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands;

public class BiDirectionalSyncCommand : Command<BiDirectionalSyncCommand.BiDirectionalSyncSettings>
{
    private readonly IServiceProvider _services;

    public BiDirectionalSyncCommand(IServiceProvider services)
    {
        _services = services;
    }

    public override int Execute(CommandContext context, BiDirectionalSyncSettings settings)
    {
        if (settings.Source == null || settings.Destination == null) { AnsiConsole.MarkupLine("[red]Error: Both path1 and path2 arguments are required.[/]"); return 2; }
        // Arguments are positional, so their order must match ExecuteOperationAsync's parameter
        // list; CancellationToken.None means the run cannot be cancelled from here.
        return new TransferCommandBase(_services).ExecuteOperationAsync(settings.Source, settings.Destination, CopyOperationType.BiDirectionalSync, settings.Analyze, settings.NoCompression, settings.NoDeltaSync, settings.Verify, settings.Safe, settings.Fast, settings.Strategy, settings.MaxConcurrent, settings.BufferSize, settings.Verbose, settings.Json, settings.Plain, settings.Color, settings.StateDir, settings.Export, settings.Include, settings.Exclude, settings.MinSize, settings.MaxSize, settings.Extensions, settings.SkipJunk, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Adds no options of its own; everything comes from TransferCommandSettings.
    /// </summary>
    public class BiDirectionalSyncSettings : TransferCommandSettings
    {
    }
}
