using System;
using System.Linq;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel
    {
        /// <summary>
        /// The status text for a key; a key the string table lacks shows the given Chinese text
        /// instead of the bare key.
        /// </summary>
        private static string _TextOrFallback(string key, string fallback)
        {
            string text = TELVIBEX.Resources.Localization.Tr.T(key);
            return string.IsNullOrEmpty(text) || text == key ? fallback : text;
        }

        /// <summary>
        /// The cached selectors the point and photo previews pass to Sum and Max: a layer's point
        /// count, a point's height and a layer's index. Each delegate is created once, on first use.
        /// </summary>
        [Serializable]
        private sealed class CachedSelectors
        {
            public static readonly CachedSelectors Instance = new CachedSelectors();
            public static Func<ReliefLayer, long> PhotoLayerPointCountSelector;
            public static Func<Pnt, double> PointHeightSelector;
            public static Func<ReliefLayer, long> CloudLayerPointCountSelector;
            public static Func<ReliefLayer, int> LayerIndexSelector;

            internal long PhotoLayerPointCount(ReliefLayer layer) => PointCount(layer);

            internal double PointHeight(Pnt point) => point.Z;

            internal long CloudLayerPointCount(ReliefLayer layer) => PointCount(layer);

            internal int LayerIndexOf(ReliefLayer layer) => layer.Index;

            private static long PointCount(ReliefLayer layer)
                => layer?.Tracks?.Sum(track => (long)(track?.Points?.Count ?? 0)) ?? 0L;
        }
    }
}
