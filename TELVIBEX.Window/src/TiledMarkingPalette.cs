using System.Windows.Media;
using TELVIBEX.Core.Tiling;

namespace TELVIBEX.Window;

/// <summary>Provides legible acquisition-preview colors irrespective of build verification colors.</summary>
internal static class TiledMarkingPalette
{
    /// <summary>
    /// Caps the number of preview regions. AggregationSteps widens the tile groups until the group
    /// count fits under it.
    /// </summary>
    internal const int MaximumFillRegions = 1024;

    /// <summary>
    /// Aggregates whole tile rectangles into a deterministically bounded preview palette. Adjacent
    /// target-order tiles are grouped into at most 1024 rectangles without skipping grid cells.
    /// </summary>
    /// <param name="columns">Declared tile-grid width; used as one axis of the aggregation bound.</param>
    /// <param name="rows">Declared tile-grid height; the two are multiplied against the cap below.</param>
    internal static IEnumerable<(TiledMarkingBounds Bounds, Brush Color)> Regions(IReadOnlyList<TiledMarkingTile> tiles, int columns, int rows)
    {
        if (tiles.Count == 0 || columns <= 0 || rows <= 0)
        {
            yield break;
        }

        // Both arrays are indexed by grid position below, so row 0 needs exactly one tile per
        // column and column 0 one tile per row. X extents come from row 0 and Y extents from
        // column 0.
        var columnBounds = tiles.Where(tile => tile.Row == 0).OrderBy(tile => tile.Column).ToArray();
        var rowBounds = tiles.Where(tile => tile.Column == 0).OrderBy(tile => tile.Row).ToArray();
        var step = AggregationSteps(columns, rows);
        for (var row = 0; row < rows; row += step.Rows)
        {
            for (var column = 0; column < columns; column += step.Columns)
            {
                // The last step on an edge may cover fewer cells than a full step.
                var lastColumn = Math.Min(columns - 1, column + step.Columns - 1);
                var lastRow = Math.Min(rows - 1, row + step.Rows - 1);
                var bounds = new TiledMarkingBounds(
                    columnBounds[column].Bounds.MinX,
                    rowBounds[row].Bounds.MinY,
                    columnBounds[lastColumn].Bounds.MaxX,
                    rowBounds[lastRow].Bounds.MaxY);
                // The color comes from the group index, not the cell, so every tile in a group
                // gets the color LabelBrush picks for it.
                yield return (bounds, Fills[ColorIndex(column / step.Columns, row / step.Rows)]);
            }
        }
    }

    internal static Brush LabelBrush(TiledMarkingTile tile, int columns, int rows)
    {
        var step = AggregationSteps(columns, rows);
        return Labels[ColorIndex(tile.Column / step.Columns, tile.Row / step.Rows)];
    }

    /// <summary>
    /// Neighbors differ by 1 across, 2 down and 1 or 3 diagonally, modulo 4, so no two touching
    /// groups share a color.
    /// </summary>
    private static int ColorIndex(int column, int row)
        => (column + 2 * row) % Fills.Length;

    /// <summary>
    /// Widens whichever axis has more groups until the total fits. Example: a 100×50 grid gives
    /// steps (3, 2), which makes 34×25 = 850 groups.
    /// </summary>
    internal static (int Columns, int Rows) AggregationSteps(int columns, int rows)
    {
        // Ceiling division, e.g. Count(100, 3) = 34.
        static int Count(int count, int step) => (count + step - 1) / step;
        var stepColumns = 1;
        var stepRows = 1;
        // The long product cannot overflow int on very large grids.
        while ((long)Count(columns, stepColumns) * Count(rows, stepRows) > MaximumFillRegions)
        {
            if (Count(columns, stepColumns) >= Count(rows, stepRows))
            {
                stepColumns++;
            }
            else
            {
                stepRows++;
            }
        }

        return (stepColumns, stepRows);
    }

    private static Brush FrozenBrush(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // Frozen brushes can be shared from static fields across threads and need no change
        // notifications.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Fills are translucent so the preview shows through. Labels holds opaque colors at the same
    /// indices.
    /// </summary>
    private static readonly Brush[] Fills =
    [
        FrozenBrush(58, 71, 139, 219),
        FrozenBrush(58, 233, 164, 53),
        FrozenBrush(58, 58, 170, 141),
        FrozenBrush(58, 159, 112, 210)
    ];
    private static readonly Brush[] Labels =
    [
        FrozenBrush(255, 37, 86, 151),
        FrozenBrush(255, 135, 88, 21),
        FrozenBrush(255, 29, 104, 85),
        FrozenBrush(255, 100, 60, 146)
    ];
}
