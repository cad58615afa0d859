/*
 * Empty implementation of the interface; it holds no state.
 */
namespace KopioRapido.Services;

public class QuickScanService : IQuickScanService
{
}
