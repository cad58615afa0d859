/*
 * Lists the three outcomes a plugin download can report.
 */
namespace KopioRapido.Plugins.Host;

public enum DownloadStatus
{
    Success,
    ChecksumMismatch,
    Failed
}
