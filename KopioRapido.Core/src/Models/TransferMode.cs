namespace KopioRapido.Models;

/// <summary>
/// How a strategy moves the bytes. Cast to int and stored in HistoricalPerformance.Strategy, so
/// the numeric values must never change.
/// </summary>
public enum TransferMode
{
    Standard = 0,
    Parallel = 1,
    CopyOnWrite = 2
}
