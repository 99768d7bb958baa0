/*
 * Checks whether a labelled series of image regions, each taken at a different focus setting,
 * shows a well-resolved pattern of parallel lines and a clear narrowest-line sample. Analyze
 * copies the buffer and the samples, hashes the image and every input parameter, validates each
 * region and passes it to Measure. Measure builds a median profile across the lines, estimates
 * noise and clipping, finds peaks and measures their half-prominence widths. Any per-sample issue
 * marks that sample invalid. Analyze then ranks the valid samples by normalized line width and
 * adds series-level reasons for ambiguous, boundary or poorly bracketed minima.
 */
using System.Security.Cryptography;

namespace TELVIBEX.Core.Laser.Calibration;

// Deterministic verifier. It measures a private copy of the provided image, supports dark or bright marks, and
// reports flat, under-sampled, irregular, merged, clipped or poorly bracketed series with explicit reasons.
public static class PhotoFocusAnalyzer
{
    public const double MinimumPeriodPixels = 6, MinimumLineWidthPixels = 2.5, MinimumContrast = 0.04, MinimumSignalToNoise = 6, MaximumClippedFraction = 0.20, MaximumPeriodSpread = 0.05, MinimumWidthSeparation = 0.02;
    public const double ProfileSmoothingSigmaPixels = .55;
    public const int MaximumRoiPixels = 4_000_000;

    public static PhotoFocusAnalysisResult Analyze(byte[] gray, int width, int height, IReadOnlyList<PhotoFocusSample> samples, int expectedLineCount = 6, bool brightMarks = false, PhotoFocusLineOrientation lineOrientation = PhotoFocusLineOrientation.Vertical, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(gray); ArgumentNullException.ThrowIfNull(samples); cancellationToken.ThrowIfCancellationRequested();
        // The long product avoids int overflow, and the buffer must hold exactly one byte per
        // pixel; for example, 640 by 480 needs 307200 bytes.
        if (width <= 0 || height <= 0 || (long)width * height != gray.Length) throw new ArgumentException("The grayscale buffer must exactly match positive image dimensions.", nameof(gray));
        if (samples.Count is <= 0 or > 256) throw new ArgumentException("Provide 1..256 complete labelled samples.", nameof(samples));
        if (expectedLineCount is < 4 or > 64) throw new ArgumentOutOfRangeException(nameof(expectedLineCount));
        if (!Enum.IsDefined(lineOrientation)) throw new ArgumentOutOfRangeException(nameof(lineOrientation));
        // Each sample is copied with an empty with-expression, so later changes to the caller's
        // objects do not alter what is measured or hashed.
        var request = samples.Select(s => s is null ? throw new ArgumentException("A sample must not be null.", nameof(samples)) : s with { }).ToArray();
        var frozen = (byte[])gray.Clone(); cancellationToken.ThrowIfCancellationRequested();
        var imageHash = Convert.ToHexString(SHA256.HashData(frozen)).ToLowerInvariant();
        // The input hash covers the image hash plus dimensions, line count, polarity, orientation
        // and every sample's index, label and region, so identical requests give identical hashes.
        var inputHash = BindInput(imageHash, width, height, request, expectedLineCount, brightMarks, lineOrientation);
        var measured = new List<PhotoFocusSampleResult>();
        var observedIndices = new HashSet<int>();
        foreach (var s in request)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var qc = new PhotoFocusMetrics();
            // HashSet.Add returns false on a repeat, so only the second and later samples sharing
            // an index are flagged.
            if (s.Index < 0 || !observedIndices.Add(s.Index)) qc.Issues.Add("invalid_or_duplicate_sample_index");
            if (!double.IsFinite(s.FocusS)) qc.Issues.Add("missing_or_invalid_signal_s_label");
            var r = s.Roi;
            // Coordinates are summed as long, so a huge X plus Width cannot wrap to a negative
            // value and slip past the bound check.
            if (r.X < 0 || r.Y < 0 || r.Width <= 0 || r.Height <= 0 || (long)r.X + r.Width > width || (long)r.Y + r.Height > height) qc.Issues.Add("invalid_or_out_of_image_roi");
            else if ((long)r.Width * r.Height > MaximumRoiPixels) qc.Issues.Add("roi_too_large");
            // Measurement runs only for samples with no index, label or region issue; the others
            // keep null metrics.
            if (qc.Issues.Count == 0) Measure(frozen, width, r, expectedLineCount, brightMarks, lineOrientation, qc, cancellationToken);
            measured.Add(new(s, qc));
        }
        var all = measured.ToArray();
        var valid = all.Where(r => r.IsValid).ToArray();
        var signal = all.Where(r => double.IsFinite(r.FocusS)).Select(r => r.FocusS).ToArray();
        var reasons = new List<string>();
        // Duplicates are detected among finite labels only; non-finite labels were already flagged
        // per sample.
        if (signal.Distinct().Count() != signal.Length) reasons.Add("duplicate_signal_s_labels");
        if (all.Length < 3 || signal.Distinct().Count() < 3) reasons.Add("at_least_three_distinct_labelled_samples_required");
        if (valid.Length != all.Length) reasons.Add("one_or_more_samples_failed_quality_or_label_checks");
        // This is the ratio of the largest to the smallest measured period, minus one; periods of
        // 20 and 21 pixels give 0.05, which stays under the 0.050000001 limit.
        double? pixelsPerMillimetreSpread = valid.Length == 0 ? null : valid.Max(r => r.PeriodPixels!.Value) / valid.Min(r => r.PeriodPixels!.Value) - 1;
        if (pixelsPerMillimetreSpread > 0.050000001) reasons.Add("inconsistent_pixel_scale_across_rois");
        var ranked = valid.OrderBy(r => r.NormalizedLineWidth!.Value).ThenBy(r => r.Index).ToArray();
        if (ranked.Length >= 2)
        {
            var best = ranked[0];
            var gap = ranked[1].NormalizedLineWidth!.Value - best.NormalizedLineWidth!.Value;
            var combined = Math.Sqrt(Math.Pow(ranked[1].NormalizedWidthUncertainty!.Value, 2) + Math.Pow(best.NormalizedWidthUncertainty!.Value, 2));
            // The two narrowest samples must differ by more than both the fixed separation and
            // three combined standard errors; with uncertainties of 0.01 each, the combined value
            // is about 0.0141, so a gap of 0.03 is below 0.0424 and gets flagged.
            if (gap <= Math.Max(MinimumWidthSeparation, 3 * combined)) reasons.Add("flat_or_ambiguous_focus_curve");
            // The comparison uses all finite labels, not only valid ones, so the best sample must
            // lie strictly inside the labelled sweep.
            if (best.FocusS == signal.Min() || best.FocusS == signal.Max())
                reasons.Add("best_sample_at_sweep_boundary");
            // The bracketing test runs only when every sample is valid and all labels are
            // distinct, so label order maps one to one onto the sweep.
            if (valid.Length == all.Length && signal.Distinct().Count() == signal.Length)
            {
                var vertices = valid.OrderBy(r => r.FocusS).ToArray();
                int position = Array.IndexOf(vertices, best);
                // Both neighbours in label order must be wider than the best sample by more than
                // the fixed separation; a best sample at either end of the order skips this test.
                if (position > 0 && position < vertices.Length - 1 && (vertices[position - 1].NormalizedLineWidth!.Value - best.NormalizedLineWidth!.Value <= MinimumWidthSeparation || vertices[position + 1].NormalizedLineWidth!.Value - best.NormalizedLineWidth!.Value <= MinimumWidthSeparation))
                    reasons.Add("adjacent_samples_do_not_bracket_a_clear_minimum");
            }
        }
        else reasons.Add("insufficient_valid_samples");
        cancellationToken.ThrowIfCancellationRequested();
        return new(all, ranked, reasons, imageHash, inputHash, pixelsPerMillimetreSpread);
    }

    private static string BindInput(string imageHash, int width, int height, PhotoFocusSample[] samples, int count, bool bright, PhotoFocusLineOrientation orientation)
    {
        using var m = new System.IO.MemoryStream(); using var w = new System.IO.BinaryWriter(m, System.Text.Encoding.UTF8, true);
        // The fixed tag string goes first so the digest is tied to this field layout, and
        // BinaryWriter length-prefixes strings so field boundaries stay unambiguous.
        w.Write("PHOTO_FOCUS_INPUT_V1"); w.Write(imageHash); w.Write(width); w.Write(height); w.Write(count); w.Write(bright); w.Write((int)orientation);
        w.Write(samples.Length); foreach (var s in samples) { w.Write(s.Index); w.Write(s.FocusS); w.Write(s.Roi.X); w.Write(s.Roi.Y); w.Write(s.Roi.Width); w.Write(s.Roi.Height); }
        // Flush must come before ToArray so that any buffered bytes reach the stream.
        w.Flush();
        return Convert.ToHexString(SHA256.HashData(m.ToArray())).ToLowerInvariant();
    }

    private static void Measure(byte[] pixels, int stride, PhotoFocusRoi roi, int expectedCount, bool bright, PhotoFocusLineOrientation orientation, PhotoFocusMetrics m, CancellationToken token)
    {
        // For vertical lines, the profile runs along x and each median is taken down a column;
        // horizontal orientation swaps the two roles.
        int along = orientation == PhotoFocusLineOrientation.Vertical ? roi.Width : roi.Height;
        int across = orientation == PhotoFocusLineOrientation.Vertical ? roi.Height : roi.Width;
        // Both extents need at least 12 pixels before any statistics are computed.
        if (Math.Min(along, across) < 12)
        {
            m.Issues.Add("roi_too_small"); return;
        }
        // Maps profile position a and cross position b to a flat buffer offset; stride is the full
        // image width.
        int env(int a, int b) => orientation == PhotoFocusLineOrientation.Vertical ? (roi.Y + b) * stride + roi.X + a : (roi.Y + a) * stride + roi.X + b;
        var background = new double[along]; var span = new double[across];
        for (int p = 0; p < along; p++)
        {
            // Cancellation is polled once every 32 profile positions to keep the check cheap.
            if((p&31)==0)
                token.ThrowIfCancellationRequested();
            for (int i = 0; i < across; i++) span[i] = pixels[env(p, i)] / 255.0;
            background[p] = MedianInPlace(span);
        }
        var residual = new double[along * across];
        int low = 0, high = 0;
        for (int p = 0; p < along; p++)
        {
            if((p&31)==0)
                token.ThrowIfCancellationRequested();
            for (int i = 0; i < across; i++)
            {
                // Raw values at or below 2, or at or above 253, count as clipped; the residual is
                // the absolute deviation from that position's median.
                byte raw = pixels[env(p, i)]; if (raw <= 2) low++; if (raw >= 253) high++; residual[p * across + i] = Math.Abs(raw / 255.0 - background[p]);
            }
        }
        // The median absolute deviation, scaled by 1.4826, estimates a Gaussian standard
        // deviation; sorting residual in place is harmless because residual is not read
        // afterwards.
        m.Profile = background; m.Noise = 1.4826 * MedianInPlace(residual);token.ThrowIfCancellationRequested();
        m.ClippedLow = (double)low / residual.Length; m.ClippedHigh = (double)high / residual.Length;
        if (Math.Max(m.ClippedLow, m.ClippedHigh) > MaximumClippedFraction) m.Issues.Add("severe_clipping_possible_glare_or_lost_detail");
        // Contrast is the range from the 2nd to the 98th percentile of the detrended, smoothed
        // profile, so a few outlier positions do not inflate it.
        var signal = Smooth(Detrend(background)); var peakToPeak = Quantile(signal, .98) - Quantile(signal, .02); m.Contrast = peakToPeak;
        if (peakToPeak < MinimumContrast) { m.Issues.Add("low_contrast_or_no_pattern"); return; }
        // Dark marks are negated so that lines always appear as maxima.
        var polarity = (bright ? signal : signal.Select(v => -v)).ToArray();
        // The minimum peak spacing is 0.55 of the expected period and at least 2; for example, 700
        // pixels with 6 lines gives 700/7*0.55 = 55.
        double smoothing = Math.Max(2, along / (expectedCount + 1.0) * ProfileSmoothingSigmaPixels);
        var peaks = FindPeaks(polarity, smoothing, Math.Max(.015, peakToPeak * .22), token);
        // An exact line count is required; extra or missing peaks stop measurement with width and
        // period still null.
        if (peaks.Length != expectedCount) { m.Issues.Add("expected_line_count_not_resolved"); return; }
        var spacings = peaks.Zip(peaks.Skip(1), (a, b) => (double)(b - a)).ToArray();
        // spacingRms is the RMS residual of the peak positions after a straight-line fit against
        // peak order, divided by the median period, so perfectly uniform spacing gives zero.
        double period = Median(spacings), spacingRms = Math.Sqrt(Detrend(peaks.Select(p => (double)p).ToArray()).Average(v => v * v)) / Math.Max(period, 1);
        var prominences = peaks.Select(p => Prominence(polarity, p, token)).ToArray();
        var widths = peaks.Select((p, i) => PeakWidth(polarity, p, prominences[i])).ToArray();
        double widthMedian = Median(widths), mad = 1.4826 * Median(widths.Select(v => Math.Abs(v - widthMedian)).ToArray());
        // Noise is floored at one grey level, so a perfectly flat background cannot make the ratio
        // infinite.
        double snr = Median(prominences) / Math.Max(m.Noise, 1 / 255.0);
        m.Width = widthMedian; m.Period = period; m.Widths = widths; m.Centers = peaks; m.Snr = snr;
        // This is the standard error of the median width, floored at 0.12 pixels; a MAD of 0.3
        // over 6 lines gives 0.3/2.449 ≈ 0.122.
        m.Uncertainty = Math.Max(.12, mad / Math.Sqrt(widths.Length));
        if (period < MinimumPeriodPixels) m.Issues.Add("insufficient_pixels_per_period");
        if (widthMedian < MinimumLineWidthPixels) m.Issues.Add("line_width_unresolved_at_camera_sampling");
        // The pattern fails if the RMS drift exceeds 8% of the period or if any single spacing
        // differs from the median by more than 20% of the period.
        if (spacingRms > .08 || spacings.Max(v => Math.Abs(v - period)) > MaximumClippedFraction * period) m.Issues.Add("irregular_or_wrong_pattern");
        if (mad > .25 * widthMedian) m.Issues.Add("nonuniform_line_width_or_alignment");
        // A width above 65% of the period means neighbouring lines overlap at half height.
        if (widthMedian / period > .65) m.Issues.Add("lines_merged_or_severely_blurred");
        if (snr < MinimumSignalToNoise) m.Issues.Add("insufficient_signal_to_noise");
    }

    /// <summary>
    /// Finds local maxima, keeps the tallest ones that are at least minimumDistance apart, then
    /// drops those below the prominence threshold; the result is sorted by ascending position.
    /// </summary>
    private static int[] FindPeaks(double[] y, double minimumDistance, double minimumProminence, CancellationToken token)
    {
        var raw = new List<int>();
        for (int i = 1; i < y.Length - 1; i++)
        {
            if((i&255)==0)token.ThrowIfCancellationRequested();
            if (y[i] <= y[i - 1]) continue;
            // A flat top is walked to its end and reported at its midpoint; a plateau that ends by
            // rising, or that runs to the array end, is not a peak.
            int j = i; while (j < y.Length - 1 && y[j + 1] == y[i]) j++;
            if (j < y.Length - 1 && y[j] > y[j + 1]) raw.Add((i + j) / 2);
            i = j;
        }
        var accepted = new List<int>();
        // Greedy suppression proceeds in height order, and equal heights favour the later
        // position.
        foreach (var p in raw.OrderByDescending(p => y[p]).ThenByDescending(p => p))
            if (accepted.All(q => Math.Abs(p - q) >= minimumDistance)) accepted.Add(p);
        return accepted.Where(p => Prominence(y, p, token) >= minimumProminence).OrderBy(p => p).ToArray();
    }

    /// <summary>
    /// Walks each way while values stay at or below the peak, tracking the lowest point; each walk
    /// stops at the first higher sample or the array end, and the higher of the two minima is the
    /// base.
    /// </summary>
    private static double Prominence(double[] y, int p, CancellationToken token)
    {
        double left = y[p], right = y[p];
        for (int i = p; i >= 0 && y[i] <= y[p]; i--)
        {
            if((i&255)==0)token.ThrowIfCancellationRequested();
            left = Math.Min(left, y[i]);
        }
        for (int i = p; i < y.Length && y[i] <= y[p]; i++)
        {
            if((i&255)==0)token.ThrowIfCancellationRequested();
            right = Math.Min(right, y[i]);
        }
        return y[p] - Math.Max(left, right);
    }
    private static double PeakWidth(double[] y, int peak, double prominence)
    {
        // Walks out to the first samples at or below half prominence, then interpolates linearly
        // between each such sample and its inner neighbour to get a sub-pixel crossing.
        double level = y[peak] - prominence / 2; int left = peak, right = peak;
        while (left > 0 && y[left] > level) left--;
        while (right < y.Length - 1 && y[right] > level) right++;
        double l = left, r = right;
        if (left < peak && y[left] < level) l += (level - y[left]) / (y[left + 1] - y[left]);
        if (right > peak && y[right] < level) r -= (level - y[right]) / (y[right - 1] - y[right]);
        return r - l;
    }
    private static double[] Detrend(double[] values)
    {
        // Fits a least-squares line over the index and subtracts it, so the result has zero mean
        // and zero slope; a single value gives slope 0.
        double meanX = (values.Length - 1) / 2.0, meanY = values.Average();
        double num = 0, den = 0; for (int x = 0; x < values.Length; x++) { double dx = x - meanX; num += dx * (values[x] - meanY); den += dx * dx; }
        double slope = den == 0 ? 0 : num / den;
        return values.Select((y, x) => y - meanY - slope * (x - meanX)).ToArray();
    }
    private static double[] Smooth(double[] values)
    {
        // Uses a five-tap Gaussian with sigma 0.55, normalized to sum to one; at the edges, the
        // end samples are repeated.
        var kernel = Enumerable.Range(-2, 5).Select(x => Math.Exp(-.5 * x * x / (ProfileSmoothingSigmaPixels * ProfileSmoothingSigmaPixels))).ToArray(); double sum = kernel.Sum(); var result = new double[values.Length];
        for (int i = 0; i < result.Length; i++) for (int k = -2; k <= 2; k++) result[i] += values[Math.Clamp(i + k, 0, values.Length - 1)] * kernel[k + 2] / sum;
        return result;
    }
    private static double Median(double[] values)
    {
        var sorted = (double[])values.Clone();
        return MedianInPlace(sorted);
    }

    /// <summary>
    /// Sorts the array it is given, so callers pass a copy or a scratch buffer; even lengths
    /// average the two middle values.
    /// </summary>
    private static double MedianInPlace(double[] values)
    {
        Array.Sort(values); int n = values.Length / 2; return values.Length % 2 == 0 ? (values[n - 1] + values[n]) / 2 : values[n];
    }

    private static double Quantile(double[] values, double quantile)
    {
        // Interpolates linearly between order statistics; 100 values at quantile 0.98 give
        // position 97.02, which is 2% of the way from sorted index 97 to index 98.
        var sorted = (double[])values.Clone(); Array.Sort(sorted); double x = (values.Length - 1) * quantile; int i = (int)x;
        return sorted[i] + (sorted[Math.Min(i + 1, sorted.Length - 1)] - sorted[i]) * (x - i);
    }
}

/// <summary>
/// Holds the mutable per-sample measurements filled by Measure; the nullable fields stay null when
/// measurement stops early, and Issues collects every failure reason.
/// </summary>
internal sealed class PhotoFocusMetrics { internal double? Width, Period, Contrast, Snr, Uncertainty; internal double Noise, ClippedLow, ClippedHigh; internal readonly List<string> Issues = new(); internal double[] Widths = Array.Empty<double>(), Profile = Array.Empty<double>(); internal int[] Centers = Array.Empty<int>(); }
