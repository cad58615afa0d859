/*
 * Declares the options shared by copy, move, sync and mirror, which bind subclasses of this class
 * and pass the values positionally to TransferCommandBase. Nullable value types separate "not
 * given" from an explicit value. Nothing here validates the options or checks how they combine;
 * the command classes check only that the two paths are present.
 */
using System;
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using Spectre.Console.Cli;
using KopioRapido.Core.Configuration;
using KopioRapido.CLI.Output;
using KopioRapido.Models;
using KopioRapido.Services;
using KopioRapido.Plugins.Api;
using System.Runtime.CompilerServices;

namespace KopioRapido.CLI.Commands
{
    /// <summary>
    /// Base settings containing shared transfer options.
    /// </summary>
    public abstract class TransferCommandSettings : CommandSettings
    {
        /// <summary>
        /// Both positional paths are optional to the parser; each command reports a missing path
        /// itself with exit code 2.
        /// </summary>
        [CommandArgument(0, "[source]")]
        [Description("Source directory or file path")]
        public string? Source { get; set; }

        [CommandArgument(1, "[destination]")]
        [Description("Destination directory or file path")]
        public string? Destination { get; set; }

        [CommandOption("--analyze")]
        [Description("Analyze without performing the operation (dry-run)")]
        public bool Analyze { get; set; }

        /// <summary>
        /// The option is a free-form string, and nothing here checks it against the four listed
        /// names.
        /// </summary>
        [CommandOption("--strategy")]
        [Description("Transfer strategy: sequential|conservative|moderate|aggressive")]
        public string? Strategy { get; set; }

        /// <summary>
        /// Null when the option is omitted, which lets the consumer use its own default instead of
        /// a count of 0.
        /// </summary>
        [CommandOption("--max-concurrent")]
        [Description("Maximum concurrent file transfers")]
        public int? MaxConcurrent { get; set; }

        /// <summary>
        /// Measured in kilobytes, so "--buffer-size 1024" asks for 1024 KB; null means the option
        /// was omitted.
        /// </summary>
        [CommandOption("--buffer-size")]
        [Description("Buffer size in KB")]
        public int? BufferSize { get; set; }

        [CommandOption("--no-compression")]
        [Description("Disable compression for network transfers")]
        public bool NoCompression { get; set; }

        [CommandOption("--no-delta-sync")]
        [Description("Disable delta sync for large files")]
        public bool NoDeltaSync { get; set; }

        [CommandOption("--verify")]
        [Description("Verify file integrity after copying (byte-by-byte comparison)")]
        public bool Verify { get; set; }

        [CommandOption("--export")]
        [Description("Export performance report to file (supports .json or .csv)")]
        public string? Export { get; set; }

        /// <summary>
        /// Spectre collects a repeated option into this array, so "--include *.txt --include *.jpg"
        /// gives two patterns; null when the option is never given.
        /// </summary>
        [CommandOption("--include")]
        [Description("Glob patterns to include (e.g., '*.txt', '*.jpg', '**/*.cs')")]
        public string[]? Include { get; set; }

        [CommandOption("--exclude")]
        [Description("Glob patterns to exclude (e.g., '*.tmp', '.git/*')")]
        public string[]? Exclude { get; set; }

        [CommandOption("--min-size")]
        [Description("Minimum file size in bytes (e.g., 1048576 for 1MB)")]
        public long? MinSize { get; set; }

        [CommandOption("--max-size")]
        [Description("Maximum file size in bytes")]
        public long? MaxSize { get; set; }

        /// <summary>
        /// Unlike the include and exclude arrays, this is one string that is passed on to the
        /// consumer for splitting.
        /// </summary>
        [CommandOption("--extensions")]
        [Description("Comma-separated file extensions to include (e.g., '.txt,.pdf,.jpg')")]
        public string? Extensions { get; set; }

        /// <summary>
        /// A nullable bool, so an omitted option arrives as null and stays distinct from an
        /// explicit false; the default of true stated in the description is not set here.
        /// </summary>
        [CommandOption("--skip-junk")]
        [Description("Skip OS junk files (.DS_Store, Thumbs.db, etc.) (default: true)")]
        public bool? SkipJunk { get; set; }

        /// <summary>
        /// Safe and Fast are independent flags, and nothing in this class stops both being set at
        /// once.
        /// </summary>
        [CommandOption("--safe")]
        [Description("Safe mode: Extra retries and verification (slower, more reliable)")]
        public bool Safe { get; set; }

        [CommandOption("--fast")]
        [Description("Fast mode: Fewer retries and verification (faster, for non-critical copies)")]
        public bool Fast { get; set; }

        [CommandOption("--state-dir")]
        [Description("Override default state directory for operations/logs")]
        public string? StateDir { get; set; }

        [CommandOption("--verbose")]
        [Description("Enable verbose output")]
        public bool Verbose { get; set; }

        [CommandOption("--json")]
        [Description("Output results as JSON")]
        public bool Json { get; set; }

        /// <summary>
        /// Plain and Color are separate flags that are both forwarded, so any conflict between them
        /// is settled by the consumer.
        /// </summary>
        [CommandOption("--plain")]
        [Description("Disable colored output")]
        public bool Plain { get; set; }

        [CommandOption("--color")]
        [Description("Force colored output")]
        public bool Color { get; set; }
    }
}
