using KopioRapido.CLI;
using KopioRapido.Models;
using Microsoft.Extensions.DependencyInjection;

namespace KopioRapido.Tests;

/// <summary>
/// The services ServiceConfiguration builds for a temporary state directory, with a work folder
/// beside it.
/// </summary>
public sealed class Engine : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("kp-engine-").FullName;

    public Engine()
    {
        StateDirectory = Path.Combine(Root, "state");
        Services = ServiceConfiguration.ConfigureServices(StateDirectory);
    }

    public string StateDirectory { get; }

    public IServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public string Write(string relative, string content, DateTime? lastWriteUtc = null) =>
        Kp.WriteFile(PathOf(relative), content, lastWriteUtc);

    public string WriteBytes(string relative, int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(PathOf(relative));

    public void Dispose()
    {
        (Services as IAsyncDisposable)?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

/// <summary>Reports on the copying thread, so a test can act at an exact point of a run.</summary>
public sealed class InlineProgress(Action<FileTransferProgress> report) : IProgress<FileTransferProgress>
{
    public void Report(FileTransferProgress value) => report(value);
}
