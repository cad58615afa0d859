/*
 * Outcomes of a load attempt, with already-loaded and disabled kept apart from failure.
 */
namespace KopioRapido.Plugins.Host;

public enum LoadStatus
{
    Success,
    AlreadyLoaded,
    Disabled,
    Failed
}
