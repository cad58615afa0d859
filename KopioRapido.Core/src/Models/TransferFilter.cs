using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace KopioRapido.Core.Models;

/// <summary>
/// Filter configuration for selective transfer — allows including/excluding
/// files by glob patterns, file size range, or file extensions.
/// Applied BEFORE any copy/sync operation to reduce the work set.
/// </summary>
public class TransferFilter
{
    /// <summary>
    /// Glob patterns to INCLUDE (e.g. ["*.txt", "Documents/**", "*.{doc,xls}"]).
    /// If null or empty, all paths are included (unless they match ExcludePatterns).
    /// </summary>
    public string[]? IncludePatterns { get; set; }

    /// <summary>
    /// Glob patterns to EXCLUDE (e.g. ["*.tmp", ".DS_Store", "*.log", "node_modules/**"]).
    /// Applied after IncludePatterns. Use for junk/system files.
    /// </summary>
    public string[]? ExcludePatterns { get; set; }

    /// <summary>Minimum file size in bytes. null = no minimum.</summary>
    public long? MinSizeBytes { get; set; }

    /// <summary>Maximum file size in bytes. null = no maximum.</summary>
    public long? MaxSizeBytes { get; set; }

    /// <summary>
    /// File extensions to include (comma-separated, e.g. "txt,pdf,doc,jpg").
    /// If set, only files with these extensions are included. Combine with IncludePatterns.
    /// </summary>
    public string? Extensions { get; set; }

    /// <summary>
    /// If true, ignore system/junk files (Thumbs.db, .DS_Store, Desktop.ini, ._ files).
    /// Default: true.
    /// </summary>
    public bool SkipJunkFiles { get; set; } = true;

    /// <summary>
    /// Returns true if the given file path passes this filter.
    /// </summary>
    public bool ShouldInclude(string relativePath, string fileName, long fileSize)
    {
        // Skip junk files
        if (SkipJunkFiles && IsJunkFile(fileName))
            return false;

        // Extensions filter
        if (!string.IsNullOrEmpty(Extensions))
        {
            // Files without an extension yield an empty string and fail any non-empty allowed
            // list.
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            // Entries are normalised so "txt", ".TXT" and " txt " all become ".txt"; the set is
            // rebuilt on every call.
            var allowedExts = Extensions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(e => e.StartsWith('.') ? e : "." + e)
                .Select(e => e.ToLowerInvariant())
                .ToHashSet();
            // A value of only commas or spaces produces an empty set and filters nothing.
            if (allowedExts.Count > 0 && !allowedExts.Contains(ext))
                return false;
        }

        // Size filter
        if (MinSizeBytes.HasValue && fileSize < MinSizeBytes.Value)
            return false;
        // Bounds are inclusive: with MaxSizeBytes = 100, a 100-byte file passes and a 101-byte
        // file is rejected.
        if (MaxSizeBytes.HasValue && fileSize > MaxSizeBytes.Value)
            return false;

        // Include patterns
        if (IncludePatterns is { Length: > 0 })
        {
            bool matched = false;
            foreach (var pattern in IncludePatterns)
            {
                if (MatchesGlob(pattern, relativePath, fileName))
                {
                    matched = true;
                    break;
                }
            }
            if (!matched)
                return false;
        }

        // Exclude patterns
        if (ExcludePatterns != null)
        {
            // Exclusion wins over inclusion, since it runs after an include pattern has already
            // matched.
            foreach (var pattern in ExcludePatterns)
            {
                if (MatchesGlob(pattern, relativePath, fileName))
                    return false;
            }
        }

        return true;
    }

    /// <summary>Returns true if any filter setting differs from the defaults.</summary>
    public bool IsEffective()
    {
        return (IncludePatterns?.Length > 0 ||
                ExcludePatterns?.Length > 0 ||
                MinSizeBytes.HasValue ||
                MaxSizeBytes.HasValue ||
                !string.IsNullOrEmpty(Extensions) ||
                !SkipJunkFiles);
    }

    private static bool IsJunkFile(string fileName)
    {
        var lower = fileName.ToLowerInvariant();
        // Comparison is case-insensitive, so "THUMBS.DB" is also treated as junk.
        return lower is ".ds_store" or "thumbs.db" or "desktop.ini" ||
               lower.StartsWith("._"); // macOS resource fork files
    }

    private static bool MatchesGlob(string pattern, string relativePath, string fileName)
    {
        // Tried on both the relative path and the bare name, so "*.txt" matches files in any
        // folder.
        return GlobMatch(pattern, relativePath) || GlobMatch(pattern, fileName);
    }

    private static bool GlobMatch(string pattern, string text)
    {
        // Simple glob matching: * = any chars, ** = any path segments
        var p = pattern.Trim().Replace('\\', '/');
        var t = text.Replace('\\', '/');

        // Handle ** prefix (match any depth)
        if (p.Contains("**"))
        {
            // Only patterns with exactly one "**" get special handling; with two or more, the
            // whole pattern falls through to plain "*" matching.
            var segments = p.Split(new[] { "**" }, StringSplitOptions.None);
            if (segments.Length == 2)
            {
                var prefix = segments[0].TrimEnd('/');
                var suffix = segments[1].TrimStart('/');

                if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(suffix))
                {
                    // e.g. "**/*.txt" or "a/**/*.txt" or "**/Documents/**"
                    // Check prefix matches path start
                    if (GlobMatch(prefix + "/", t)) return true;
                    // Check: prefix + "/**" + suffix
                    if (SimpleGlobMatch(prefix + "/*" + suffix, t)) return true;
                    // Also check: suffix anywhere below the prefix folder
                    return GlobMatch(suffix, t) && GlobMatch(prefix + "/**", t);
                }
                else if (string.IsNullOrEmpty(prefix))
                {
                    // ** at start: match at any level
                    return GlobMatch(suffix, t);
                }
                else // suffix empty
                {
                    // trailing **: match everything below the prefix; "a/**" keeps its "/", so "ab/x" is
                    // not below "a"
                    return t.StartsWith(segments[0].Replace("*", ""), StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        // Simple * matching (not **)
        return SimpleGlobMatch(p, t);
    }

    /// <summary>
    /// Backslash escapes from Regex.Escape are replaced so "*" becomes ".*" and "?" becomes ".";
    /// anchors force a whole-string match.
    /// </summary>
    private static bool SimpleGlobMatch(string pattern, string text)
    {
        // Convert glob to regex
        var regex = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        try
        {
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase);
        }
        catch
        {
            // On a regex error the wildcards are dropped and a case-insensitive substring test is
            // used instead.
            return text.Contains(pattern.Replace("*", "").Replace("?", ""), StringComparison.OrdinalIgnoreCase);
        }
    }
}
