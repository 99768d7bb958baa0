using TELVIBEX.Core.Tiling;

namespace TELVIBEX.Window
{
    /// <summary>
    /// How far a tiled run got, kept across a pause or a reconnect: the stage position (the last
    /// confirmed one and the target of a move in progress), the frozen layer plan, the tile being
    /// worked on and the tiles completed. A tile the stage has arrived at may already have been
    /// marked until its steps are finished.
    /// </summary>
    internal sealed class TiledMarkingRunCheckpoint
    {
        internal TiledReconnectPosition Position { get; } = new();
        internal TiledLayerRunCheckpoint? Layers { get; set; }
        internal int? CurrentTileIndex { get; private set; }
        internal bool IsMoving { get; private set; }
        internal bool CurrentTileMayHaveMarked { get; private set; }
        internal int CompletedCount { get; private set; }

        /// <summary>
        /// The tile a resumed run starts from: the one after the last completed tile.
        /// </summary>
        internal int NextTile { get; private set; }

        internal void Moving(TiledMarkingTile tile)
        {
            CurrentTileIndex = tile.Index;
            IsMoving = true;
            CurrentTileMayHaveMarked = false;
        }

        internal void Arrived(TiledMarkingTile tile)
        {
            CurrentTileIndex = tile.Index;
            IsMoving = false;
            CurrentTileMayHaveMarked = true;
        }

        internal void TileCompleted(TiledMarkingTile tile)
        {
            CompletedCount++;
            NextTile = tile.Index + 1;
            if (CurrentTileIndex == tile.Index)
                CurrentTileMayHaveMarked = false;
        }
    }
}
