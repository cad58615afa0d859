/*
 * Writes a per-run diagnostic log file to a subfolder of the temp directory. The static
 * constructor runs once, on first use of any member. It creates the folder, fixes a file name from
 * the local start time, and builds one Serilog logger. Log and LogException both write through
 * that shared logger, and GetLogFilePath returns the same fixed path.
 */
using Serilog;
using Serilog.Events;

namespace KopioRapido;

/// <summary>
/// Simple file logger for debugging crashes that don't show visible error dialogs.
/// Uses Serilog for structured logging and better performance.
/// </summary>
public static class DiagnosticLogger
{
    /// <summary>
    /// Assigned twice in the constructor: first to the folder, then to the file inside it.
    /// </summary>
    private static readonly string LogFilePath;
    private static readonly ILogger SerilogLogger;
    
    static DiagnosticLogger()
    {
        // Write to temp folder - accessible even in sandboxed/network contexts
        LogFilePath = Path.Combine(
            Path.GetTempPath(),
            "KopioRapido");
        // Must run before the file name is added, so the folder exists when the file sink opens
        // the log.
        Directory.CreateDirectory(LogFilePath);
        // The name uses the local time to the second, giving each run its own file, e.g.
        // crash_yyyyMMdd_HHmmss.log.
        LogFilePath = Path.Combine(LogFilePath, $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        
        // Initialize Serilog with file sink
        SerilogLogger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .Enrich.WithProperty("Application", "KopioRapido")
            .WriteTo.File(
                LogFilePath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024 * 1024, // 1GB limit
                rollOnFileSizeLimit: false, // Don't split by size
                retainedFileCountLimit: 31, // Keep up to 31 log files
                flushToDiskInterval: TimeSpan.Zero)
            .CreateLogger();
        
        // Log initialization info
        SerilogLogger.Information(
            "DiagnosticLogger initialized | PID: {ProcessId} | OS: {OS} | .NET: {DotNetVersion}",
            Environment.ProcessId,
            Environment.OSVersion,
            Environment.Version);
    }
    
    /// <summary>
    /// Logs a message with timestamp to file.
    /// </summary>
    public static void Log(string message)
    {
        // The text is passed as a property value rather than as the template, so braces inside it
        // are not read as placeholders.
        SerilogLogger.Information("{Message}", message);
    }
    
    /// <summary>
    /// Logs an exception with full stack trace to file.
    /// </summary>
    public static void LogException(string context, Exception ex)
    {
        // The exception is passed as its own argument, which fills the template's {Exception} slot
        // with the full stack trace under the summary line.
        SerilogLogger.Error(
            ex,
            "EXCEPTION in {Context}: {ExceptionType}: {Message}",
            context,
            ex.GetType().Name,
            ex.Message);
    }
    
    /// <summary>
    /// Gets the path to the current log file.
    /// </summary>
    public static string GetLogFilePath()
    {
        return LogFilePath;
    }
}
