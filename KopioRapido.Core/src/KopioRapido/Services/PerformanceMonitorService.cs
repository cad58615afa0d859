/*
 * Empty class implementing the interface, adding no members or state.
 */
namespace KopioRapido.Services;

public class PerformanceMonitorService : IPerformanceMonitorService
{
}
