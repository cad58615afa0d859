namespace KopioRapido.Services;

/// <summary>
/// Registered with the container; no caller uses a member yet.
/// </summary>
public interface IQuickScanService
{
}
