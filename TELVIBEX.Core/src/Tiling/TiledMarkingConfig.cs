/*
 * Holds the user-editable settings for tiled marking: grid counts, tile and seam sizes,
 * compensation, start corner, table direction and platform origin. Validate checks them together
 * and throws ArgumentException for the first problem found. Clone gives an independent copy that
 * includes the compensation profile. The start corner is stored in one frame and converted to and
 * from the platform frame by flipping bits according to the table's X and Y directions.
 * TiledMarkingBounds and TiledMarkingTile are immutable holders for a tile's rectangles, centres,
 * table position and offsets.
 */
namespace TELVIBEX.Core.Tiling;

public sealed class TiledMarkingConfig
{
    public int EqualColumns { get; set; } = 2;
    public int EqualRows { get; set; } = 2;
    public double SeamWidthMm { get; set; } = 1.0;
    public double SeamPeriodMm { get; set; } = 10.0;
    public double TileWidthMm { get; set; } = 50.0;
    public double TileHeightMm { get; set; } = 50.0;
    public bool SnakeOrder { get; set; } = true;
    /// <summary>
    /// Each direction must be +1 or -1; both Validate and the start-corner conversion enforce this,
    /// and both axes default to -1.
    /// </summary>
    public int TableDirectionX { get; set; } = -1;
    public int TableDirectionY { get; set; } = -1;
    public TileDivisionMode DivisionMode { get; set; }
    public TilePrimaryAxis PrimaryAxis { get; set; }
    public TileObjectMode ObjectMode { get; set; }
    public bool SelectedBlockOnly { get; set; }
    public int SelectedColumn { get; set; }
    public int SelectedRow { get; set; }
    public TileSeamStyle SeamStyle { get; set; }
    public bool CompensationEnabled { get; set; }
    public TiledCompensationProfile? Compensation { get; set; }
    /// <summary>Fixed X seam margin in mm.</summary>
    public double OverlapX { get; set; }
    /// <summary>Fixed Y seam margin in mm.</summary>
    public double OverlapY { get; set; }
    public TileProcessKind ProcessKind { get; set; }
    public bool ManualMargin { get; set; }
    public TileStartCorner StartCorner { get; set; }
    public int? StartColumn { get; set; }
    public int? StartRow { get; set; }
    public TileGridAlignment GridAlignment { get; set; }
    public TileTableOriginReference TableOriginReference { get; set; }
    public TileStartCorner WorkpieceCorner { get; set; }
    /// <summary>X coordinate of the platform positioning origin.</summary>
    public double TableOriginX { get; set; }
    /// <summary>Y coordinate of the platform positioning origin.</summary>
    public double TableOriginY { get; set; }

    /// <summary>Returns the start corner mapped into the platform coordinate frame.</summary>
    public TileStartCorner GetPlatformStartCorner() => ConvertStartCorner(StartCorner);

    /// <summary>Stores a platform-frame selection as the start corner.</summary>
    public void SetPlatformStartCorner(TileStartCorner corner) => StartCorner = ConvertStartCorner(corner);

    private TileStartCorner ConvertStartCorner(TileStartCorner corner)
    {
        // Casting to long before Math.Abs stops int.MinValue from overflowing, so that value
        // simply fails the check.
        if (!Enum.IsDefined(corner) || Math.Abs((long)TableDirectionX) != 1 || Math.Abs((long)TableDirectionY) != 1)
            throw new ArgumentException("Invalid start corner or table direction.");
        // XOR with bit 0 for a negative X direction and bit 1 for a negative Y direction is its
        // own inverse, so the getter and setter share it. For example, corner value 1 with X = -1
        // and Y = +1 becomes 0, and converting 0 back gives 1.
        return (TileStartCorner)((int)corner ^ (TableDirectionX < 0 ? 1 : 0) ^ (TableDirectionY < 0 ? 2 : 0));
    }

    public TiledMarkingConfig Clone()
    {
        // MemberwiseClone copies the value settings; the compensation profile is the only
        // reference, so it is cloned to keep edits to the copy away from this instance.
        var c = (TiledMarkingConfig)MemberwiseClone();
        c.Compensation = Compensation?.Clone();
        return c;
    }
    public void Validate()
    {
        if (!Enum.IsDefined(DivisionMode) || !Enum.IsDefined(PrimaryAxis) || !Enum.IsDefined(ObjectMode) || !Enum.IsDefined(SeamStyle))
            throw new ArgumentException("Invalid tiling mode.");
        // The product is taken in long so large counts cannot wrap; 64 by 64 (4096 tiles) passes,
        // and 65 by 64 fails.
        if (EqualColumns < 1 || EqualRows < 1 || (long)EqualColumns * EqualRows > 4096)
            throw new ArgumentException("Equal-count tiling requires positive row/column counts within the tile limit.");
        if (!double.IsFinite(SeamWidthMm) || SeamWidthMm <= 0 || !double.IsFinite(SeamPeriodMm) || SeamPeriodMm <= 0)
            throw new ArgumentException("Seam width and period must be positive finite millimeters.");
        // This check runs before the in-place single-tile check, so a missing profile is reported
        // first.
        if (CompensationEnabled && Compensation == null) throw new ArgumentException("Create or load a block compensation profile first.");
        if (TableOriginReference == TileTableOriginReference.SelectedTileCenter)
        {
            // A fixed platform-centre/single-tile footprint cannot coexist with compensation that
            // would regenerate a different source-derived footprint. Keep the guard in command
            // construction, not only in a button's IsEnabled state.
            if (!SelectedBlockOnly || CompensationEnabled)
                throw new ArgumentException("原地单块试打必须仅加工选中块，并关闭块补偿。请先退出原地试打再设置整图加工。");
        }
        // A profile that is present is validated even when CompensationEnabled is false.
        Compensation?.Validate();
        if (!double.IsFinite(TileWidthMm) || !double.IsFinite(TileHeightMm) || TileWidthMm <= 0 || TileHeightMm <= 0)
            throw new ArgumentException("分图宽度和高度必须大于 0。");
        // Margins may be zero but must be strictly smaller than the tile size on the same axis; 50
        // mm tiles allow margins up to just under 50 mm.
        if (!double.IsFinite(OverlapX) || !double.IsFinite(OverlapY) || OverlapX < 0 || OverlapY < 0 || OverlapX >= TileWidthMm || OverlapY >= TileHeightMm)
            throw new ArgumentException("接缝余量必须小于分图尺寸，且不能为负数。");
        if (!double.IsFinite(TableOriginX) || !double.IsFinite(TableOriginY))
            throw new ArgumentException("XY 起点必须是有效坐标。");
        if (Math.Abs((long)TableDirectionX) != 1 || Math.Abs((long)TableDirectionY) != 1)
            throw new ArgumentException("XY 移动方向必须为 +1 或 -1。");
        if (!Enum.IsDefined(StartCorner) || !Enum.IsDefined(WorkpieceCorner))
            throw new ArgumentException("请选择有效的分图起点。");
        if (!Enum.IsDefined(GridAlignment) || !Enum.IsDefined(TableOriginReference))
            throw new ArgumentException("请选择有效的分图对齐方式和平台定位基准。");
        if (!Enum.IsDefined(ProcessKind))
            throw new ArgumentException("请选择有效的工艺类型。");
    }
}

/// <summary>
/// No ordering between min and max is enforced, so Width or Height goes negative if the corners are
/// swapped.
/// </summary>
public readonly struct TiledMarkingBounds
{
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    public TiledMarkingBounds(double minX, double minY, double maxX, double maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }
}

public sealed class TiledMarkingTile
{
    public int Index { get; }
    internal int DefaultVisitIndex { get; }
    public int Column { get; }
    public int Row { get; }
    public double CenterX { get; }
    public double CenterY { get; }
    public double TableX { get; }
    public double TableY { get; }
    public double OffsetX { get; }
    public double OffsetY { get; }
    public double RotationDegrees { get; }
    /// <summary>
    /// The marking centre is the nominal centre shifted by the stored offset; the offset is zero
    /// unless one is given.
    /// </summary>
    public double MarkCenterX => CenterX + OffsetX;
    public double MarkCenterY => CenterY + OffsetY;
    public TiledMarkingBounds Bounds { get; }
    public TiledMarkingBounds FieldBounds { get; }
    internal bool IncludeMaxX { get; }
    internal bool IncludeMaxY { get; }

    /// <summary>
    /// DefaultVisitIndex falls back to the tile index when none is passed, and offsets and rotation
    /// default to zero.
    /// </summary>
    internal TiledMarkingTile(int index, int column, int row, double centerX, double centerY, double tableX, double tableY,
        TiledMarkingBounds bounds, TiledMarkingBounds fieldBounds, bool includeMaxX, bool includeMaxY,
        double offsetX = 0, double offsetY = 0, double rotationDegrees = 0, int? defaultVisitIndex = null)
    { Index = index; DefaultVisitIndex = defaultVisitIndex ?? index; Column = column; Row = row; CenterX = centerX; CenterY = centerY; TableX = tableX; TableY = tableY; OffsetX = offsetX; OffsetY = offsetY; RotationDegrees = rotationDegrees; Bounds = bounds; FieldBounds = fieldBounds; IncludeMaxX = includeMaxX; IncludeMaxY = includeMaxY; }
}
