/*
 * Lays out a marking job as a grid of overlapping laser fields. CreatePlanCore gathers and checks
 * every track, picks the bounds to tile, and sizes and orders the grid cells. It then maps each
 * tile center to a table position, with optional per-block compensation. The public entry points
 * differ only in the bounds they pass in: none, a declared workpiece, a reference plan's bounds,
 * or a placeholder track for layout-only plans. TiledSeamGeometry supplies the sampled sine used
 * for S-shaped seams, and its precision limit is checked here before tiles are built.
 * CreatePlanCore works on a clone of the config, and InitializeOptions finishes each resulting
 * plan.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Tiling;

public static class TiledSeamGeometry
{
    /// <summary>
    /// Number of sine samples per seam period; the planner uses it to bound seam sample counts.
    /// </summary>
    public const int SamplesPerPeriod = 32;
    /// <summary>
    /// Gives the seam's sideways offset at a coordinate by interpolating linearly between the two
    /// nearest samples of a sine with amplitude width/2. For example, coordinate = period/4 gives
    /// phase 8, index 8 and t 0, so the result is width/2 · sin(π/2) = width/2.
    /// </summary>
    public static double Offset(double coordinate, double width, double period)
    {
        double phase = coordinate / period * SamplesPerPeriod;
        // Keeping |phase| under 9e15 (just below 2^53) lets Floor and the subtraction that follows
        // keep the fractional part meaningful; the planner rejects jobs past this same limit up
        // front.
        if (!double.IsFinite(phase) || Math.Abs(phase) > 9.0E15) throw new ArgumentException("S-seam coordinates exceed the supported precision.");
        double index = Math.Floor(phase);
        double t = phase - index;
        return width / 2.0 * ((1.0 - t) * Math.Sin(index * 2.0 * Math.PI / SamplesPerPeriod) + t * Math.Sin((index + 1.0) * 2.0 * Math.PI / SamplesPerPeriod));
    }
    /// <summary>
    /// Yields points along a seam line at a fixed X (vertical) or Y, from min to max. A straight
    /// seam gives just its two end points.
    /// </summary>
    public static IEnumerable<Pnt> PreviewLine(bool vertical, double at, double min, double max, TileSeamStyle style, double width, double period)
    {
        // The S-shape gets one segment per sample step, clamped to 2..256 segments. For example,
        // span 10 with period 5 gives 64 segments, so 65 points are yielded.
        int count = style == TileSeamStyle.SShape ? (int)Math.Clamp(Math.Ceiling((max - min) / period * SamplesPerPeriod), 2, 256) : 1;
        for (int i = 0; i <= count; i++)
        {
            double along = min + (max - min) * i / count;
            double coordinate = at + (style == TileSeamStyle.SShape ? Offset(along, width, period) : 0);
            yield return vertical ? new Pnt(coordinate, along, 0) : new Pnt(along, coordinate, 0);
        }
    }
}

public static class TiledMarkingPlanner
{
    public const int MaximumTiles = 4096;
    public const int MaximumSourcePoints = 2000000;
    public const int MaximumTilePoints = 2000000;
    public const int MaximumTracks = 200000;

    /// <summary>
    /// Builds a layout-only plan with no workpiece from a single point at the origin. The zero-size
    /// extent then gives one column and one row.
    /// </summary>
    public static TiledMarkingPlan CreateEmptyArtworkLayoutPlan(TiledMarkingConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        TiledMarkingConfig hypothetical = config.Clone();
        // Selecting cell 0,0 guarantees a valid selection for single-block mode, because the grid
        // always has at least one cell.
        hypothetical.DivisionMode = TileDivisionMode.FieldSize;
        hypothetical.SelectedColumn = hypothetical.SelectedRow = 0;
        var hypotheticalTrack = new LaserTrack { Points = [new Pnt(0, 0, 0)] };
        // The single dummy point keeps the source point count non-zero so planning does not reject
        // the job; the result is passed through WithoutMarkingSources.
        return CreatePlanCore([new TELVIBEXPenGroup { Tracks = [hypotheticalTrack] }], hypothetical, null, default).WithoutMarkingSources();
    }

    public static TiledMarkingPlan CreateLayoutPlan(double workpieceWidthMm, double workpieceHeightMm, TiledMarkingConfig config)
    {
        var workpiece = WorkpieceBounds(workpieceWidthMm, workpieceHeightMm);
        // This diagonal spans the whole workpiece, so it passes the containment check and supplies
        // a point count for a plan that only needs layout.
        var placeholder = new LaserTrack { Points = [new Pnt(0, 0, 0), new Pnt(workpieceWidthMm, workpieceHeightMm, 0)] };
        return CreatePlanCore([new TELVIBEXPenGroup { Tracks = [placeholder] }], config, workpiece, default).WithoutMarkingSources();
    }

    public static TiledMarkingPlan CreateWorkpiecePlan(IReadOnlyList<TELVIBEXPenGroup> groups, double workpieceWidthMm, double workpieceHeightMm, TiledMarkingConfig config, CancellationToken cancellationToken = default)
        => CreatePlanCore(groups, config, WorkpieceBounds(workpieceWidthMm, workpieceHeightMm), cancellationToken);

    private static TiledMarkingBounds WorkpieceBounds(double width, double height)
    {
        // Rejects NaN, infinities, zero and negative sizes; the workpiece always starts at 0,0.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) throw new ArgumentException("The workpiece width and height must be positive finite millimeters.");
        return new TiledMarkingBounds(0, 0, width, height);
    }

    public static TiledMarkingPlan CreatePlan(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingConfig config, CancellationToken cancellationToken = default)
        => CreatePlanCore(groups, config, null, cancellationToken);

    /// <summary>
    /// Reuses a reference plan's bounds as the layout bounds so the new grid matches it. They act
    /// as a workpiece (containment check, equal-count allowed) only if the reference plan had one.
    /// </summary>
    public static TiledMarkingPlan CreatePlanWithLayoutBounds(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingConfig config, TiledMarkingPlan referencePlan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(referencePlan);
        return CreatePlanCore(groups, config, referencePlan.HasFixedWorkpieceBounds ? referencePlan.Bounds : null, cancellationToken, referencePlan.Bounds);
    }

    private static TiledMarkingPlan CreatePlanCore(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingConfig config, TiledMarkingBounds? workpiece, CancellationToken cancellationToken, TiledMarkingBounds? layoutBounds = null)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(config);
        // The clone is mutated below (tile size in equal-count mode, cleared start cell) without
        // touching the caller's config, and it is handed to InitializeOptions.
        config = config.Clone();
        config.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        var source = new List<TiledMarkingPlan.SourceGroup>();
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        // The point total is a long so it cannot wrap before the limit check.
        long sourcePoints = 0; int trackCount = 0;
        foreach (var rawGroup in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null group is an error, while null tracks below are only skipped.
            if (rawGroup is null) throw new ArgumentException("分图笔组不能为空。", nameof(groups));
            var sourceGroup = new TiledMarkingPlan.SourceGroup { Parameters = CopyGroup(rawGroup) };
            foreach (var track in rawGroup.Tracks ?? [])
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (track is null) continue;
                if (track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite) throw new ArgumentException("分图暂不支持延时或 IO 对象，请先移出加工选择。");
                // Tracks with no points are skipped and not counted toward the track limit.
                if (track.Points is not { Count: > 0 }) continue;
                sourcePoints += track.Points.Count;
                if (sourcePoints > MaximumSourcePoints || ++trackCount > MaximumTracks) throw new ArgumentException("轨迹过多，请减少本次分图选择后重试。");
                // Per-point grayscale data, when present, must have exactly one value per point.
                if (track.PointGrayscales is not null && track.PointGrayscales.Count != track.Points.Count) throw new ArgumentException("轨迹灰度数据与坐标不匹配。");
                double tMinX = double.PositiveInfinity, tMinY = double.PositiveInfinity;
                double tMaxX = double.NegativeInfinity, tMaxY = double.NegativeInfinity;
                for (int iPoint = 0; iPoint < track.Points.Count; iPoint++)
                {
                    // Cancellation is polled every 1024 points (indices 0, 1024, 2048, …) to keep
                    // the check cheap on long tracks.
                    if ((iPoint & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
                    var p = track.Points[iPoint];
                    if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) throw new ArgumentException("轨迹包含无效的 XYZ 坐标。");
                    tMinX = Math.Min(tMinX, p.X); tMinY = Math.Min(tMinY, p.Y);
                    tMaxX = Math.Max(tMaxX, p.X); tMaxY = Math.Max(tMaxY, p.Y);
                }
                // Z is checked to be finite but only X/Y feed the bounds; each track keeps its own
                // box for later tile matching.
                sourceGroup.Tracks.Add(new TiledMarkingPlan.SourceTrack { Track = track, Bounds = new TiledMarkingBounds(tMinX, tMinY, tMaxX, tMaxY) });
                minX = Math.Min(minX, tMinX); minY = Math.Min(minY, tMinY);
                maxX = Math.Max(maxX, tMaxX); maxY = Math.Max(maxY, tMaxY);
            }
            // Groups left with no usable tracks are dropped from the plan.
            if (sourceGroup.Tracks.Count > 0) source.Add(sourceGroup);
        }
        if (sourcePoints == 0) throw new ArgumentException("没有可分图的标刻轨迹。");
        // Only a declared workpiece enforces containment; the exception's Data carries both boxes
        // so callers can show the overflow.
        if (workpiece is { } declared && (minX < declared.MinX || minY < declared.MinY || maxX > declared.MaxX || maxY > declared.MaxY))
            throw new ArgumentException("Artwork extends outside the declared workpiece. Place all marking tracks within 0..width and 0..height millimeters.")
            { Data = { ["Tiling.ArtworkBounds"] = new TiledMarkingBounds(minX, minY, maxX, maxY), ["Tiling.WorkpieceBounds"] = declared } };
        // Bounds precedence: explicit layout bounds, then the workpiece, then the artwork's own
        // extent.
        var bounds = layoutBounds ?? workpiece ?? new TiledMarkingBounds(minX, minY, maxX, maxY);
        bool equalCount = config.DivisionMode == TileDivisionMode.EqualCount;
        bool fixedWithWorkpieceSpan = workpiece is not null && config.DivisionMode == TileDivisionMode.FieldSize;
        if (equalCount)
        {
            if (workpiece is null) throw new ArgumentException("Equal-count tiling requires a fixed workpiece.");
            // An equal-count field is one share of the span plus the overlap, when there is more
            // than one block. For example, width 300, 3 columns and overlap 2 give 102; with a 100
            // mm field this throws.
            double exactFieldW = bounds.Width / config.EqualColumns + (config.EqualColumns > 1 ? config.OverlapX : 0);
            double exactFieldH = bounds.Height / config.EqualRows + (config.EqualRows > 1 ? config.OverlapY : 0);
            if (exactFieldW > config.TileWidthMm + 1e-9 || exactFieldH > config.TileHeightMm + 1e-9)
                throw new ArgumentException("The equal-count blocks exceed the configured single-field size. Increase the block counts.");
            // From here on the computed field size replaces the configured one.
            config.TileWidthMm = exactFieldW; config.TileHeightMm = exactFieldH;
        }
        double pitchX = config.TileWidthMm - config.OverlapX, pitchY = config.TileHeightMm - config.OverlapY;
        // Columns are counted so that the fields, stepped by the pitch, cover the span, with at
        // least one column. For example, width 250, tile 100 and overlap 5 give pitch 95, 245/95 ≈
        // 2.58, so 3 columns.
        double columnsD = equalCount ? config.EqualColumns : Math.Max(1, Math.Ceiling((bounds.Width - config.OverlapX) / pitchX));
        double rowsD = equalCount ? config.EqualRows : Math.Max(1, Math.Ceiling((bounds.Height - config.OverlapY) / pitchY));
        // A non-finite count (for example from a zero pitch) and grids over MaximumTiles are both
        // rejected before the casts below.
        if (!double.IsFinite(columnsD) || !double.IsFinite(rowsD) || columnsD * rowsD > MaximumTiles)
            throw new ArgumentException($"分图不能超过 {MaximumTiles} 块，请增大分图尺寸。");
        int columns = (int)columnsD, rows = (int)rowsD;
        if (config.SelectedBlockOnly && (config.SelectedColumn < 0 || config.SelectedColumn >= columns || config.SelectedRow < 0 || config.SelectedRow >= rows))
            throw new ArgumentException("Select an existing block for single-block processing.");
        // Equal count steps by an equal share. A fixed tile size on a workpiece spreads the tiles
        // so the first starts at MinX and the last ends at MaxX: width 250, tile 100 and 3 columns
        // give a stride of 75. Otherwise the stride is the pitch.
        double strideX = equalCount ? bounds.Width / columns : fixedWithWorkpieceSpan ? (columns == 1 ? 0 : (bounds.Width - config.TileWidthMm) / (columns - 1)) : pitchX;
        double strideY = equalCount ? bounds.Height / rows : fixedWithWorkpieceSpan ? (rows == 1 ? 0 : (bounds.Height - config.TileHeightMm) / (rows - 1)) : pitchY;
        // Adding halves rather than halving the sum keeps very large coordinates from overflowing
        // to infinity.
        double artworkCenterX = bounds.MinX / 2 + bounds.MaxX / 2, artworkCenterY = bounds.MinY / 2 + bounds.MaxY / 2;
        // When tiles are spread across a workpiece the grid spans it exactly; otherwise it is one
        // tile plus the strides. In equal count it is span plus overlap: 300 + 2 = 302.
        double gridWidth = fixedWithWorkpieceSpan && columns > 1 ? bounds.Width : config.TileWidthMm + (columns - 1) * strideX;
        double gridHeight = fixedWithWorkpieceSpan && rows > 1 ? bounds.Height : config.TileHeightMm + (rows - 1) * strideY;
        // FixedSize grids start at the bounds corner. Any workpiece centers the grid, so an
        // equal-count grid hangs overlap/2 past each edge (-1 in the 302 example). Without a
        // workpiece the alignment setting decides.
        double originX = config.DivisionMode == TileDivisionMode.FixedSize ? bounds.MinX : workpiece is not null ? artworkCenterX - gridWidth / 2 : config.GridAlignment == TileGridAlignment.ArtworkCenter ? artworkCenterX - gridWidth / 2 : bounds.MinX;
        double originY = config.DivisionMode == TileDivisionMode.FixedSize ? bounds.MinY : workpiece is not null ? artworkCenterY - gridHeight / 2 : config.GridAlignment == TileGridAlignment.ArtworkCenter ? artworkCenterY - gridHeight / 2 : bounds.MinY;
        bool right = config.StartCorner is TileStartCorner.BottomRight or TileStartCorner.TopRight;
        bool top = config.StartCorner is TileStartCorner.TopLeft or TileStartCorner.TopRight;
        bool primaryX = config.PrimaryAxis == TilePrimaryAxis.X;
        var cells = new List<(int Column, int Row)>(columns * rows);
        // Outer lines are rows when X is primary, else columns. They run from the start corner's
        // side, and the inner order flips for a right or top start and again on odd lines in snake
        // mode. For example, 3×2 from BottomLeft, X primary, snake:
        // (0,0),(1,0),(2,0),(2,1),(1,1),(0,1).
        for (int outer = 0; outer < (primaryX ? rows : columns); outer++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int iy = (primaryX ? top : right) ? ((primaryX ? rows : columns) - 1 - outer) : outer;
            bool snakeReversed = (primaryX ? right : top) ^ (config.SnakeOrder && (outer & 1) == 1);
            for (int inner = 0; inner < (primaryX ? columns : rows); inner++)
            {
                int variable = snakeReversed ? (primaryX ? columns : rows) - 1 - inner : inner;
                cells.Add(primaryX ? (variable, iy) : (iy, variable));
            }
        }
        // A start cell inside the grid rotates the sequence to begin there. A start that is set
        // but not a valid cell is cleared, the sequence starts at its beginning, and the flag goes
        // to InitializeOptions.
        bool startAtCapturedOrigin = config.StartColumn.HasValue || config.StartRow.HasValue;
        bool forcedStart = startAtCapturedOrigin && config.StartColumn is >= 0 && config.StartColumn < columns && config.StartRow is >= 0 && config.StartRow < rows;
        bool zeroingCornerStart = startAtCapturedOrigin && !forcedStart;
        int zeroingCornerOffset = forcedStart ? cells.FindIndex(cell => cell.Column == config.StartColumn && cell.Row == config.StartRow) : 0;
        if (zeroingCornerStart)
        {
            config.StartRow = config.StartColumn = null;
        }
        // The first cell of the possibly rotated sequence is the captured tile whose center is the
        // default table reference.
        var firstCell = cells[zeroingCornerOffset];
        double capturedFirstCenterX = originX + config.TileWidthMm / 2 + firstCell.Column * strideX;
        double capturedFirstCenterY = originY + config.TileHeightMm / 2 + firstCell.Row * strideY;
        // The artwork point that maps to TableOriginX/Y. SelectedTileCenter uses the selected cell
        // even when single-block mode is off; unknown values fall back to the captured first tile.
        double referenceX = config.TableOriginReference switch
        {
            TileTableOriginReference.CapturedFirstTileCenter => capturedFirstCenterX,
            TileTableOriginReference.SelectedTileCenter => originX + config.TileWidthMm / 2 + config.SelectedColumn * strideX,
            TileTableOriginReference.ArtworkCenter => artworkCenterX,
            TileTableOriginReference.ArtworkCorner => config.WorkpieceCorner is TileStartCorner.BottomRight or TileStartCorner.TopRight ? bounds.MaxX : bounds.MinX,
            _ => capturedFirstCenterX
        };
        double referenceY = config.TableOriginReference switch
        {
            TileTableOriginReference.CapturedFirstTileCenter => capturedFirstCenterY,
            TileTableOriginReference.SelectedTileCenter => originY + config.TileHeightMm / 2 + config.SelectedRow * strideY,
            TileTableOriginReference.ArtworkCenter => artworkCenterY,
            TileTableOriginReference.ArtworkCorner => config.WorkpieceCorner is TileStartCorner.TopLeft or TileStartCorner.TopRight ? bounds.MaxY : bounds.MinY,
            _ => capturedFirstCenterY
        };
        double activeMinX = double.PositiveInfinity, activeMinY = double.PositiveInfinity;
        double activeMaxX = double.NegativeInfinity, activeMaxY = double.NegativeInfinity;
        var grid = new TiledGridDefinition(bounds.MinX, bounds.MinY, bounds.Width, bounds.Height, columns, rows, config.TileWidthMm, config.TileHeightMm, strideX, strideY, config.TableOriginX, config.TableOriginY, config.TableDirectionX, config.TableDirectionY, config.TableOriginReference, config.WorkpieceCorner, referenceX, referenceY, originX, originY);
        var compensations = new Dictionary<(int Column, int Row), TileCompensation>();
        // Compensation is checked against the grid first. Dictionary.Add throws if two entries
        // name the same cell.
        if (config.CompensationEnabled)
        {
            config.Compensation.ValidateFor(grid);
            foreach (var entry in config.Compensation.Blocks) compensations.Add((entry.Column, entry.Row), entry);
        }
        double captureOffsetX = 0, captureOffsetY = 0;
        // With the captured first tile as reference, its own offset is subtracted from every tile,
        // so that tile gets zero. For example, offsets 0.3 and 0.5 become 0 and 0.2.
        if (config.TableOriginReference == TileTableOriginReference.CapturedFirstTileCenter && compensations.TryGetValue(firstCell, out var captureEntry)) { captureOffsetX = captureEntry.OffsetX; captureOffsetY = captureEntry.OffsetY; }
        // On each axis with more than one tile, the S-seam must fit inside the real overlap (field
        // size minus stride) and stay narrower than the stride.
        if (config.SeamStyle == TileSeamStyle.SShape && columns > 1 && config.SeamWidthMm > config.TileWidthMm - strideX + 1e-9 || config.SeamStyle == TileSeamStyle.SShape && rows > 1 && config.SeamWidthMm > config.TileHeightMm - strideY + 1e-9) throw new ArgumentException("S-seam width must fit inside both adjoining fields' overlap.");
        if (config.SeamStyle == TileSeamStyle.SShape && columns > 1 && config.SeamWidthMm >= strideX || config.SeamStyle == TileSeamStyle.SShape && rows > 1 && config.SeamWidthMm >= strideY) throw new ArgumentException("S-seam width must be smaller than the block pitch.");
        // Caps seam samples per field edge at 8192 and keeps every bounds coordinate inside the
        // phase range that TiledSeamGeometry.Offset accepts.
        if (config.SeamStyle == TileSeamStyle.SShape && (Math.Max(config.TileWidthMm, config.TileHeightMm) / config.SeamPeriodMm * TiledSeamGeometry.SamplesPerPeriod > 8192 || Math.Max(Math.Max(Math.Abs(bounds.MinX), Math.Abs(bounds.MaxX)), Math.Max(Math.Abs(bounds.MinY), Math.Abs(bounds.MaxY))) / config.SeamPeriodMm * TiledSeamGeometry.SamplesPerPeriod > 9.0E15)) throw new ArgumentException("S-seam period is too small for this job.");
        var tiles = new List<TiledMarkingTile>(columns * rows);
        for (int outer = 0; outer < cells.Count; outer++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Walks the sequence starting at the chosen start cell and wrapping. The tile keeps
            // both its run position (outer) and its unrotated sequence index.
            int snakeOrder = (zeroingCornerOffset + outer) % cells.Count;
            var cell = cells[snakeOrder];
            int ix = cell.Column, iy = cell.Row;
            double centerX = originX + config.TileWidthMm / 2 + ix * strideX, centerY = originY + config.TileHeightMm / 2 + iy * strideY;
            compensations.TryGetValue((ix, iy), out var red);
            double compensationX = (red?.OffsetX ?? 0) - captureOffsetX, compensationY = (red?.OffsetY ?? 0) - captureOffsetY;
            // Maps artwork to table: origin + direction × (compensated center − reference). For
            // example, center 150, reference 50, direction −1 and origin 200 give 100.
            double tableCenterX = config.TableOriginX + config.TableDirectionX * (centerX + compensationX - referenceX);
            double tableCenterY = config.TableOriginY + config.TableDirectionY * (centerY + compensationY - referenceY);
            if (!double.IsFinite(centerX) || !double.IsFinite(centerY) || !double.IsFinite(tableCenterX) || !double.IsFinite(tableCenterY)) throw new ArgumentException("分图坐标超出有效范围。");
            // Cover edges sit halfway between neighboring centers, and edge tiles reach out to the
            // bounds, so the covers tile the bounds without gaps or overlap.
            var cover = new TiledMarkingBounds(ix == 0 ? bounds.MinX : originX + config.TileWidthMm / 2 + (ix - .5) * strideX, iy == 0 ? bounds.MinY : originY + config.TileHeightMm / 2 + (iy - .5) * strideY, ix == columns - 1 ? bounds.MaxX : originX + config.TileWidthMm / 2 + (ix + .5) * strideX, iy == rows - 1 ? bounds.MaxY : originY + config.TileHeightMm / 2 + (iy + .5) * strideY);
            // The field box is the compensated center ± half the field size; the two flags mark
            // tiles in the last column and row.
            tiles.Add(new TiledMarkingTile(outer, ix, iy, centerX, centerY, tableCenterX, tableCenterY, cover, new TiledMarkingBounds(centerX + compensationX - config.TileWidthMm / 2, centerY + compensationY - config.TileHeightMm / 2, centerX + compensationX + config.TileWidthMm / 2, centerY + compensationY + config.TileHeightMm / 2), ix == columns - 1, iy == rows - 1, compensationX, compensationY, red?.RotationDegrees ?? 0, snakeOrder));
            // Only tiles that will be marked widen the table range; in single-block mode that is
            // just the selected cell.
            if (!config.SelectedBlockOnly || (ix == config.SelectedColumn && iy == config.SelectedRow))
            {
                activeMinX = Math.Min(activeMinX, tableCenterX); activeMaxX = Math.Max(activeMaxX, tableCenterX);
                activeMinY = Math.Min(activeMinY, tableCenterY); activeMaxY = Math.Max(activeMaxY, tableCenterY);
            }
        }
        // Starts from the nominal grid box and grows it to include every compensated field.
        var artwork = new TiledMarkingBounds(originX, originY, originX + gridWidth, originY + gridHeight);
        foreach (var tile in tiles) artwork = new TiledMarkingBounds(Math.Min(artwork.MinX, tile.FieldBounds.MinX), Math.Min(artwork.MinY, tile.FieldBounds.MinY), Math.Max(artwork.MaxX, tile.FieldBounds.MaxX), Math.Max(artwork.MaxY, tile.FieldBounds.MaxY));
        if (!double.IsFinite(artwork.MinX) || !double.IsFinite(artwork.MinY) || !double.IsFinite(artwork.MaxX) || !double.IsFinite(artwork.MaxY) || artwork.Width <= 0 || artwork.Height <= 0) throw new ArgumentException("分图范围超出有效坐标。");
        var result = new TiledMarkingPlan(source, bounds, artwork, workpiece is not null, config.TileWidthMm, config.TileHeightMm, columns, rows, sourcePoints, tiles, referenceX, referenceY, config.TableOriginX, config.TableOriginY, config.TableDirectionX, config.TableDirectionY, strideX, strideY, new TiledMarkingBounds(activeMinX, activeMinY, activeMaxX, activeMaxY));
        result.InitializeOptions(config, grid, cancellationToken, zeroingCornerStart);
        return result;
    }
    /// <summary>
    /// Returns one group that carries the first group's parameters, or a bare group when the list
    /// is empty. It holds a closed five-point rectangle inset 0.01 mm on each side of the given
    /// bounds.
    /// </summary>
    public static IReadOnlyList<TELVIBEXPenGroup> OutlineGroups(IReadOnlyList<TELVIBEXPenGroup> groups, TiledMarkingBounds bounds)
    {
        ArgumentNullException.ThrowIfNull(groups);
        double minX = bounds.MinX + .01, minY = bounds.MinY + .01, maxX = bounds.MaxX - .01, maxY = bounds.MaxY - .01;
        var group = groups.Count > 0 ? CopyGroup(groups[0]) : new TELVIBEXPenGroup { Tracks = [] };
        group.Tracks.Add(new LaserTrack { Points = [new Pnt(minX, minY, 0), new Pnt(maxX, minY, 0), new Pnt(maxX, maxY, 0), new Pnt(minX, maxY, 0), new Pnt(minX, minY, 0)] });
        return [group];
    }
    /// <summary>
    /// Group parameters with an empty track list, so tracks can be added separately.
    /// </summary>
    internal static TELVIBEXPenGroup CopyGroup(TELVIBEXPenGroup source) => source.WithTracks([]);
}
