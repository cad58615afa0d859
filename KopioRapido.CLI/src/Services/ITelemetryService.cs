/*
 * Declares the contract for recording command and transfer usage, plugin names, and flushing
 * recorded data.
 */
namespace KopioRapido.CLI.Services;

public interface ITelemetryService
{
    bool Enabled { get; }
    void RecordCommand(string command);
    void RecordTransfer(string operationType, string transport, long bytes, long files);
    Task FlushAsync();
    void SetPlugins(IEnumerable<string> plugins);
}
