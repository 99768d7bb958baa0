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
        private static string _txS(string key, string fallback)
        {
            string text = TELVIBEX.Resources.Localization.Tr.T(key);
            return string.IsNullOrEmpty(text) || text == key ? fallback : text;
        }

        /// <summary>
        /// The cached selectors the point and photo previews pass to Sum and Max: a layer's point
        /// count, a point's height and a layer's index. Each delegate is created once, on first use.
        /// </summary>
        [Serializable]
        private sealed class un
        {
            public static readonly un hgf = new un();
            public static Func<ReliefLayer, long> hgo;
            public static Func<Pnt, double> hgt;
            public static Func<ReliefLayer, long> hgv;
            public static Func<ReliefLayer, int> hgw;

            internal long hir(ReliefLayer layer) => PointCount(layer);

            internal double hix(Pnt point) => point.Z;

            internal long hiy(ReliefLayer layer) => PointCount(layer);

            internal int hja(ReliefLayer layer) => layer.Index;

            private static long PointCount(ReliefLayer layer)
                => layer?.Tracks?.Sum(track => (long)(track?.Points?.Count ?? 0)) ?? 0L;
        }
    }
}
