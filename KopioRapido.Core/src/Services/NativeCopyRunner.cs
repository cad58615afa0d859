/*
 * Copies a file or a directory, or mirrors a directory, by running the operating system's own copy
 * tool, and reports timing and size as a NativeCopyResult. Each public method chooses robocopy on
 * Windows and cp on other systems, or rsync for syncing outside Windows. The private runners build
 * an argument list plus a display command line and pass both to RunProcessAsync. That method
 * starts the process, waits with cancellation and judges success from the exit code. Only on
 * success does it call the runner's callback, which measures the destination to get the bytes and
 * files copied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace KopioRapido.Core.Services
{
  public class NativeCopyRunner
  {
    /// <summary>
    /// A failed run carries zero bytes, files and throughput, plus an error message and whatever
    /// output was read; CommandLine is only a readable form of the call.
    /// </summary>
    public record NativeCopyResult(
      string ToolName,
      string CommandLine,
      double DurationSeconds,
      long BytesCopied,
      int FilesCopied,
      double ThroughputMBps,
      bool Success,
      string? ErrorMessage = null,
      string? RawOutput = null
    );

    public async Task<NativeCopyResult> CopyFileAsync(string sourcePath, string destPath, CancellationToken ct = default)
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        return await RunRoboCopyFileAsync(sourcePath, destPath, ct);
      }
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
      {
        return await RunMacCpFileAsync(sourcePath, destPath, ct);
      }
      else
      {
        // Every platform other than Windows and macOS takes the Linux cp path.
        return await RunLinuxCpFileAsync(sourcePath, destPath, ct);
      }
    }

    public async Task<NativeCopyResult> CopyDirectoryAsync(string sourceDir, string destDir, int parallelThreads = 8, CancellationToken ct = default)
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        return await RunRoboCopyDirectoryAsync(sourceDir, destDir, parallelThreads, ct);
      }
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
      {
        return await RunMacCpDirectoryAsync(sourceDir, destDir, ct);
      }
      else
      {
        return await RunLinuxCpDirectoryAsync(sourceDir, destDir, ct);
      }
    }

    public async Task<NativeCopyResult> SyncDirectoryAsync(string sourceDir, string destDir, CancellationToken ct = default)
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        return await RunRoboCopyMirrorAsync(sourceDir, destDir, ct);
      }
      else
      {
        // Mirroring outside Windows, macOS included, goes through rsync.
        return await RunRsyncAsync(sourceDir, destDir, ct);
      }
    }

    private async Task<NativeCopyResult> RunRoboCopyFileAsync(string sourcePath, string destPath, CancellationToken ct)
    {
      var sourceDir = Path.GetDirectoryName(sourcePath)!;
      var fileName = Path.GetFileName(sourcePath);
      // robocopy copies by directory plus file name, so the file is always written under its
      // source name; for a destPath with another name it goes to a staging folder beside destPath
      // and is renamed from there.
      var renamed = !string.Equals(fileName, Path.GetFileName(destPath), StringComparison.OrdinalIgnoreCase);
      // The staging folder gets a name unique to this call, built from a new GUID without dashes.
      var destDir = renamed ? Path.Combine(Path.GetDirectoryName(destPath)!, $".kp-{Guid.NewGuid():N}") : Path.GetDirectoryName(destPath)!;
      Directory.CreateDirectory(destDir);

      var args = $"\"{sourceDir}\" \"{destDir}\" \"{fileName}\" /NJH /NJS /NDL /NC /NS /NP /R:1 /W:1";
      var cmdLine = $"robocopy {args}";
      // The quoted args string is only reported in the result; the process receives argList, one
      // element per argument, so paths with spaces need no quoting. /R:1 /W:1 means one retry
      // after a one-second wait.
      var argList = new[] { sourceDir, destDir, fileName, "/NJH", "/NJS", "/NDL", "/NC", "/NS", "/NP", "/R:1", "/W:1" };

      return await RunProcessAsync("robocopy", argList, cmdLine, ct, async () =>
      {
        if (renamed)
        {
          // The move overwrites any existing file at destPath, then the now-empty staging folder
          // is removed.
          File.Move(Path.Combine(destDir, fileName), destPath, overwrite: true);
          Directory.Delete(destDir);
        }
        var destInfo = new FileInfo(destPath);
        // A present destination counts as one file of its length; a missing one gives zero bytes
        // and zero files.
        return (destInfo.Exists ? destInfo.Length : 0, destInfo.Exists ? 1 : 0);
      });
    }

    private async Task<NativeCopyResult> RunRoboCopyDirectoryAsync(string sourceDir, string destDir, int threads, CancellationToken ct)
    {
      Directory.CreateDirectory(destDir);
      // /E includes subdirectories, even empty ones, and /MT sets the number of copy threads from
      // parallelThreads, which defaults to 8.
      var args = $"\"{sourceDir}\" \"{destDir}\" /E /MT:{threads} /NJH /NJS /R:1 /W:1";
      var cmdLine = $"robocopy {args}";
      var argList = new[] { sourceDir, destDir, "/E", $"/MT:{threads}", "/NJH", "/NJS", "/R:1", "/W:1" };

      return await RunProcessAsync("robocopy", argList, cmdLine, ct, async () =>
      {
        // Counts every file under destDir, so files already there before the copy are included in
        // the bytes and the throughput.
        return await GetDirectoryStats(destDir);
      });
    }

    private async Task<NativeCopyResult> RunRoboCopyMirrorAsync(string sourceDir, string destDir, CancellationToken ct)
    {
      Directory.CreateDirectory(destDir);
      // /MIR makes destDir match sourceDir and deletes destination files that are no longer in the
      // source; the thread count is fixed at 8 here.
      var args = $"\"{sourceDir}\" \"{destDir}\" /MIR /MT:8 /NJH /NJS /R:1 /W:1";
      var cmdLine = $"robocopy {args}";
      var argList = new[] { sourceDir, destDir, "/MIR", "/MT:8", "/NJH", "/NJS", "/R:1", "/W:1" };

      return await RunProcessAsync("robocopy", argList, cmdLine, ct, async () =>
      {
        return await GetDirectoryStats(destDir);
      });
    }

    private async Task<NativeCopyResult> RunMacCpFileAsync(string sourcePath, string destPath, CancellationToken ct)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
      // -p keeps the mode, ownership and timestamps of the source.
      var args = $"-p \"{sourcePath}\" \"{destPath}\"";
      var cmdLine = $"cp {args}";
      var argList = new[] { "-p", sourcePath, destPath };

      return await RunProcessAsync("cp", argList, cmdLine, ct, async () =>
      {
        var destInfo = new FileInfo(destPath);
        return (destInfo.Exists ? destInfo.Length : 0, destInfo.Exists ? 1 : 0);
      });
    }

    private async Task<NativeCopyResult> RunMacCpDirectoryAsync(string sourceDir, string destDir, CancellationToken ct)
    {
      // destDir is not created beforehand; if it already exists, cp -R places the source folder
      // inside it rather than copying only its contents.
      var args = $"-Rp \"{sourceDir}\" \"{destDir}\"";
      var cmdLine = $"cp {args}";
      var argList = new[] { "-Rp", sourceDir, destDir };

      return await RunProcessAsync("cp", argList, cmdLine, ct, async () =>
      {
        return await GetDirectoryStats(destDir);
      });
    }

    private async Task<NativeCopyResult> RunRsyncAsync(string sourceDir, string destDir, CancellationToken ct)
    {
      // The trailing slashes make rsync copy the contents of sourceDir into destDir rather than a
      // folder named after sourceDir. -a recurses and keeps attributes, and --delete removes
      // destination files that are absent from the source.
      var args = $"-a --delete \"{sourceDir}/\" \"{destDir}/\"";
      var cmdLine = $"rsync {args}";
      var argList = new[] { "-a", "--delete", $"{sourceDir}/", $"{destDir}/" };

      return await RunProcessAsync("rsync", argList, cmdLine, ct, async () =>
      {
        return await GetDirectoryStats(destDir);
      });
    }

    private async Task<NativeCopyResult> RunLinuxCpFileAsync(string sourcePath, string destPath, CancellationToken ct)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
      // --reflink=auto clones data blocks on file systems that support it and does a normal copy
      // elsewhere.
      var args = $"--reflink=auto -p \"{sourcePath}\" \"{destPath}\"";
      var cmdLine = $"cp {args}";
      var argList = new[] { "--reflink=auto", "-p", sourcePath, destPath };

      return await RunProcessAsync("cp", argList, cmdLine, ct, async () =>
      {
        var destInfo = new FileInfo(destPath);
        return (destInfo.Exists ? destInfo.Length : 0, destInfo.Exists ? 1 : 0);
      });
    }

    private async Task<NativeCopyResult> RunLinuxCpDirectoryAsync(string sourceDir, string destDir, CancellationToken ct)
    {
      var args = $"--reflink=auto -Rp \"{sourceDir}\" \"{destDir}\"";
      var cmdLine = $"cp {args}";
      var argList = new[] { "--reflink=auto", "-Rp", sourceDir, destDir };

      return await RunProcessAsync("cp", argList, cmdLine, ct, async () =>
      {
        return await GetDirectoryStats(destDir);
      });
    }

    /// <summary>
    /// getStatsFunc runs only after a successful exit, and its time is not in the duration because
    /// the stopwatch is stopped first.
    /// </summary>
    private async Task<NativeCopyResult> RunProcessAsync(string executable, IEnumerable<string> args, string cmdLine, CancellationToken ct, Func<Task<(long bytes, int files)>> getStatsFunc)
    {
      var toolName = GetToolDisplayName(executable);
      var sw = Stopwatch.StartNew();
      string? output = null;

      try
      {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
          FileName = executable,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          CreateNoWindow = true
        };
        foreach (var arg in args)
        {
          process.StartInfo.ArgumentList.Add(arg);
        }

        process.Start();

        // Both streams are drained at the same time while the process runs, so neither pipe can
        // fill and stall the tool.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();

        // Cancellation kills the child process and throws here, and is reported as a failed
        // result by the catch.
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }
        output = await outputTask;
        var error = await errorTask;
        sw.Stop();

        // robocopy exit codes 0–7 mean success, including "files copied", "extra files" and
        // "mismatched files"; 8 and above are errors. The other tools use 0 for success.
        bool success = executable == "robocopy" ? process.ExitCode < 8 : process.ExitCode == 0;

        if (!success)
        {
          // The message uses stderr, or stdout when stderr is empty.
          return new NativeCopyResult(toolName, cmdLine, sw.Elapsed.TotalSeconds, 0, 0, 0, false, $"Exit code {process.ExitCode}: {(string.IsNullOrEmpty(error) ? output : error)}", output);
        }

        var (bytes, files) = await getStatsFunc();
        // Throughput is in MiB per second: 104,857,600 bytes in 2 seconds gives 100 / 2 = 50.
        double mbSec = bytes > 0 ? (bytes / (1024.0 * 1024.0)) / sw.Elapsed.TotalSeconds : 0;

        return new NativeCopyResult(toolName, cmdLine, sw.Elapsed.TotalSeconds, bytes, files, mbSec, true, null, output);
      }
      catch (Exception ex)
      {
        sw.Stop();
        return new NativeCopyResult(toolName, cmdLine, sw.Elapsed.TotalSeconds, 0, 0, 0, false, ex.Message, output);
      }
    }

    private string GetToolDisplayName(string executable)
    {
      // cp is labelled macOS or Linux according to the current OS, and an unrecognised executable
      // is shown under its own name.
      return executable switch
      {
        "robocopy" => "RoboCopy",
        "cp" => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS cp" : "Linux cp",
        "rsync" => "rsync",
        _ => executable
      };
    }

    private async Task<(long bytes, int files)> GetDirectoryStats(string path)
    {
      // A missing destination counts as nothing copied.
      if (!Directory.Exists(path)) return (0, 0);
      long totalBytes = 0;
      int fileCount = 0;
      await Task.Run(() =>
      {
        // The walk runs on a pool thread, and a file whose size can't be read is skipped, so the
        // totals can be lower than what was copied.
        foreach (var f in FileSystemWalker.EnumerateFiles(path))
        {
          try
          {
            var info = new FileInfo(f);
            totalBytes += info.Length;
            fileCount++;
          }
          catch { }
        }
      });
      return (totalBytes, fileCount);
    }
  }
}
