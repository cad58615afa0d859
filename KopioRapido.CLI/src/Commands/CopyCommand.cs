/*
 * Runs a copy. It checks that both paths were supplied, then passes every shared transfer option,
 * tagged CopyOperationType.Copy, to TransferCommandBase, and that call's integer result becomes
 * the process exit code.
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
    /// Command for copying files and folders.
    /// </summary>
    public class CopyCommand : Command<CopyCommand.CopySettings>
    {
        private readonly IServiceProvider _services;

        public CopyCommand(IServiceProvider services)
        {
            _services = services;
        }

        public override int Execute(CommandContext context, CopySettings settings)
        {
            // Both paths are optional to the parser, so a missing one is caught here and reported
            // with exit code 2 before any transfer object is built.
            if (settings.Source == null || settings.Destination == null)
            {
                AnsiConsole.MarkupLine("[red]Error: Both source and destination arguments are required.[/]");
                return 2;
            }

            var transferCommand = new TransferCommandBase(_services);
            // Execute is synchronous, so the async operation is blocked on with
            // GetAwaiter().GetResult(), which rethrows the original exception rather than an
            // AggregateException. CancellationToken.None means nothing in this path can cancel the
            // transfer. The arguments are positional, so their order must match the
            // ExecuteOperationAsync parameter list exactly.
            return transferCommand.ExecuteOperationAsync(
                settings.Source,
                settings.Destination,
                CopyOperationType.Copy,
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
        /// Settings for copy command.
        /// </summary>
        public class CopySettings : TransferCommandSettings
        {
        }
    }
}
