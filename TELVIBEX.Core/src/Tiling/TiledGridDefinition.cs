namespace TELVIBEX.Core.Tiling;

/// <summary>
/// Explicit transverse grid used by the tiling runtime.
/// </summary>
public sealed record TiledGridDefinition(
    double MinX,
    double MinY,
    double Width,
    double Height,
    int Columns,
    int Rows,
    double TileWidth,
    double TileHeight,
    double PitchX,
    double PitchY,
    double OriginX,
    double OriginY,
    int DirectionX,
    int DirectionY,
    TileTableOriginReference Reference,
    TileStartCorner Corner,
    double ReferenceX,
    double ReferenceY,
    double GridMinimumX,
    double GridMinimumY);
