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
    /// Command for synchronizing files between source and destination.
    /// </summary>
    public class SyncCommand : Command<SyncCommand.SyncSettings>
    {
        private readonly IServiceProvider _services;

        public SyncCommand(IServiceProvider services)
        {
            _services = services;
        }

        public override int Execute(CommandContext context, SyncSettings settings)
        {
            // A missing source or destination returns exit code 2, the same usage check as in
            // copy, move and mirror.
            if (settings.Source == null || settings.Destination == null)
            {
                AnsiConsole.MarkupLine("[red]Error: Both source and destination arguments are required.[/]");
                return 2;
            }

            // The sync operation runs synchronously through the shared base. The same argument
            // order is used by every transfer command.
            var transferCommand = new TransferCommandBase(_services);
            return transferCommand.ExecuteOperationAsync(
                settings.Source,
                settings.Destination,
                CopyOperationType.Sync,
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
        /// Settings for sync command.
        /// </summary>
        public class SyncSettings : TransferCommandSettings
        {
        }
    }
}
