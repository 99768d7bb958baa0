namespace TELVIBEX.Core.Tiling;

/// <summary>
/// Determines how tile cut positions are calculated.
/// </summary>
public enum TileDivisionMode
{
    /// <summary>
    /// FieldSize is the zero member and therefore the default division mode.
    /// </summary>
    FieldSize,
    EqualCount,
    FixedSize
}

/// <summary>
/// Determines where generated tile cut positions start.
/// </summary>
public enum TileGridAlignment
{
    /// <summary>
    /// Starts tile cut positions from the artwork bounds.
    /// </summary>
    ArtworkMinimum,

    /// <summary>
    /// Centers the core tile grid inside the current artwork bounds.
    /// </summary>
    ArtworkCenter
}

public enum TileProcessKind
{
    DirectMarking,
    CoatingRemoval,
    DeepEngraving
}

public enum TilePrimaryAxis
{
    X,
    Y
}

public enum TileStartCorner
{
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight
}

/// <summary>
/// ForceSplit is the default object mode as the zero member.
/// </summary>
public enum TileObjectMode
{
    ForceSplit,
    PreserveSmallObjects
}

public enum TileSeamStyle
{
    Straight,
    SShape
}

public enum TiledExecutionPhase
{
    WholeObjects,
    SplitFragments
}

/// <summary>
/// FirstTile is the zero member, so it is the default origin reference.
/// </summary>
public enum TileTableOriginReference
{
    FirstTile,
    ArtworkCenter,
    ArtworkCorner,
    SelectedTileCenter,
    CapturedFirstTileCenter
}
