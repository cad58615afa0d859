/*
 * Two outcomes an install step can report: success or failure.
 */
namespace KopioRapido.Plugins.Host;

public enum InstallStatus
{
    Success,
    Failed
}
