/*
 * Runs a copy-speed benchmark from the command line, either the plain suite or a comparison run
 * chosen by settings, and prints the results as a table or as JSON. Every progress message goes
 * through one local log helper, so in JSON mode standard output carries only the JSON document.
 * Services are resolved from the injected provider at run time, and their async calls are blocked
 * on because Execute is synchronous. Any exception becomes a red message and exit code 1; success
 * returns 0.
 */
using KopioRapido.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands;

public class BenchmarkCommand : Command<BenchmarkSettings>
{
    private readonly IServiceProvider _services;

    public BenchmarkCommand(IServiceProvider services)
    {
        _services = services;
    }

    public override int Execute(CommandContext context, BenchmarkSettings settings)
    {
        // A null or empty WorkDir falls back to a KopioRapido_Bench folder under the system temp
        // path.
        string workDir = string.IsNullOrEmpty(settings.WorkDir) ? Path.Combine(Path.GetTempPath(), "KopioRapido_Bench") : settings.WorkDir;

        // JSON mode sends messages raw to standard error so they never mix with the JSON on
        // standard output; otherwise they are rendered as Spectre markup.
        void log(string msg) { if (settings.Json) Console.Error.WriteLine(msg); else AnsiConsole.MarkupLine(msg); }
        // Text from outside, such as a path, is escaped for markup, so its square brackets print.
        string plain(string text) => settings.Json ? text : Markup.Escape(text);
        log("[blue]🚀 Starting KopioRapido Benchmark Suite[/]");
        log($"📂 Working Directory: {plain(workDir)}");

        if (settings.Compare)
        {
            log($"⚖️  Comparison Mode: Enabled (Scenario: {settings.Scenario})");
        }
        log("--------------------------------------------------");

        try
        {
            if (settings.Compare)
            {
                var service = _services.GetRequiredService<ComparisonBenchmarkService>();
                // Service progress messages are indented by two spaces to set them apart from the
                // command's own lines.
                var summary = service.RunComparisonAsync(workDir, settings.Scenario, msg => log($"  {msg}")).GetAwaiter().GetResult();
                
                if (settings.Json)
                {
                    Console.WriteLine(service.FormatResultsAsJson(summary));
                }
                else
                {
                    Console.WriteLine();
                    AnsiConsole.MarkupLine(service.FormatResultsAsMarkdown(summary));
                }
            }
            else
            {
                var service = _services.GetRequiredService<BenchmarkService>();
                var results = service.RunBenchmarkSuiteAsync(workDir, statusCallback: msg => log($"  {msg}")).GetAwaiter().GetResult();

                if (settings.Json)
                {
                    // Serialized with the shared JsonOptions, so the output is indented and uses
                    // camelCase property names.
                    Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(results, JsonOptions));
                }
                else
                {
                    AnsiConsole.MarkupLine("[blue]📊 Benchmark Results:[/]");
                    AnsiConsole.MarkupLine("--------------------------------------------------------------------------------------------------------------------------------");
                    AnsiConsole.MarkupLine($"{"Scenario",-35} | {"Time",-10} | {"Speed",-12} | {"Size",-10} | {"Notes"}");
                    AnsiConsole.MarkupLine("--------------------------------------------------------------------------------------------------------------------------------");

                    foreach (var r in results)
                    {
                        if (r.Success)
                        {
                            AnsiConsole.MarkupLine($"{r.ScenarioName,-35} | {r.DurationSeconds:F2}s     | {r.ThroughputMBps:F1} MB/s   | {FormatBytes(r.TotalBytes),-10} | {r.Notes}");
                        }
                        else
                        {
                            // Failed scenarios show only their notes, with no time, speed or size
                            // columns.
                            AnsiConsole.MarkupLine($"{r.ScenarioName,-35} | FAILED     | {r.Notes}");
                        }
                    }
                    AnsiConsole.MarkupLine("--------------------------------------------------------------------------------------------------------------------------------");
                }
            }
        }
        catch (Exception ex)
        {
            // The message is escaped because square brackets in it would otherwise be parsed as
            // markup; in JSON mode it goes to standard error with the other messages.
            log($"[red]Benchmark failed: {plain(ex.Message)}[/]");
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB: 1536 bytes gives "1.5 KB",
    /// while 2^50 bytes stays at "1024.0 TB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double len = bytes;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:F1} {sizes[order]}";
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
