/*
 * Decides whether an engraving setup can be filled with direct linear hatches, and produces the
 * hatch segments for a display provider. Both Hatches overloads first check SupportsLinearFill.
 * The provider overload picks contours by provider kind in _GenerateHatches and passes them to
 * PreciseHatchAlgorithm with an even-odd or non-zero rule. Results for plain shapes are cached in
 * a weak table keyed by the provider. An entry is reused only while the display signature, the
 * engraving object and its parameter signature all still match, and TryGetCachedSegmentCount reads
 * the same entries without regenerating them.
 */
using Clipper2Lib;
using TELVIBEX.Occt;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Core.Shapes;

public static class DirectHatchHelper
{
    /// <summary>
    /// Returns true only when at least one enabled slot has a fill style and every such slot uses a
    /// direct style. One unsupported style rejects the whole config: a Bidirectional main fill plus
    /// an enabled Slot2 with an unlisted style gives false.
    /// </summary>
    public static bool SupportsLinearFill(EngravingConfig? eng)
    {
        if (eng is null)
            return false;
        // An enabled 3D model turns direct fill off whatever the slot styles are.
        if (eng.Enable3D && eng.Model3D is not null)
            return false;
        // Stays false when every slot is disabled or NoFill, so a config with nothing to fill is
        // rejected.
        bool any = false;
        if (eng.IsFillEnabled && eng.Style != HatchStyle.NoFill)
        {
            any = true;
            if (!_IsDirectFillStyle(eng.Style))
                return false;
        }
        if (eng.Slot2Enabled && eng.Slot2Style != HatchStyle.NoFill)
        {
            any = true;
            if (!_IsDirectFillStyle(eng.Slot2Style))
                return false;
        }
        if (eng.Slot3Enabled && eng.Slot3Style != HatchStyle.NoFill)
        {
            any = true;
            if (!_IsDirectFillStyle(eng.Slot3Style))
                return false;
        }

        return any;
    }

    private static bool _IsDirectFillStyle(HatchStyle s) =>
        s is HatchStyle.Unidirectional or HatchStyle.Bidirectional or
             HatchStyle.PathOutline or HatchStyle.BowOptimized or
             HatchStyle.Parallel or HatchStyle.WaveBiDi or
             HatchStyle.WaveUniDiOut or HatchStyle.WaveUniDiIn;

    /// <summary>
    /// Lookup of the cached segment count without regenerating hatches.
    ///
    /// Returns false when no cache entry exists OR when the cached
    /// entry is stale (different shape-signature or engraving).
    /// </summary>
    public static bool TryGetCachedSegmentCount(IDisplay2DProvider provider, EngravingConfig? eng, out int segmentCount)
    {
        segmentCount = 0;
        // Only non-group shapes ever get cache entries, matching the rule in Hatches.
        if (provider is not Shape shape || provider is Group2D || eng is null)
            return false;
        // TryGetValue never creates an entry, unlike the GetValue call in Hatches.
        if (!_HatchCache.TryGetValue(provider, out var entry))
            return false;
        lock (entry.SyncRoot)
        {
            // This staleness test must stay identical to the one in Hatches, or counts could come
            // from hatches that Hatches would regenerate.
            if (entry.Hatches is null ||
                entry.ShapeSignature != shape.DisplaySignature ||
                !ReferenceEquals(entry.Engraving, eng) ||
                entry.EngravingSignature != eng.HatchParameterSignature)
            {
                return false;
            }

            segmentCount = entry.Hatches.Count;
            return true;
        }
    }

    /// <summary>
    /// Compute (and cache) hatch segments for the given provider+engraving.
    /// </summary>
    public static IReadOnlyList<Pnt2d[]> Hatches(IDisplay2DProvider provider, EngravingConfig? eng)
    {
        // An empty list, never null, is returned for a null provider or an unsupported config.
        if (provider is null || !SupportsLinearFill(eng))
            return Array.Empty<Pnt2d[]>();

        // Only Shape objects are cached, keyed by DisplaySignature.
        // Group2D is always regenerated.
        if (provider is not Shape shape || provider is Group2D)
            return _GenerateHatches(provider, eng!);

        // GetValue creates the entry on first use. The per-entry lock is held during generation,
        // so concurrent callers for one shape generate once, while different shapes do not block
        // each other.
        var entry = _HatchCache.GetValue(provider, static _ => new HatchCacheEntry());
        long displaySignature = shape.DisplaySignature;
        long engravingSignature = eng!.HatchParameterSignature;
        lock (entry.SyncRoot)
        {
            if (entry.Hatches is not null &&
                entry.ShapeSignature == displaySignature &&
                ReferenceEquals(entry.Engraving, eng) &&
                entry.EngravingSignature == engravingSignature)
            {
                return entry.Hatches;
            }

            var hatches = _GenerateHatches(provider, eng);
            entry.ShapeSignature = displaySignature;
            // The engraving is compared by reference, so a different config object with equal
            // parameters still misses the cache.
            entry.Engraving = eng;
            entry.EngravingSignature = engravingSignature;
            entry.Hatches = hatches;
            return hatches;
        }
    }

    /// <summary>
    /// Keys are held weakly, so an entry goes away once its provider is no longer referenced
    /// elsewhere.
    /// </summary>
    private static readonly ConditionalWeakTable<IDisplay2DProvider, HatchCacheEntry> _HatchCache = new();

    private sealed class HatchCacheEntry
    {
        internal long ShapeSignature;
        internal EngravingConfig? Engraving;
        internal long EngravingSignature;
        internal IReadOnlyList<Pnt2d[]>? Hatches;
        internal readonly object SyncRoot = new();
    }

    private static IReadOnlyList<Pnt2d[]> _GenerateHatches(IDisplay2DProvider provider, EngravingConfig eng)
    {
        // Text uses its fill contours and vector shapes their direct hatch
        // contours; everything else uses its display polylines. Combined
        // paths are filled with the non-zero rule.
        IReadOnlyList<Pnt2d[]> contours = provider switch
        {
            // CodeBase subclasses (QrCode, DataMatrix) inherit from
            // Text but represent binary matrices, not text glyphs, so
            // they use the display polylines, which contain the full
            // grid geometry.
            TELVIBEX.Core.Shapes.Text { } and not TELVIBEX.Core.Shapes.Primitives.CodeBase
                => ((TELVIBEX.Core.Shapes.Text)provider).GetTextFillContours(),
            VectorShape
                => ((VectorShape)provider).GetDirectHatchContours(),
            _ => provider.GetDisplayPolylines()
        };
        // Combined path curves use the non-zero rule, so overlapping sub-paths fill as one area.
        // All other providers use even-odd, where a contour nested inside another becomes a hole.
        return Hatches(contours, eng, useCombinedNonZeroRule: provider is PathCurve { IsCombinedObject: true });
    }

    internal static IReadOnlyList<Pnt2d[]> Hatches(
        IReadOnlyList<Pnt2d[]> contours,
        EngravingConfig? eng,
        bool useCombinedNonZeroRule)
    {
        if (!SupportsLinearFill(eng) || contours is null || contours.Count == 0)
            return Array.Empty<Pnt2d[]>();
        // With this flag set, the contours themselves are returned as the hatch paths and no
        // segments are computed.
        if (eng!.UseSourceCurvesAsHatch)
            return contours;

        var fillRule = useCombinedNonZeroRule
            ? FillRule.NonZero
            : FillRule.EvenOdd;
        return PreciseHatchAlgorithm.GenerateSegments(contours, eng, fillRule);
    }
}
