/*
 * Names the mesh interchange formats a loader can use, and defines a plain struct of counters that
 * reports how exact-bounds work was scheduled (parallel or serial) and how many parts and copies
 * were handled.
 */
#pragma warning disable 649

namespace TELVIBEX.Occt.Helper;

public enum DataExchangeFormat
{
    Obj,
    Gltf,
    Ply,
    Vrml,
}

/// <summary>Managed snapshot of exact/adaptive robust-bounds scheduling.</summary>
public struct ExactBoundsStatistics
{
    public bool UsedParallel;
    public bool SerialFallback;
    public int WorkerCount;
    public int PartCount;
    public int Produced;
    public int Processed;
    public int MaximumLiveCopies;
    public int LiveCopiesAfter;
    public int ActiveWorkersAfter;
    public int PendingCopiesAfter;
    public int FailureStage;
    public int ConservativePartCount;
    public int PrunedParts;
}
