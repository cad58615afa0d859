/*
 * Plain settable record of one benchmark run's measurements, with no logic.
 */
using KopioRapido.Core.Models;
using Serilog;

namespace KopioRapido.Core.Services
{
    public class BenchmarkResult
    {
        /// <summary>
        /// Has no initializer, so unlike the other strings it starts null.
        /// </summary>
        public string OperationId { get; set; }
        public string ScenarioName { get; set; } = string.Empty;
        public double DurationSeconds { get; set; }
        public double ThroughputMBps { get; set; }
        public long TotalBytes { get; set; }
        public int TotalFiles { get; set; }
        public bool Success { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}
