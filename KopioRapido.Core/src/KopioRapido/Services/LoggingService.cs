using KopioRapido.Models;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace KopioRapido.Services;

/// <summary>
/// Writes each line to Logs/&lt;operationId&gt;.log under the state directory and to Serilog's
/// daily log there. Lines reach the console only while console logging is on, and in JSON mode
/// they go to standard error so standard output keeps only the JSON.
/// </summary>
public sealed class LoggingService : ILoggingService, IDisposable
{
    private readonly string _logsDirectory;
    private readonly Logger _logger;
    private readonly LoggingLevelSwitch _consoleSwitch = new(LogEventLevel.Verbose);
    private readonly object _gate = new();

    public LoggingService(string? customStateDirectory, bool jsonMode)
    {
        _logsDirectory = customStateDirectory != null
            ? Path.Combine(customStateDirectory, "Logs")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KopioRapido", "Logs");
        Directory.CreateDirectory(_logsDirectory);
        _logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(
                Path.Combine(_logsDirectory, "kopiorapido-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{OperationId}] {Message:lj}{NewLine}{Exception}",
                shared: true,
                rollingInterval: RollingInterval.Day)
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}",
                levelSwitch: _consoleSwitch,
                standardErrorFromLevel: jsonMode ? LogEventLevel.Verbose : null)
            .CreateLogger();
    }

    public bool ConsoleLoggingEnabled
    {
        get => _consoleSwitch.MinimumLevel != LogEventLevel.Fatal;
        // Operation lines are never Fatal, so raising the switch to Fatal silences the console.
        set => _consoleSwitch.MinimumLevel = value ? LogEventLevel.Verbose : LogEventLevel.Fatal;
    }

    public void SetConsoleLoggingEnabled(bool enabled) => ConsoleLoggingEnabled = enabled;

    public Task LogAsync(string operationId, LogLevel level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            File.AppendAllText(Path.Combine(_logsDirectory, $"{operationId}.log"), line);
        }
        var serilogLevel = level switch
        {
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            _ => LogEventLevel.Information
        };
        _logger.ForContext("OperationId", operationId).Write(serilogLevel, "{Message:l}", message);
        return Task.CompletedTask;
    }

    public void Dispose() => _logger.Dispose();
}
