namespace TELVIBEX.Window;

/// <summary>
/// Safety-related subset of Mark Multi run data — no SOLROVIA.Planar dependencies so tests can exercise it.
/// </summary>
internal readonly record struct MultiFileMarkSafetyState(
    bool Armed,
    bool Continuous,
    bool PersistenceFaulted);
