/*
 * Two outcomes an unload can report: success or failure.
 */
namespace KopioRapido.Plugins.Host;

public enum UnloadStatus
{
    Success,
    Failed
}
