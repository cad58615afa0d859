namespace KopioRapido.Models;

/// <summary>
/// Kind of transfer an operation performs. Stored as an int in the Operations table, so the
/// numeric values stay fixed.
/// </summary>
public enum CopyOperationType
{
    Copy = 0,
    Move = 1,
    Sync = 2,
    Mirror = 3,
    BiDirectionalSync = 4
}
