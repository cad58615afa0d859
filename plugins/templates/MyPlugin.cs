using System.Text.Json;
using KopioRapido.Plugins.Api;

namespace YourPluginName;

/// <summary>
/// Adds the command `kp your-plugin-name [words...]`, which counts the words and letters it is given.
/// </summary>
public class YourPluginNamePlugin : IKopioRapidoPlugin, IPluginCommandHandler, IPluginContextAware
{
    public PluginInfo Info { get; private set; } = new() { Name = "your-plugin-name" };

    public string CommandPath => "your-plugin-name";

    public string Description => "Count the words and letters of the arguments";

    /// <summary>The host hands over the plugin's folder; its plugin.json becomes Info.</summary>
    public void SetContext(PluginConfig config)
    {
        var manifest = Path.Combine(config.PluginDirectory ?? string.Empty, "plugin.json");
        if (File.Exists(manifest))
            Info = JsonSerializer.Deserialize<PluginInfo>(File.ReadAllText(manifest), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Info;
    }

    public Task Initialize(IServiceProvider services) => Task.CompletedTask;

    public Task<PluginCapabilities> GetCapabilities() => Task.FromResult(PluginCapabilities.CliCommand);

    public Task OnReload() => Task.CompletedTask;

    public Task Dispose() => Task.CompletedTask;

    public Task<int> HandleAsync(string[] args, CancellationToken ct = default)
    {
        Console.WriteLine($"{args.Length} word(s), {args.Sum(a => a.Count(char.IsLetter))} letter(s)");
        return Task.FromResult(0);
    }
}
