/*
 * Data holders for comparison reports: ComparisonResult pairs a BenchmarkResult with an optional
 * NativeCopyRunner result, a winner and a speedup factor, and BenchmarkSummary collects these with
 * system and environment details. Nothing here computes those values; timestamps default to UTC
 * creation time.
 */
using System;
using System.Collections.Generic;

namespace KopioRapido.Core.Services;

public class ComparisonResult
{
    public string Scenario { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public BenchmarkResult KopioRapidoResult { get; set; } = new();
    public NativeCopyRunner.NativeCopyResult? NativeResult { get; set; }
    public string Winner { get; set; } = string.Empty;
    public double SpeedupFactor { get; set; }
    public string Analysis { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class BenchmarkSummary
{
    public string SystemInfo { get; set; } = string.Empty;
    public DateTime RunDate { get; set; } = DateTime.UtcNow;
    public List<ComparisonResult> Results { get; set; } = new();
    public string Methodology { get; set; } = string.Empty;
    public Dictionary<string, string> EnvironmentInfo { get; set; } = new();
}
