/*
 * Holds per-block position and rotation corrections for a tiled marking grid and checks them
 * before use. Create builds a zero-offset profile with one entry per plan tile, sorted row by row.
 * Clone copies the block list but shares the grid record. Validate requires the fixed format tag
 * and version, finite and sensible grid geometry, and exactly one in-range entry per cell.
 * ValidateFor also compares the profile's grid by value with the grid being marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Core.Tiling
{
    /// <summary>
    /// Physical correction for a single workpiece block at its grid index.
    /// </summary>
    public sealed class TileCompensation
    {
        public int Column { get; set; }
        public int Row { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double RotationDegrees { get; set; }
        /// <summary>
        /// All members are value types, so the memberwise copy does not depend on the original.
        /// </summary>
        public TileCompensation Clone() => (TileCompensation)MemberwiseClone();
    }

    public sealed class TiledCompensationProfile
    {
        public string Format { get; set; } = "SOLROVIA.TilingCompensation";
        public int Version { get; set; } = 1;
        public TiledGridDefinition Grid { get; set; }
        public List<TileCompensation> Blocks { get; set; } = new List<TileCompensation>();

        public static TiledCompensationProfile Create(TiledMarkingPlan plan)
        {
            // Offsets and rotation start at zero. Sorting by row and then column puts cell (0,0)
            // first, followed by the rest of row 0.
            return new TiledCompensationProfile
            {
                Grid = plan.GridDefinition,
                Blocks = plan.Tiles
                    .OrderBy(t => t.Row).ThenBy(t => t.Column)
                    .Select(t => new TileCompensation { Column = t.Column, Row = t.Row })
                    .ToList()
            };
        }

        /// <summary>
        /// Each block is copied, so editing the clone's blocks leaves the original list unchanged;
        /// the grid record itself is shared.
        /// </summary>
        public TiledCompensationProfile Clone() => new TiledCompensationProfile
        {
            Format = Format,
            Version = Version,
            Grid = Grid,
            Blocks = Blocks?.Select(b => b?.Clone()).ToList()
        };

        public void Validate()
        {
            // The product is computed as a long so large column and row counts cannot wrap around.
            // For example, 64 by 64 gives 4096 and passes, while 65 by 64 gives 4160 and throws.
            if (Format != "SOLROVIA.TilingCompensation" || Version != 1 ||
                Grid == null || Blocks == null ||
                Grid.Columns < 1 || Grid.Rows < 1 ||
                (long)Grid.Columns * Grid.Rows > 4096 ||
                Blocks.Count != (long)Grid.Columns * Grid.Rows)
                throw new ArgumentException("Invalid SOLROVIA block compensation profile.");

            // Directions are cast to long before Math.Abs, because Math.Abs on int.MinValue would
            // throw OverflowException instead of this ArgumentException.
            if (new[] { Grid.MinX, Grid.MinY, Grid.Width, Grid.Height, Grid.TileWidth, Grid.TileHeight,
                        Grid.PitchX, Grid.PitchY, Grid.OriginX, Grid.OriginY,
                        Grid.ReferenceX, Grid.ReferenceY, Grid.GridMinimumX, Grid.GridMinimumY }.Any(v => !double.IsFinite(v)) ||
                Grid.Width <= 0 || Grid.Height <= 0 || Grid.TileWidth <= 0 || Grid.TileHeight <= 0 ||
                Grid.PitchX < 0 || Grid.PitchY < 0 ||
                Math.Abs((long)Grid.DirectionX) != 1 || Math.Abs((long)Grid.DirectionY) != 1 ||
                !Enum.IsDefined(typeof(TileTableOriginReference), Grid.Reference) ||
                !Enum.IsDefined(typeof(TileStartCorner), Grid.Corner))
                throw new ArgumentException("Invalid compensation grid geometry.");

            // The count already equals Columns times Rows, so rejecting duplicate and out-of-range
            // indexes means every cell appears exactly once.
            var seen = new HashSet<(int, int)>();
            foreach (var block in Blocks)
            {
                if (block == null || block.Column < 0 || block.Column >= Grid.Columns ||
                    block.Row < 0 || block.Row >= Grid.Rows ||
                    !seen.Add((block.Column, block.Row)) ||
                    !double.IsFinite(block.OffsetX) || !double.IsFinite(block.OffsetY) ||
                    !double.IsFinite(block.RotationDegrees) || Math.Abs(block.RotationDegrees) > 180)
                    throw new ArgumentException("Invalid or duplicate block compensation entry.");
            }
        }

        public void ValidateFor(TiledGridDefinition grid)
        {
            Validate();
            // Record equality compares all twenty grid values, so any change to origin, datum,
            // pitch or direction rejects the profile.
            if (Grid != grid)
                throw new ArgumentException("Block compensation does not match this grid, datum or axis direction. Restore its setup or create a new profile.");
        }
    }
}
