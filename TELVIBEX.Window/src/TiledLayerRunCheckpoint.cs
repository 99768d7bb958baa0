using System.Collections.Generic;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The frozen layer plan of one tiled run: visits in order (consecutive runs of one layer
    /// source, across tiles), each with its steps (a tile and the index of the run on that tile),
    /// and how far each got. A resumed run repeats only what is not finished.
    /// </summary>
    internal sealed class TiledLayerRunCheckpoint
    {
        internal TiledLayerRunCheckpoint(TiledMarkingPlan plan) => Plan = plan;

        internal TiledMarkingPlan Plan { get; }
        internal List<Visit> Visits { get; } = [];

        /// <summary>
        /// Unfinished steps per tile index.
        /// </summary>
        internal Dictionary<int, int> RemainingByTile { get; } = [];

        /// <summary>
        /// True once any step marked.
        /// </summary>
        internal bool AnyOptical { get; private set; }

        /// <summary>
        /// Closes a step, marked or not (a rejected visit's steps close unmarked). When its tile has
        /// no step left, the run's checkpoint counts the tile complete.
        /// </summary>
        internal void FinishStep(Step step, TiledMarkingRunCheckpoint checkpoint, bool marked)
        {
            if (step.Finished)
                return;
            step.Finished = true;
            AnyOptical |= marked;
            int index = step.Tile.Index;
            int remaining = RemainingByTile.GetValueOrDefault(index) - 1;
            RemainingByTile[index] = remaining;
            if (remaining <= 0)
                checkpoint.TileCompleted(step.Tile);
        }

        internal void FinishVisit(Visit visit) => visit.Finished = true;

        internal sealed class Visit
        {
            internal Visit(LayerIoSource? source) => Source = source;

            internal LayerIoSource? Source { get; }
            internal List<Step> Steps { get; } = [];
            internal MarkOutputAttribution.Collector Output { get; } = new();

            /// <summary>
            /// The layer's input check: null until checked, then whether the layer runs.
            /// </summary>
            internal bool? Accepted { get; set; }
            internal bool HistoryPrepared { get; set; }
            internal bool BeforeCompleted { get; set; }
            internal bool AfterCompleted { get; set; }
            internal bool Finished { get; set; }
        }

        internal sealed class Step
        {
            internal Step(TiledMarkingTile tile, int runIndex)
            {
                Tile = tile;
                RunIndex = runIndex;
            }

            internal TiledMarkingTile Tile { get; }
            internal int RunIndex { get; }
            internal bool Finished { get; set; }
        }
    }
}
