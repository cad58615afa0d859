namespace KopioRapido.Models;

/// <summary>
/// Severity of an operation log line written through ILoggingService.
/// </summary>
public enum LogLevel
{
    Info,
    Warning,
    Error
}
