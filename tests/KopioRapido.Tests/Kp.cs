using System.Diagnostics;

namespace KopioRapido.Tests;

/// <summary>
/// Runs the built kp as a new process, the way a user starts it, inside a temporary home whose
/// config, state and plugin folders belong to the test alone. Telemetry is off unless a test
/// points it at its own server.
/// </summary>
public sealed class Kp : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("kp-test-").FullName;
    public Dictionary<string, string> Environment { get; } = new();

    public Kp()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment["HOME"] = Home;
        Environment["KP_CONFIG_HOME"] = Path.Combine(Home, ".config");
        Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        Environment["KP_TELEMETRY"] = "off";
        Environment["KP_REGISTRY_URL"] = "http://127.0.0.1:9/registry.json";
    }

    public string Home => Path.Combine(Root, "home");

    public string PluginsDirectory => Path.Combine(Home, ".config", "kopiorapido", "plugins");

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        using var process = Start(args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"kp {string.Join(' ', args)} did not finish");
        }
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Starts kp with its output redirected, for a command that runs until it is stopped.</summary>
    public Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "kp.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in Environment) start.Environment[key] = value;
        return Process.Start(start)!;
    }

    /// <summary>Writes a file under the root, creating its folders, with a fixed last-write time.</summary>
    public string Write(string relative, string content, DateTime? lastWriteUtc = null) =>
        WriteFile(PathOf(relative), content, lastWriteUtc);

    public static string WriteFile(string path, string content, DateTime? lastWriteUtc = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, lastWriteUtc ?? new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc));
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}
