/*
 * Lists a local file or directory as flat entries whose names are relative paths joined with "/".
 * ExecuteLocalList turns the flags into a recursion switch and a depth limit. ListLocal handles
 * the single-file and missing-directory cases, and Walk recurses and appends to one shared list.
 * The entries are then sorted ordinally by name and printed either as indented JSON or as one line
 * each through FormatLine and FormatModified. The handled I/O failures print an error and give
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;
using KopioRapido.CLI.Commands;
using KopioRapido.CLI.Helpers;
using KopioRapido.Plugins.Api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace KopioRapido.CLI.Commands
{
    /// <summary>
    /// Binds the nested ListCommand.ListSettings, not the namespace-level ListSettings class of the
    /// same name, so only the options declared in the nested class reach this command.
    /// </summary>
    public class ListCommand : Command<ListCommand.ListSettings>
    {
        private readonly IServiceProvider _services;

        /// <summary>
        /// CamelCase naming makes the JSON keys name, type, size and modified.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public class ListSettings : CommandSettings
        {
            [CommandArgument(0, "[path]")]
            [Description("Path to list (remote: alias:/path)")]
            public string? Path { get; set; }

            [CommandOption("-r|--recursive")]
            [Description("List recursively")]
            public bool Recursive { get; set; }

            /// <summary>
            /// Null when --depth is omitted; any value given, even 1, turns recursion on in
            /// ExecuteLocalList.
            /// </summary>
            [CommandOption("--depth")]
            [Description("Maximum directory depth (1 = top level only)")]
            public int? Depth { get; set; }

            [CommandOption("--json")]
            [Description("Output as JSON")]
            public bool Json { get; set; }

            [CommandOption("--plain")]
            [Description("Disable colors and emoji")]
            public bool Plain { get; set; }

            [CommandOption("-v|--verbose")]
            [Description("Show size and modification time")]
            public bool Verbose { get; set; }
        }

        /// <summary>
        /// Type is either "file" or "directory", Size is 0 for directories, and Modified is the UTC
        /// last-write time in round-trip "o" format, which FormatModified parses back.
        /// </summary>
        public class DirectoryListingEntry
        {
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = "file";
            public long Size { get; set; }
            public string Modified { get; set; } = string.Empty;
        }

        public ListCommand(IServiceProvider services)
        {
            _services = services;
        }

        public override int Execute(CommandContext context, ListSettings settings)
        {
            // With no path argument, the process's current directory is listed.
            var path = settings.Path ?? Environment.CurrentDirectory;

            return ExecuteLocalList(path, settings);
        }

        private int ExecuteLocalList(string path, ListSettings settings)
        {
            // --depth implies recursion and caps how deep the walk goes.
            var recursive = settings.Recursive || settings.Depth.HasValue;
            // -r alone gives a limit of 50, "--depth 3" gives 3 with recursion, and no flag gives
            // 1 without recursion. "--depth 0" still lists the top level, because Walk starts at
            // depth 1 and only the descent checks the limit.
            var maxDepth = settings.Depth ?? (settings.Recursive ? 50 : 1);

            List<DirectoryListingEntry> entries;
            try
            {
                entries = ListLocal(path, recursive, maxDepth);
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException or IOException or UnauthorizedAccessException)
            {
                AnsiConsole.MarkupLine($"[red]✗ Error: {Markup.Escape(ex.Message)}[/]");
                return 1;
            }

            // Ordinal comparison sorts by character code, so "a", "a.txt" and "a/b" come out in
            // that order because '.' precedes '/', and uppercase names come before lowercase ones.
            entries = entries.OrderBy(e => e.Name, StringComparer.Ordinal).ToList();

            if (settings.Json)
            {
                Console.WriteLine(JsonSerializer.Serialize(entries, JsonOptions));
                return 0;
            }

            foreach (var e in entries)
            {
                Console.WriteLine(FormatLine(e, settings.Plain, settings.Verbose));
            }

            return 0;
        }

        private static List<DirectoryListingEntry> ListLocal(string path, bool recursive, int maxDepth)
        {
            // A path naming a file yields a single entry carrying only the file's name, whatever
            // the recursion flags.
            if (File.Exists(path))
            {
                var fi = new FileInfo(path);
                return new List<DirectoryListingEntry>
                {
                    new DirectoryListingEntry
                    {
                        Name = fi.Name,
                        Type = "file",
                        Size = fi.Length,
                        Modified = fi.LastWriteTimeUtc.ToString("o")
                    }
                };
            }

            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                // Raised as DirectoryNotFoundException so that ExecuteLocalList's filter catches
                // it and exits with 1.
                throw new DirectoryNotFoundException($"Could not find a part of the path '{path}'.");
            }

            var entries = new List<DirectoryListingEntry>();
            // The walk starts at depth 1 with an empty prefix, so top-level names carry no leading
            // slash.
            Walk(dir, "", 1, recursive, maxDepth, entries);
            return entries;
        }

        private static void Walk(
            DirectoryInfo dir,
            string prefix,
            int depth,
            bool recursive,
            int maxDepth,
            List<DirectoryListingEntry> entries)
        {
            // An access failure in any subdirectory escapes the whole walk, so the command prints
            // the error and lists nothing rather than a partial listing.
            foreach (var info in dir.GetFileSystemInfos())
            {
                var isDir = (info.Attributes & FileAttributes.Directory) != 0;
                // With prefix "src" and name "a.cs", this gives "src/a.cs".
                var rel = prefix.Length == 0 ? info.Name : prefix + "/" + info.Name;

                entries.Add(new DirectoryListingEntry
                {
                    Name = rel,
                    Type = isDir ? "directory" : "file",
                    Size = isDir ? 0 : ((FileInfo)info).Length,
                    Modified = info.LastWriteTimeUtc.ToString("o")
                });

                // Reparse points such as symbolic links and junctions are listed but not entered,
                // which keeps a link back up the tree from looping. With maxDepth 2, a subfolder
                // found at depth 1 is walked at depth 2, and its own subfolders are listed but not
                // entered.
                if (isDir && recursive && depth < maxDepth &&
                    (info.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    Walk((DirectoryInfo)info, rel, depth + 1, recursive, maxDepth, entries);
                }
            }
        }

        private static string FormatLine(DirectoryListingEntry e, bool plain, bool verbose)
        {
            // "[DIR] " carries a trailing space so that it is as wide as "[FILE]" and plain-mode
            // names line up.
            var icon = plain
                ? (e.Type == "directory" ? "[DIR] " : "[FILE]")
                : (e.Type == "directory" ? "📁" : "📄");

            var name = e.Name;
            if (!verbose)
            {
                return $"{icon} {name}";
            }

            // The size is right-aligned in 12 characters with the current culture's group
            // separators, so 1234567 becomes "   1,234,567B" under English formatting. Names are
            // padded to 40 characters, and longer names push the later columns right.
            var size = e.Type == "directory" ? "-" : $"{e.Size,12:N0}B";
            return $"{icon} {name,-40} {size}  {FormatModified(e.Modified)}";
        }

        private static string FormatModified(string iso)
        {
            // RoundtripKind keeps the UTC kind from the "o" string, so ToLocalTime converts to
            // local time correctly; the null provider means the current culture is used.
            if (DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var dt))
            {
                return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }

            // If the value cannot be parsed, at most its first 16 characters are shown.
            return iso.Length <= 16 ? iso : iso.Substring(0, 16);
        }
    }
}
