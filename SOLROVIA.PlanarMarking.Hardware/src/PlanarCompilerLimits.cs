/*
 * Default limits and tolerances for planar compilation, held in an immutable record. Each value
 * can be overridden with an init or with expression.
 */
namespace SOLROVIA.PlanarMarking.Hardware;

internal sealed record PlanarCompilerLimits
{
    internal double CurveToleranceMm { get; init; } = 0.005;

    internal double FieldSafetyMarginMm { get; init; } = 0.005;

    internal int MaximumTracks { get; init; } = 250_000;

    internal int MaximumPoints { get; init; } = 2_000_000;

    internal long MaximumEffectivePointVisits { get; init; } = 50_000_000;

    internal double MaximumEffectivePathLengthMm { get; init; } = 10_000_000;

    /// <summary>
    /// 24 * 60 * 60 evaluates to 86,400, which is one day in seconds.
    /// </summary>
    internal double MaximumEstimatedMarkSeconds { get; init; } = 24 * 60 * 60;

    internal int MaximumCurveSubdivisionDepth { get; init; } = 20;

    internal double MinimumTextLocalToleranceMm { get; init; } = 0.000001;

    internal long MaximumHatchIntersectionTests { get; init; } = 100_000_000;

    internal TimeSpan MaximumCompilationWallTime { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A single shared instance with every default. Because the properties are init-only, variants
    /// are made with with expressions, and this instance is never altered.
    /// </summary>
    internal static PlanarCompilerLimits ProductionDefault { get; } = new();
}
