namespace KopioRapido.Plugins.Api;

/// <summary>
/// Handles a plugin-provided CLI command.
/// Host invokes this when the user runs: kopio plugin &lt;commandPath&gt;
/// </summary>
public interface IPluginCommandHandler
{
    /// <summary>
    /// Command path, e.g. "clean" for "kopio plugin clean".
    /// </summary>
    string CommandPath { get; }

    /// <summary>
    /// Human-readable description of the command.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Execute the command. Return exit code, 0 = success.
    /// </summary>
    Task<int> HandleAsync(string[] args, CancellationToken ct = default);
}
