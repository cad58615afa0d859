/*
 * The shared run behind copy, move, sync, mirror and bidirectional-sync. It builds the filter,
 * sends paths with a plugin transport scheme to SchemeTransferService, and runs local transfers
 * through ICopyEngine with the strategy the user named or ITransferIntelligenceEngine chose. With
 * --analyze it only prints the plan. Exit codes: 0 completed, 1 failed or refused, 2 usage error.
 */
using System.Text.Json;
using KopioRapido.CLI.Output;
using KopioRapido.CLI.Services;
using KopioRapido.Core;
using KopioRapido.Core.Models;
using KopioRapido.Models;
using KopioRapido.Services;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace KopioRapido.CLI.Commands;

/// <summary>
/// Holds two providers: _rootServices for plugin transports, path analysis and telemetry, and
/// Services, which ConfigureStateDirectory may replace for one local run and which
/// ExecuteOperationAsync disposes at its end when it was replaced.
/// </summary>
public class TransferCommandBase
{
    /// <summary>
    /// Indented output shared by the operation result, the scheme transfer result and the plan, all
    /// written to standard output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The provider the program started with. Plugins registered their transports and the
    /// telemetry counts live there, whatever state directory a command picks.
    /// </summary>
    private readonly IServiceProvider _rootServices;

    /// <summary>
    /// Both fields start as the same provider, so until a state directory is configured the finally
    /// block in ExecuteOperationAsync has nothing to dispose.
    /// </summary>
    public TransferCommandBase(IServiceProvider services)
    {
        _rootServices = services;
        Services = services;
    }

    /// <summary>
    /// The services an operation uses: those of the state directory given to
    /// ConfigureStateDirectory, else the ones passed in.
    /// </summary>
    public IServiceProvider Services { get; private set; }

    public void ConfigureStateDirectory(string? stateDir)
    {
        // A null or empty value keeps the current provider, so the run uses the program's default
        // state.
        if (string.IsNullOrEmpty(stateDir)) return;
        // "--json" anywhere on the command line turns on JSON mode, as it does for the program's
        // own services.
        Services = ServiceConfiguration.ConfigureServices(Path.GetFullPath(stateDir), Environment.GetCommandLineArgs().Contains("--json"));
    }

    /// <summary>
    /// Checks usage first (exit 2), then builds the filter and routes by path: a plugin scheme on
    /// either side goes to ExecuteSchemeTransfer without touching the state directory, while a
    /// local run picks and tunes a strategy, then either prints the plan or copies, exports,
    /// records telemetry and reports. Only a Completed operation yields 0.
    /// </summary>
    public async Task<int> ExecuteOperationAsync(
        string source, string destination, CopyOperationType operationType, bool analyze,
        bool noCompression, bool noDeltaSync, bool verify, bool safe, bool fast,
        string? strategy, int? maxConcurrent, int? bufferSizeKB,
        bool verbose, bool json, bool plain, bool color, string? stateDir, string? export,
        string[]? include, string[]? exclude, long? minSize, long? maxSize, string? extensions, bool? skipJunk,
        CancellationToken cancellationToken)
    {
        // Built before any check, so even usage errors follow the JSON, plain and colour settings.
        var console = CreateConsole(json, plain, color);
        // Plain mode writes OK and ERROR in place of the check and cross symbols.
        string Mark(bool ok) => plain ? (ok ? "OK" : "ERROR") : (ok ? "✓" : "✗");

        // StrategyFor gives null both for no value and for an unknown one, so the null test on
        // strategy tells the two apart; the match is case-insensitive, so 'Moderate' passes.
        if (strategy != null && StrategyFor(strategy) == null)
        {
            console.MarkupLine($"[red]{Mark(false)} Unknown strategy '{Markup.Escape(strategy)}'. Use sequential, conservative, moderate or aggressive.[/]");
            return 2;
        }
        // The test is case-insensitive, so report.JSON passes; a name with no extension yields an
        // empty extension and is refused with exit 2.
        if (export != null && Path.GetExtension(export).ToLowerInvariant() is not (".json" or ".csv"))
        {
            console.MarkupLine($"[red]{Mark(false)} Unsupported export file extension '{Markup.Escape(Path.GetExtension(export))}'. Use .json or .csv.[/]");
            return 2;
        }

        // Empty include or exclude arrays become null so the filter treats them as not given; junk
        // files are skipped unless skipJunk was given as false.
        var filter = new TransferFilter
        {
            IncludePatterns = include is { Length: > 0 } ? include : null,
            ExcludePatterns = exclude is { Length: > 0 } ? exclude : null,
            MinSizeBytes = minSize,
            MaxSizeBytes = maxSize,
            Extensions = extensions,
            SkipJunkFiles = skipJunk ?? true
        };

        // Resolved from the root provider because plugins registered their transports there.
        var paths = _rootServices.GetRequiredService<OperationPathAnalyzer>().Analyze(source, destination);
        if (paths.IsUnknownAlias)
        {
            // The alias comes from the source when it has no recognised scheme and at least two
            // characters before its first colon, which keeps a drive prefix such as C: out;
            // otherwise from the destination. Example: source nas:photos gives nas.
            var alias = paths.SourceScheme == null && source.IndexOf(':') > 1 ? source[..source.IndexOf(':')] : destination[..destination.IndexOf(':')];
            console.MarkupLine($"[red]{Mark(false)} Unknown alias '{Markup.Escape(alias)}:' — no installed plugin provides that transport. See 'kp plugin list'.[/]");
            return 1;
        }
        // Scheme transfers skip the local existence check below and never use stateDir.
        if (paths.IsSchemeRemote)
            return ExecuteSchemeTransfer(paths, operationType, filter, analyze, verbose, json, console, Mark);

        // A missing local source is a failure, exit 1, not a usage error.
        if (!File.Exists(source) && !Directory.Exists(source))
        {
            console.MarkupLine($"[red]{Mark(false)} Source path does not exist: {Markup.Escape(source)}[/]");
            return 1;
        }

        // Configured only on the local path and just before the try, so the finally block disposes
        // any provider it creates.
        ConfigureStateDirectory(stateDir);
        try
        {
            var intelligence = Services.GetRequiredService<ITransferIntelligenceEngine>();
            // The engine profiles both sides and the files and proposes a strategy; the file
            // profile also sizes the progress bar.
            var (sourceProfile, destinationProfile, fileProfile, chosen) = await intelligence.AnalyzeAndSelectStrategyAsync(source, destination, cancellationToken);
            // A named strategy replaces the proposal; without one the proposal stands.
            chosen = StrategyFor(strategy) ?? chosen;
            // Clamped to at least one file at a time: 0 or below becomes 1.
            if (maxConcurrent.HasValue) chosen.MaxConcurrentFiles = Math.Max(1, maxConcurrent.Value);
            // Clamped to at least 4 KB: a value of 1 becomes 4.
            if (bufferSizeKB.HasValue) chosen.BufferSizeKB = Math.Max(4, bufferSizeKB.Value);
            // The order of these steps settles conflicts: safe adds three retries and
            // verification, fast then sets retries to 1 and turns verification off, and verify
            // turns it back on. With all three set: MaxRetries 1, verification on.
            if (safe) { chosen.MaxRetries += 3; chosen.VerifyAfterCopy = true; }
            if (fast) { chosen.MaxRetries = 1; chosen.VerifyAfterCopy = false; }
            if (verify) chosen.VerifyAfterCopy = true;
            // These two only switch features off; they never turn on what the strategy left off.
            if (noCompression) chosen.UseCompression = false;
            if (noDeltaSync) chosen.UseDeltaSync = false;

            // Not printed in JSON mode; WriteLine rather than MarkupLine keeps brackets in paths
            // from being read as markup.
            if (!json) console.WriteLine(intelligence.GenerateUserFriendlyMessage(sourceProfile, destinationProfile, fileProfile, chosen));

            // With analyze nothing is copied, logged, exported or recorded; the plan step returns
            // 0.
            if (analyze)
                return await ShowPlanAsync(source, destination, operationType, filter, chosen, verbose, json, console);

            var logging = Services.GetRequiredService<ILoggingService>();
            // Log lines reach the console only in verbose runs outside JSON mode.
            logging.SetConsoleLoggingEnabled(verbose && !json);
            // The analyzer's total source bytes size the progress bar; the engine may copy fewer.
            var operation = await RunAsync(source, destination, operationType, filter, chosen, fileProfile.TotalBytes, verbose, json, plain, console, cancellationToken);

            if (export != null)
            {
                // Written from the current provider before telemetry and output, whatever the
                // operation status.
                await Services.GetRequiredService<PerformanceReportExporter>().ExportToFileAsync(operation, export);
                console.MarkupLine($"Report written to {Markup.Escape(Path.GetFullPath(export))}");
            }

            // Counted on the root provider, so counts gather in one place whatever state directory
            // was used; failed and cancelled runs are counted too, with the bytes they did move.
            _rootServices.GetRequiredService<ITelemetryService>()
                .RecordTransfer(operationType.ToString().ToLowerInvariant(), "local", operation.BytesTransferred, operation.FilesTransferred);

            // Console.WriteLine goes to standard output, while console writes to standard error in
            // JSON mode.
            if (json)
                Console.WriteLine(JsonSerializer.Serialize(operation, JsonOptions));
            else
                PrintSummary(operation, console, Mark);
            // Cancelled and Failed both map to 1.
            return operation.Status == CopyStatus.Completed ? 0 : 1;
        }
        finally
        {
            // Only a provider built by ConfigureStateDirectory is disposed; the root one belongs
            // to the program.
            if (!ReferenceEquals(Services, _rootServices) && Services is IAsyncDisposable disposable)
                await disposable.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs synchronously through SchemeTransferService from the root provider and maps its Success
    /// to 0 or 1.
    /// </summary>
    private int ExecuteSchemeTransfer(RemoteOperationAnalysis paths, CopyOperationType operationType, TransferFilter filter,
        bool analyze, bool verbose, bool json, IAnsiConsole console, Func<bool, string> mark)
    {
        // The source's scheme is used when both sides carry one; it labels telemetry and messages.
        var scheme = paths.SourceScheme ?? paths.DestScheme!;
        // Progress lines from the service are printed in verbose runs and always when analyzing.
        var result = _rootServices.GetRequiredService<SchemeTransferService>().Execute(paths, operationType, filter, analyze,
            line => { if (verbose || analyze) console.WriteLine(line); });
        // An analysis moves nothing, so it is not counted.
        if (!analyze)
        {
            _rootServices.GetRequiredService<ITelemetryService>()
                .RecordTransfer(operationType.ToString().ToLowerInvariant(), scheme, result.BytesTransferred, result.FilesCopied);
        }

        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(result, JsonOptions));
        }
        else
        {
            // With analyze the first count is what would be copied; the other counts come from the
            // same result.
            console.MarkupLine($"{(analyze ? "Would copy" : "Files copied")}: {result.FilesCopied}, skipped: {result.FilesSkipped}, deleted: {result.FilesDeleted}, bytes: {result.BytesTransferred:N0} ({result.DurationMs} ms)");
            console.MarkupLine(result.Success
                ? $"[green]{mark(true)} {operationType} through {Markup.Escape(scheme)}: completed[/]"
                : $"[red]{mark(false)} {operationType} through {Markup.Escape(scheme)} failed: {Markup.Escape(result.Error ?? "unknown error")}[/]");
        }
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// Builds the plan a run would follow without changing any file and prints it, or prints
    /// strategy and plan as one JSON object; always returns 0.
    /// </summary>
    private async Task<int> ShowPlanAsync(string source, string destination, CopyOperationType operationType, TransferFilter filter,
        TransferStrategy strategy, bool verbose, bool json, IAnsiConsole console)
    {
        SyncPlan plan;
        if (File.Exists(source))
        {
            // Same target rule as the engine: into an existing folder the file keeps its name
            // (a.txt into folder out gives out/a.txt), else the destination is the target file
            // path.
            var target = Directory.Exists(destination) ? Path.Combine(destination, Path.GetFileName(source)) : destination;
            plan = FileComparisonHelper.BuildSingleFilePlan(source, target, operationType, filter);
        }
        else
        {
            // A folder source is compared tree against tree with the filter, then planned by
            // operation type.
            var comparer = Services.GetRequiredService<IFileComparisonHelper>();
            var comparison = await comparer.CompareDirectoriesAsync(source, destination, filter);
            plan = comparer.BuildSyncPlan(source, destination, comparison, operationType);
        }

        if (json)
        {
            // Strategy and plan go out as one object with Strategy and Plan properties.
            Console.WriteLine(JsonSerializer.Serialize(new { Strategy = strategy, Plan = plan }, JsonOptions));
            return 0;
        }

        console.MarkupLine($"[blue]Plan ({operationType}, nothing changed):[/]");
        // Copy-back files join the count and their bytes are part of BytesToCopy: 3 to copy and 2
        // back prints 5 file(s) followed by (2 back to the source).
        console.WriteLine($"  Would copy:   {plan.FilesToCopy.Count + plan.FilesToCopyBack.Count} file(s), {EdgeCaseHelper.FormatAvailableSpace(plan.BytesToCopy)}"
            + (plan.FilesToCopyBack.Count > 0 ? $" ({plan.FilesToCopyBack.Count} back to the source)" : string.Empty));
        console.WriteLine($"  Would skip:   {plan.FilesSkipped} file(s), {EdgeCaseHelper.FormatAvailableSpace(plan.BytesSkipped)}");
        // Folders are given as 'up to' because a folder that still holds files the filter left
        // alone is not removed.
        console.WriteLine($"  Would delete: {plan.FilesToDelete.Count} file(s), {EdgeCaseHelper.FormatAvailableSpace(plan.BytesToDelete)}"
            + (plan.DirectoriesToDelete.Count > 0 ? $" and up to {plan.DirectoriesToDelete.Count} folder(s)" : string.Empty));
        // Verbose lists every relative, slash-separated path; folders end with a slash.
        if (verbose)
        {
            foreach (var file in plan.FilesToCopy) console.WriteLine($"  copy      {file}");
            foreach (var file in plan.FilesToCopyBack) console.WriteLine($"  copy back {file}");
            foreach (var file in plan.FilesToDelete) console.WriteLine($"  delete    {file}");
            foreach (var dir in plan.DirectoriesToDelete) console.WriteLine($"  delete    {dir}/");
        }
        return 0;
    }

    /// <summary>
    /// Wires Ctrl+C to a linked token, feeds progress to a Spectre bar or to nothing, starts the
    /// engine method matching the operation type and returns its operation.
    /// </summary>
    private async Task<CopyOperation> RunAsync(string source, string destination, CopyOperationType operationType, TransferFilter filter,
        TransferStrategy strategy, long expectedBytes, bool verbose, bool json, bool plain, IAnsiConsole console, CancellationToken cancellationToken)
    {
        var engine = Services.GetRequiredService<ICopyEngine>();
        // Linked so both the caller's token and Ctrl+C cancel the run; disposed when RunAsync
        // returns.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Ctrl+C cancels the operation, which saves its state so 'kp resume' can finish it.
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cts.Cancel(); };
        // Paired with the removal in finally, so the handler never outlives this run's token
        // source.
        Console.CancelKeyPress += onCancel;
        // Set from the first progress report, which the engine sends with the Id before any file.
        string? operationId = null;
        // A no-op until the progress bar replaces it, so JSON and plain runs track no bytes.
        Action<long> advance = _ => { };
        var sink = new ProgressSink(p =>
        {
            // The first report only carries the Id; it is printed and not counted.
            if (operationId == null)
            {
                operationId = p.OperationId;
                if (!json) console.MarkupLine($"Operation Id: [bold]{operationId}[/] (resume with: kp resume {operationId})");
                return;
            }
            // Reports without a file name carry no file and are ignored.
            if (string.IsNullOrEmpty(p.FileName)) return;
            // Each file report gives the file's full size as BytesTransferred, so the bar moves
            // one whole file at a time.
            advance(p.BytesTransferred);
            if (verbose && !json) console.WriteLine($"  {p.SourcePath} -> {p.DestinationPath} ({p.FileSize:N0} bytes)");
        });

        // Copy is the fallback arm, so any type not listed runs as a copy.
        Task<CopyOperation> Start() => operationType switch
        {
            CopyOperationType.Move => engine.MoveAsync(source, destination, sink, cts.Token, strategy, filter),
            CopyOperationType.Sync => engine.SyncAsync(source, destination, sink, cts.Token, strategy, filter),
            CopyOperationType.Mirror => engine.MirrorAsync(source, destination, sink, cts.Token, strategy, filter),
            CopyOperationType.BiDirectionalSync => engine.BiDirectionalSyncAsync(source, destination, sink, cts.Token, strategy, filter),
            _ => engine.CopyAsync(source, destination, sink, cts.Token, strategy, filter)
        };

        try
        {
            // No live progress bar in JSON or plain mode.
            if (json || plain)
                return await Start();

            CopyOperation? operation = null;
            await console.Progress()
                .Columns(new TaskDescriptionColumn(), new ProgressBarColumn(), new PercentageColumn(), new TransferSpeedColumn())
                .StartAsync(async ctx =>
                {
                    // At least 1 so an empty source still gives the bar a valid range.
                    var task = ctx.AddTask(operationType.ToString(), maxValue: Math.Max(1, expectedBytes));
                    advance = bytes => task.Increment(bytes);
                    operation = await Start();
                    // Filled at the end since the bytes copied can differ from the estimate, for
                    // example when files are skipped or delta-synced.
                    task.Value = task.MaxValue;
                });
            // Assigned inside the awaited callback, so it is set here unless Start threw.
            return operation!;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }

    private static void PrintSummary(CopyOperation operation, IAnsiConsole console, Func<bool, string> mark)
    {
        // An operation without an end time is measured up to now.
        var seconds = ((operation.EndTime ?? DateTime.UtcNow) - operation.StartTime).TotalSeconds;
        // Megabytes per second at 1048576 bytes each: 104857600 bytes in 2 s gives 50.0; zero
        // elapsed time gives 0.
        var speed = seconds > 0 ? operation.BytesTransferred / 1048576.0 / seconds : 0;
        console.WriteLine($"Files copied: {operation.FilesTransferred}, skipped: {operation.FilesSkipped}, deleted: {operation.FilesDeleted}, verified: {operation.FilesVerified}");
        console.WriteLine($"Bytes: {operation.BytesTransferred:N0} in {seconds:F2} s ({speed:F1} MB/s)");
        // A failed or cancelled line shows the engine's error message, or 'unknown error' when
        // there is none.
        console.MarkupLine(operation.Status == CopyStatus.Completed
            ? $"[green]{mark(true)} {operation.OperationType} {operation.Status}[/]"
            : $"[red]{mark(false)} {operation.OperationType} {operation.Status}: {Markup.Escape(operation.ErrorMessage ?? "unknown error")}[/]");
    }

    /// <summary>The strategy a --strategy value names, or null for an unknown value or none.</summary>
    private static TransferStrategy? StrategyFor(string? name) => name?.ToLowerInvariant() switch
    {
        "sequential" => TransferStrategy.Sequential("Chosen with --strategy sequential"),
        "conservative" => TransferStrategy.ParallelConservative("Chosen with --strategy conservative"),
        "moderate" => TransferStrategy.ParallelModerate("Chosen with --strategy moderate"),
        "aggressive" => TransferStrategy.ParallelAggressive("Chosen with --strategy aggressive"),
        _ => null
    };

    /// <summary>
    /// In JSON mode every message goes to standard error, so standard output carries only JSON.
    /// --plain drops colour, --color forces it.
    /// </summary>
    private static IAnsiConsole CreateConsole(bool json, bool plain, bool color)
    {
        var settings = new AnsiConsoleSettings { Out = new AnsiConsoleOutput(json ? Console.Error : Console.Out) };
        // Plain is tested first, so it wins when colour is also asked for.
        if (plain)
        {
            settings.Ansi = AnsiSupport.No;
            settings.ColorSystem = ColorSystemSupport.NoColors;
        }
        else if (color)
        {
            // Forced on whatever the terminal reports.
            settings.Ansi = AnsiSupport.Yes;
            settings.ColorSystem = ColorSystemSupport.Standard;
        }
        return AnsiConsole.Create(settings);
    }

    /// <summary>Reports progress on the copying thread, so the operation Id is shown at once.</summary>
    private sealed class ProgressSink : IProgress<FileTransferProgress>
    {
        private readonly Action<FileTransferProgress> _report;
        private readonly object _gate = new();
        public ProgressSink(Action<FileTransferProgress> report) => _report = report;
        /// <summary>
        /// The engine reports from many copy tasks at once; the lock runs the callback one report
        /// at a time, which it needs because the callback sets operationId and moves the bar.
        /// </summary>
        public void Report(FileTransferProgress value)
        {
            lock (_gate) _report(value);
        }
    }
}
