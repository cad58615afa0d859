/*
 * Resumes a previously recorded transfer by its ID. It builds a TransferCommandBase, applies the
 * optional state directory, and then resolves the resume and file-operation services from that
 * object's Services. The saved state is loaded and checked before ResumeCopyAsync runs it. The
 * exit code is 0 for a completed operation and 1 when the operation is missing or does not finish;
 * a missing ID argument gives 2.
 */
using System;
using System.Threading;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using KopioRapido.Services;
using KopioRapido.Plugins.Api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    public class ResumeSettings : CommandSettings
    {
        [CommandArgument(0, "[operation-id]")]
        [Description("Operation ID to resume (GUID)")]
        public string? OperationId { get; set; }

        [CommandOption("--state-dir")]
        [Description("Override default state directory for operations/logs")]
        public string? StateDir { get; set; }

        [CommandOption("--json")]
        [Description("Output results as JSON")]
        public bool Json { get; set; }
    }

    public class ResumeCommand : Command<ResumeSettings>
    {
        private readonly IServiceProvider _services;

        public ResumeCommand(IServiceProvider services)
        {
            _services = services;
        }

        public override int Execute(CommandContext context, ResumeSettings settings)
        {
            // Only null is rejected here; any other string, including a non-GUID, goes on to the
            // state lookup and fails there as "not found" if nothing matches.
            if (settings.OperationId == null)
            {
                AnsiConsole.MarkupLine("[red]Error: Operation ID argument is required.[/]");
                return 2;
            }

            var transferCommand = new TransferCommandBase(_services);
            // The state directory is applied before Services is read, so both services below are
            // resolved after the --state-dir override has been set.
            transferCommand.ConfigureStateDirectory(settings.StateDir);
            var commandServices = transferCommand.Services;
            var fileOperationService = commandServices.GetRequiredService<IFileOperationService>();
            var resumeService = commandServices.GetRequiredService<IResumeService>();

            // Load operation state to show info
            var operation = resumeService.LoadOperationStateAsync(settings.OperationId).GetAwaiter().GetResult();

            // An ID with no stored state gives exit code 1.
            if (operation == null)
            {
                AnsiConsole.MarkupLine($"[red]Operation {settings.OperationId} not found[/]");
                return 1;
            }

            // An already completed operation is not re-run and counts as success.
            if (operation.Status == Models.CopyStatus.Completed)
            {
                AnsiConsole.MarkupLine($"[yellow]Operation {settings.OperationId} is already completed[/]");
                return 0;
            }

            // The summary is skipped in JSON mode so that standard output carries only the JSON
            // result.
            if (!settings.Json)
            {
                AnsiConsole.MarkupLine($"[blue]Resuming {operation.OperationType} operation:[/]");
                AnsiConsole.MarkupLine($"  Source: {Markup.Escape(operation.SourcePath)}");
                AnsiConsole.MarkupLine($"  Destination: {Markup.Escape(operation.DestinationPath)}");
                AnsiConsole.MarkupLine($"  Progress: {operation.FilesTransferred}/{operation.TotalFiles} files");
                AnsiConsole.MarkupLine($"  Status: {operation.Status}");
                Console.WriteLine();
            }

            // No handler is attached to this Progress instance, so reported progress is never
            // shown.
            var progress = new Progress<Models.FileTransferProgress>();

            // The resume is keyed by the loaded operation's Id rather than by the raw argument
            // string.
            var result = fileOperationService.ResumeCopyAsync(
                operation.Id,
                progress,
                CancellationToken.None
            ).GetAwaiter().GetResult();

            if (settings.Json)
            {
                // The result is serialized with default options plus indentation, so property
                // names keep their C# casing, unlike ListCommand's camelCase JSON.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }
            else
            {
                AnsiConsole.MarkupLine(result.Status == Models.CopyStatus.Completed
                    ? "[green]Operation completed.[/]"
                    : "[red]Operation failed.[/]");
            }

            // Any status other than Completed, including partial progress, gives exit code 1.
            return result.Status == Models.CopyStatus.Completed ? 0 : 1;
        }
    }
}
