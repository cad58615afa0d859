/*
 * Outcomes of a reload: silent, full, or failed.
 */
namespace KopioRapido.Plugins.Host;

public enum ReloadStatus
{
    SilentReload,
    FullReload,
    Failed
}
