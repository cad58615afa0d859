using KopioRapido.Models;

namespace KopioRapido.Services;

/// <summary>
/// Per-operation log lines.
/// </summary>
public interface ILoggingService
{
    Task LogAsync(string operationId, LogLevel level, string message);
    void SetConsoleLoggingEnabled(bool enabled);
}
