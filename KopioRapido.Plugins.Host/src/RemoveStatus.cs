/*
 * Two outcomes a removal can report: success or failure.
 */
namespace KopioRapido.Plugins.Host;

public enum RemoveStatus
{
    Success,
    Failed
}
