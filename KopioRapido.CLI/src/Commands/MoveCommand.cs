/*
 * Runs a move. It checks that both paths were supplied, then forwards every shared transfer
 * option, tagged CopyOperationType.Move, to TransferCommandBase, whose integer result becomes the
 * process exit code.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using KopioRapido.Models;
using KopioRapido.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    /// <summary>
    /// Command for moving files and folders.
    /// </summary>
    public class MoveCommand : Command<MoveCommand.MoveSettings>
    {
        private readonly IServiceProvider _services;

        public MoveCommand(IServiceProvider services)
        {
            _services = services;
        }

        public override int Execute(CommandContext context, MoveSettings settings)
        {
            // Both paths are optional to the parser, so their absence is caught here and reported
            // with exit code 2 before any work starts.
            if (settings.Source == null || settings.Destination == null)
            {
                AnsiConsole.MarkupLine("[red]Error: Both source and destination arguments are required.[/]");
                return 2;
            }

            var transferCommand = new TransferCommandBase(_services);
            // The async operation is blocked on with GetAwaiter().GetResult() because Execute is
            // synchronous, and no cancellation token is passed. The positional arguments must
            // match ExecuteOperationAsync's parameter order, since several adjacent booleans would
            // compile in the wrong order.
            return transferCommand.ExecuteOperationAsync(
                settings.Source,
                settings.Destination,
                CopyOperationType.Move,
                settings.Analyze,
                settings.NoCompression,
                settings.NoDeltaSync,
                settings.Verify,
                settings.Safe,
                settings.Fast,
                settings.Strategy,
                settings.MaxConcurrent,
                settings.BufferSize,
                settings.Verbose,
                settings.Json,
                settings.Plain,
                settings.Color,
                settings.StateDir,
                settings.Export,
                settings.Include,
                settings.Exclude,
                settings.MinSize,
                settings.MaxSize,
                settings.Extensions,
                settings.SkipJunk,
                CancellationToken.None
            ).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Settings for move command.
        /// </summary>
        public class MoveSettings : TransferCommandSettings
        {
        }
    }
}
