/*
 * Image kinds are numbered 0 to 8: three depth variants, five colored variants, then
 * SurfaceNormal.
 */
namespace TELVIBEX.Occt;

public enum StdSelect_TypeOfSelectionImage : int
{ 
    NormalizedDepth,
    NormalizedDepthInverted,
    UnnormalizedDepth,
    ColoredDetectedObject,
    ColoredEntity,
    ColoredEntityType,
    ColoredOwner,
    ColoredSelectionMode,
    SurfaceNormal,
}
