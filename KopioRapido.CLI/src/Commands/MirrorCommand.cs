/*
 * Runs a mirror operation. It checks that both paths were supplied, then forwards every shared
 * transfer option, tagged CopyOperationType.Mirror, to TransferCommandBase, and returns its
 * integer result as the exit code.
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
    /// Command for mirroring files from source to destination (deletes files in destination that don't exist in source).
    /// </summary>
    public class MirrorCommand : Command<MirrorCommand.MirrorSettings>
    {
        private readonly IServiceProvider _services;

        public MirrorCommand(IServiceProvider services)
        {
            _services = services;
        }

        public override int Execute(CommandContext context, MirrorSettings settings)
        {
            // Both paths are optional to the parser, so a missing one is reported here with exit
            // code 2 before anything touches the file system.
            if (settings.Source == null || settings.Destination == null)
            {
                AnsiConsole.MarkupLine("[red]Error: Both source and destination arguments are required.[/]");
                return 2;
            }

            var transferCommand = new TransferCommandBase(_services);
            // Execute is synchronous, so the async call is blocked on with
            // GetAwaiter().GetResult(), which surfaces the original exception. No cancellation
            // token is supplied. The arguments are positional and must stay in
            // ExecuteOperationAsync's parameter order; swapping two booleans would compile but
            // change behaviour.
            return transferCommand.ExecuteOperationAsync(
                settings.Source,
                settings.Destination,
                CopyOperationType.Mirror,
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
        /// Settings for mirror command.
        /// </summary>
        public class MirrorSettings : TransferCommandSettings
        {
        }
    }
}
