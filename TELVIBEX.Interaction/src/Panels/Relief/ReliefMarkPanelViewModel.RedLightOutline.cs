using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel
    {
        /// <summary>
        /// The stored mark outline: when the enabled relief sources hold stored slice layers, the
        /// red light follows the closed world-XY rectangle around their layer plans. False when
        /// there are no stored layers, so the caller measures the geometry instead.
        /// </summary>
        private bool TryGetStoredRedLightOutline(ReliefMarkRequest request, out List<Pnt> outline)
        {
            outline = null;
            using var sources = CaptureOrdinaryReliefSources();
            if (sources is null || sources.IsEmpty)
                return false;
            sources.CaptureGeometry(sources.Bodies.Any(b => b.Shape is TELVIBEX.Core.Shapes.ReliefSliceShape));
            var stored = request.DotFill ? null : CaptureStoredLayers(sources, request);
            if (stored is null)
                return false;
            double minX, maxX, minY, maxY;
            // A plan with neither slice sources nor polishing has no bounds.
            try { (minX, maxX, minY, maxY) = stored.GetBounds(); }
            catch (System.InvalidOperationException) { return false; }
            outline = new List<Pnt>
            {
                new(minX, minY, 0), new(maxX, minY, 0),
                new(maxX, maxY, 0), new(minX, maxY, 0),
                new(minX, minY, 0)
            };
            return true;
        }
    }
}
