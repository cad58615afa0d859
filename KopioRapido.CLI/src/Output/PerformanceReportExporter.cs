/*
 * Writes a finished copy job, or a list of benchmark results, to a file as either indented JSON or
 * a CSV table, with the format chosen by the lowercased file extension. The two public entry
 * points only dispatch on the extension, so an unknown extension fails before anything is written.
 * Each private writer builds the whole text in memory and writes it in one call. The copy-job
 * writers compute duration, average speed and compression ratio the same way, so the JSON and CSV
 * files agree. Text fields in CSV output pass through one shared quoting helper.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using KopioRapido.Core.Services;
using KopioRapido.Models;

namespace KopioRapido.CLI.Output;

public class PerformanceReportExporter
{
    /// <summary>
    /// The extension is lowercased, so "Report.JSON" is accepted. A path with no extension yields
    /// an empty extension and ends in the ArgumentException.
    /// </summary>
    public async Task ExportToFileAsync(CopyOperation operation, string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        
        switch (extension)
        {
            case ".json":
                await ExportToJsonAsync(operation, filePath);
                break;
            case ".csv":
                await ExportToCsvAsync(operation, filePath);
                break;
            default:
                throw new ArgumentException($"Unsupported file extension: {extension}. Use .json or .csv");
        }
    }

    /// <summary>
    /// Uses the same extension dispatch as the single-job export, but writes one entry or row per
    /// benchmark result.
    /// </summary>
    public async Task ExportBenchmarkToFileAsync(List<BenchmarkResult> results, string filePath)
    {
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        
        switch (extension)
        {
            case ".json":
                await ExportBenchmarkToJsonAsync(results, filePath);
                break;
            case ".csv":
                await ExportBenchmarkToCsvAsync(results, filePath);
                break;
            default:
                throw new ArgumentException($"Unsupported file extension: {extension}. Use .json or .csv");
        }
    }

    private async Task ExportToJsonAsync(CopyOperation operation, string filePath)
    {
        // Without an EndTime the duration is zero, and the speed then falls back to 0 instead of
        // dividing by zero. For example, 524,288,000 bytes over 10 seconds is 500 MiB / 10 = 50
        // MB/s.
        var duration = operation.EndTime.HasValue ? operation.EndTime.Value - operation.StartTime : TimeSpan.Zero;
        var avgSpeed = duration.TotalSeconds > 0 ? (operation.BytesTransferred / 1024.0 / 1024.0) / duration.TotalSeconds : 0;
        // The ratio is uncompressed over compressed, so 300 bytes packed into 100 gives 3.0. When
        // nothing was compressed it reports 1.0, meaning no change.
        var compressionRatio = operation.TotalCompressedBytes > 0 
            ? (double)operation.TotalUncompressedBytes / operation.TotalCompressedBytes 
            : 1.0;
        
        // The nested anonymous object defines the JSON layout. No naming policy is set, so the
        // keys keep these exact PascalCase names, and a missing EndTime becomes null. BytesSaved
        // is 0 when nothing was compressed and goes negative if the compressed output is larger
        // than its input.
        var report = new
        {
            ExportedAt = DateTime.UtcNow.ToString("O"),
            Operation = new
            {
                OperationId = operation.Id,
                OperationType = operation.OperationType.ToString(),
                Status = operation.Status.ToString(),
                SourcePath = operation.SourcePath,
                DestinationPath = operation.DestinationPath,
                StartTime = operation.StartTime.ToString("O"),
                EndTime = operation.EndTime?.ToString("O"),
                DurationSeconds = duration.TotalSeconds
            },
            Transfer = new
            {
                FilesTransferred = operation.FilesTransferred,
                FilesDeleted = operation.FilesDeleted,
                FilesSkipped = operation.FilesSkipped,
                FilesVerified = operation.FilesVerified,
                BytesTransferred = operation.BytesTransferred,
                AverageSpeedMBps = avgSpeed
            },
            Compression = new
            {
                FilesCompressed = operation.FilesCompressed,
                TotalCompressedBytes = operation.TotalCompressedBytes,
                TotalUncompressedBytes = operation.TotalUncompressedBytes,
                CompressionRatio = compressionRatio,
                BytesSaved = operation.TotalUncompressedBytes - operation.TotalCompressedBytes
            },
            Optimizations = new
            {
                InstantCopyFileCount = operation.InstantCopyFileCount,
                NativeApiFileCount = operation.NativeApiFileCount
            },
            ErrorMessage = operation.ErrorMessage
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(report, options);
        // WriteAllTextAsync replaces any existing file at this path.
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Writes a two-column Metric,Value table with one metric per row. Duration, speed and ratio
    /// are recomputed exactly as in the JSON export.
    /// </summary>
    private async Task ExportToCsvAsync(CopyOperation operation, string filePath)
    {
        var duration = operation.EndTime.HasValue ? operation.EndTime.Value - operation.StartTime : TimeSpan.Zero;
        var avgSpeed = duration.TotalSeconds > 0 ? (operation.BytesTransferred / 1024.0 / 1024.0) / duration.TotalSeconds : 0;
        var compressionRatio = operation.TotalCompressedBytes > 0 
            ? (double)operation.TotalUncompressedBytes / operation.TotalCompressedBytes 
            : 1.0;
        
        var sb = new StringBuilder();
        
        // Header
        sb.AppendLine("Metric,Value");
        
        // Data rows
        sb.AppendLine($"Operation ID,{operation.Id}");
        // Enum names contain no commas or quotes, so this value and the next are written
        // unescaped.
        sb.AppendLine($"Operation Type,{operation.OperationType}");
        sb.AppendLine($"Status,{operation.Status}");
        // Paths can contain commas, so they go through EscapeCsvValue.
        sb.AppendLine($"Source Path,{EscapeCsvValue(operation.SourcePath)}");
        sb.AppendLine($"Destination Path,{EscapeCsvValue(operation.DestinationPath)}");
        // The "O" round-trip format gives ISO 8601 timestamps, which contain no commas.
        sb.AppendLine($"Start Time,{operation.StartTime:O}");
        // The End Time row is left out when there is no end time, so the row count varies. Readers
        // should find rows by the Metric column, not by position.
        if (operation.EndTime.HasValue)
            sb.AppendLine($"End Time,{operation.EndTime.Value:O}");
        // Numbers are written with the invariant culture, so a decimal comma never splits a field.
        sb.AppendLine(CultureInfo.InvariantCulture, $"Duration (seconds),{duration.TotalSeconds:F2}");
        sb.AppendLine($"Files Transferred,{operation.FilesTransferred}");
        sb.AppendLine($"Files Deleted,{operation.FilesDeleted}");
        sb.AppendLine($"Files Skipped,{operation.FilesSkipped}");
        sb.AppendLine($"Files Verified,{operation.FilesVerified}");
        sb.AppendLine($"Bytes Transferred,{operation.BytesTransferred}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Average Speed (MB/s),{avgSpeed:F2}");
        sb.AppendLine($"Files Compressed,{operation.FilesCompressed}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Compression Ratio,{compressionRatio:F2}");
        sb.AppendLine($"Bytes Saved (Compression),{operation.TotalUncompressedBytes - operation.TotalCompressedBytes}");
        sb.AppendLine($"Instant Copy File Count (CoW),{operation.InstantCopyFileCount}");
        sb.AppendLine($"Native API File Count,{operation.NativeApiFileCount}");
        // The error row appears only for a non-empty message.
        if (!string.IsNullOrEmpty(operation.ErrorMessage))
            sb.AppendLine($"Error Message,{EscapeCsvValue(operation.ErrorMessage)}");

        await File.WriteAllTextAsync(filePath, sb.ToString());
    }

    /// <summary>
    /// Projects each result onto the listed properties, so only these fields reach the file. An
    /// empty list gives an empty Results array.
    /// </summary>
    private async Task ExportBenchmarkToJsonAsync(List<BenchmarkResult> results, string filePath)
    {
        var report = new
        {
            ExportedAt = DateTime.UtcNow.ToString("O"),
            ReportType = "KopioRapido Performance Benchmark",
            Results = results.Select(r => new
            {
                r.ScenarioName,
                r.Success,
                r.DurationSeconds,
                r.ThroughputMBps,
                r.TotalBytes,
                r.TotalFiles,
                r.Notes
            }).ToList()
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(report, options);
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Writes the header first and then one row per result, so an empty list produces a file with
    /// only the header.
    /// </summary>
    private async Task ExportBenchmarkToCsvAsync(List<BenchmarkResult> results, string filePath)
    {
        var sb = new StringBuilder();
        
        // Header
        sb.AppendLine("Scenario,Success,Duration (s),Throughput (MB/s),Total Bytes,Total Files,Notes");
        
        // Data rows
        foreach (var result in results)
        {
            // Success prints as True or False. Only the name and the notes are escaped, because
            // the other columns are numbers or booleans, written with the invariant culture.
            sb.AppendLine(CultureInfo.InvariantCulture, $"{EscapeCsvValue(result.ScenarioName)},{result.Success},{result.DurationSeconds:F2},{result.ThroughputMBps:F2},{result.TotalBytes},{result.TotalFiles},{EscapeCsvValue(result.Notes)}");
        }

        await File.WriteAllTextAsync(filePath, sb.ToString());
    }

    /// <summary>
    /// Quotes a field when it contains a comma, a quote or a line break, and doubles any inner
    /// quotes, so say "fast" becomes "say ""fast""". Null or empty input gives an empty field.
    /// </summary>
    private string EscapeCsvValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
        {
            return $"\"{value.Replace("\"", "\"\"")}\"";
        }

        return value;
    }
}
