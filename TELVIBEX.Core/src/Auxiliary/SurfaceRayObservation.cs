namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// What one occlusion ray of FrozenSurfaceRaycaster.Observe found: whether it crossed the target,
/// how far before the point the first crossing lies and how far the point is from the nearest
/// crossing (both in world millimetres).
/// </summary>
public readonly record struct SurfaceRayObservation(bool HasIntersection, double FrontOffsetMm,
    double SurfaceDistanceMm);
