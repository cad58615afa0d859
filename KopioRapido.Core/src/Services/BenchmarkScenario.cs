namespace KopioRapido.Core.Services;

/// <summary>
/// Scenarios of the comparison benchmark. All is 0, so a bare --compare runs every scenario.
/// </summary>
public enum BenchmarkScenario
{
    All = 0,
    LargeFile,
    SmallFiles,
    CoW,
    Resume,
    Move,
    MoveCrossVolume,
    SyncDelta,
    MirrorDelete,
    BiDirectional,
    Network
}
