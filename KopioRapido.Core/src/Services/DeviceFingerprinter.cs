/*
 * Produces a stable device identifier by reading a platform-specific machine ID and returning its
 * SHA-256 hash as lowercase hex. GetDeviceId picks the reader for the current OS. Each reader
 * prefixes its result with a platform tag, and if its lookup fails it returns that tag plus the
 * machine name instead. The Windows and macOS readers parse the output of an external command run
 * through RunCommand, while the Linux reader reads machine-id files directly; HashString then
 * turns the chosen string into the digest.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace KopioRapido.Core.Services
{
  public class DeviceFingerprinter
  {
    /// <summary>
    /// Callers see only the hash, never the raw ID, and the same input always gives the same 64 hex
    /// characters.
    /// </summary>
    public string GetDeviceId()
    {
      var deviceId = GetPlatformDeviceId();
      return HashString(deviceId);
    }

    private string GetPlatformDeviceId()
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        return GetWindowsDeviceId();
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        return GetMacDeviceId();
      else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        return GetLinuxDeviceId();

      // Reached on any OS other than these three, so the result then depends only on the machine
      // name.
      return $"UNKNOWN_DEVICE_{Environment.MachineName}";
    }

    private string GetWindowsDeviceId()
    {
      try
      {
        var output = RunCommand("wmic", "csproduct get uuid");
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
          var trimmed = line.Trim();
          // Skips the header row of the wmic listing; the length check of more than 20 characters
          // passes a dashed UUID (36 characters) and drops short or stray lines.
          if (!string.Equals(trimmed, "UUID", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 20)
          {
            return $"WIN-{trimmed}";
          }
        }
      }
      catch { }
      return $"WIN-FALLBACK-{Environment.MachineName}";
    }

    private string GetMacDeviceId()
    {
      try
      {
        var output = RunCommand("ioreg", "-d2 -c IOPlatformExpertDevice");
        var lines = output.Split('\n');
        foreach (var line in lines)
        {
          // ioreg prints this property as a key = "value" line, so the part after '=' has its
          // spaces and quotes trimmed.
          if (line.Contains("IOPlatformUUID"))
          {
            var parts = line.Split('=');
            if (parts.Length > 1)
              return $"MAC-{parts[1].Trim().Trim('"')}";
          }
        }
      }
      catch { }
      return $"MAC-FALLBACK-{Environment.MachineName}";
    }

    private string GetLinuxDeviceId()
    {
      try
      {
        // The files are tried in order and the first one present wins; if reading that file
        // throws, the next file is not tried and the fallback is used.
        if (File.Exists("/etc/machine-id"))
          return $"LINUX-{File.ReadAllText("/etc/machine-id").Trim()}";
        if (File.Exists("/var/lib/dbus/machine-id"))
          return $"LINUX-{File.ReadAllText("/var/lib/dbus/machine-id").Trim()}";
        if (File.Exists("/sys/class/dmi/id/product_uuid"))
          return $"LINUX-{File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim()}";
      }
      catch { }
      return $"LINUX-FALLBACK-{Environment.MachineName}";
    }

    private string RunCommand(string fileName, string arguments)
    {
      try
      {
        using var proc = new Process
        {
          StartInfo = new ProcessStartInfo
          {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
          }
        };
        proc.Start();
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        return output;
      }
      catch
      {
        // An empty output makes the caller's loop find nothing, so the caller returns its fallback
        // ID.
        return string.Empty;
      }
    }

    private string HashString(string input)
    {
      using var sha256 = SHA256.Create();
      var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
      var builder = new StringBuilder();
      foreach (var b in bytes)
      {
        // Each byte becomes two lowercase hex digits, for example 0x0a becomes "0a".
        builder.Append(b.ToString("x2"));
      }
      return builder.ToString();
    }
  }
}
