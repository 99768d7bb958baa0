/*
 * Holds the results of a focus sweep in which each sample pairs a focus setting with a region of
 * one photo that has been measured for line sharpness. Per-sample metrics are copied into
 * read-only lists, the normalised line width becomes a score, and an analysis result takes an
 * already-ranked array of samples. A best focus is reported only when that analysis carries no
 * issues of its own.
 */
namespace TELVIBEX.Core.Laser.Calibration;

public readonly record struct PhotoFocusRoi(int X, int Y, int Width, int Height);

/// <summary>One immutable fixed-focus step.</summary>
public sealed record PhotoFocusSample(int Index, double FocusS, PhotoFocusRoi Roi);

public sealed class PhotoFocusSampleResult
{
    public PhotoFocusSample Sample { get; }
    public int Index => Sample.Index;
    public double FocusS => Sample.FocusS;
    public PhotoFocusRoi Roi => Sample.Roi;
    public bool IsValid => Issues.Count == 0;
    public IReadOnlyList<string> Issues { get; }
    public double? LineWidthPixels { get; }
    public double? PeriodPixels { get; }
    public double? NormalizedLineWidth { get; }
    /// <summary>
    /// The score is the negated normalised width, so a narrower line scores higher. It is null
    /// whenever the sample has any issue or no width/period ratio.
    /// </summary>
    public double? Score => IsValid && NormalizedLineWidth is not null ? -NormalizedLineWidth.Value : null;
    public double? Contrast { get; }
    public double? SignalToNoise { get; }
    public double? NormalizedWidthUncertainty { get; }
    public double NoiseSigma { get; }
    public double ClippedLowFraction { get; }
    public double ClippedHighFraction { get; }
    public IReadOnlyList<double> LineWidthsPixels { get; }
    public IReadOnlyList<int> LineCentersPixels { get; }
    public IReadOnlyList<double> Profile { get; }
    internal PhotoFocusSampleResult(PhotoFocusSample sample, PhotoFocusMetrics m)
    {
        // The empty "with" expression creates a new copy of the sample record.
        Sample = sample with { };
        // Duplicate issue texts are collapsed, so Issues.Count counts distinct problems, and
        // IsValid depends on that count.
        Issues = Array.AsReadOnly(m.Issues.Distinct().ToArray());
        LineWidthPixels = m.Width; PeriodPixels = m.Period;
        // Width is divided by line period so that samples can be compared at any magnification;
        // for example, a 6 px width over a 40 px period gives 0.15, which scores -0.15.
        NormalizedLineWidth = m.Width is { } w && m.Period is { } p ? w / p : null;
        Contrast = m.Contrast; SignalToNoise = m.Snr;
        // The uncertainty is expressed in period units, so it can be compared directly with
        // NormalizedLineWidth.
        NormalizedWidthUncertainty = m.Uncertainty is { } u && m.Period is { } per ? u / per : null;
        NoiseSigma = m.Noise; ClippedLowFraction = m.ClippedLow; ClippedHighFraction = m.ClippedHigh;
        LineWidthsPixels = Array.AsReadOnly(m.Widths.ToArray()); LineCentersPixels = Array.AsReadOnly(m.Centers.ToArray());
        Profile = Array.AsReadOnly(m.Profile.ToArray());
    }
}

public sealed class PhotoFocusAnalysisResult
{
    public IReadOnlyList<PhotoFocusSampleResult> Samples { get; }
    public IReadOnlyList<int> RankingIndices { get; }
    public IReadOnlyList<string> Issues { get; }
    public int? BestSampleIndex { get; }
    public double? BestFocusS { get; }
    public int? CandidateBestSampleIndex { get; }
    public double? CandidateBestFocusS { get; }
    public bool IsSupported => BestSampleIndex is not null;
    public string? ImageSha256 { get; }
    public string? InputBindingSha256 { get; }
    public double? PixelPeriodSpreadFraction { get; }
    internal PhotoFocusAnalysisResult(PhotoFocusSampleResult[] samples, PhotoFocusSampleResult[] ranking, IEnumerable<string> issues,
        string imageHash, string bindingHash, double? periodSpread)
    {
        Samples = Array.AsReadOnly(samples.ToArray());
        // The ranking order is kept as given, and its first entry is treated as the best sample.
        RankingIndices = Array.AsReadOnly(ranking.Select(r => r.Index).ToArray());
        Issues = Array.AsReadOnly(issues.Distinct().ToArray());
        var best = ranking.FirstOrDefault();
        CandidateBestSampleIndex = best?.Index; CandidateBestFocusS = best?.FocusS;
        // The candidate best is set whenever the ranking is non-empty, but BestSampleIndex, and
        // with it IsSupported, is set only when the analysis has no issues.
        if (best is not null && Issues.Count == 0) { BestSampleIndex = best.Index; BestFocusS = best.FocusS; }
        ImageSha256 = imageHash; InputBindingSha256 = bindingHash; PixelPeriodSpreadFraction = periodSpread;
    }
}
