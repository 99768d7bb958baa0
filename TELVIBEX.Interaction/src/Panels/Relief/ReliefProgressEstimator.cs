/*
 * Tracks a multi-layer engraving job and turns layer completions and in-layer fractions into a
 * progress percentage and a remaining-time estimate. Callers set totals and planned overheads,
 * call Start, report the running fraction during a layer and call CompleteLayer at each boundary.
 * ResetTimingBaseline restarts the layer clock without recording a sample, and FinishSuccessfully
 * pins progress at 100. Each completion stores its elapsed seconds, minus any planned inter-layer
 * delay, together with the points engraved since the previous boundary in a bounded queue. The
 * estimate predicts the remaining layer time from that queue, then adds the planned delays,
 * finalization time and the unfinished part of the current layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Estimates the full relief operation progress.  One job may contain many
/// board cycles, and each board cycle contains many engraved layers.  Therefore
/// this estimator deliberately uses two clocks: the current board cycle starts
/// at its first laser event, while layer timings start either after that same
/// cycle's configured clamp/settle/drain delay or after the previous engraved
/// layer.
/// </summary>
internal sealed class ReliefProgressEstimator
{
    /// <summary>
    /// Once more than 24 samples exist, the oldest is dropped, so predictions follow only recent
    /// layers.
    /// </summary>
    private const int MaxTimingSamples = 24;

    /// <summary>
    /// Oldest first; the weighting loops give the last sample the largest weight, so this order
    /// matters.
    /// </summary>
    private readonly Queue<LayerTiming> _timings = new();
    /// <summary>
    /// Start never overwrites an existing value, so a repeated Start keeps the first session time.
    /// </summary>
    private double? _sessionStartedSeconds;
    /// <summary>
    /// Null until the first CompleteLayer or ResetTimingBaseline; until then, timings fall back to
    /// the session start.
    /// </summary>
    private double? _lastCompletionSeconds;
    /// <summary>
    /// The difference between the next cumulative count and this value becomes that layer's point
    /// sample.
    /// </summary>
    private long _lastCompletionPoints;
    /// <summary>
    /// Kept within [0, 0.995] so an unfinished layer never reads as complete; reset at every
    /// boundary.
    /// </summary>
    private double _currentLayerFraction;
    private long _currentLayerPoints;
    /// <summary>
    /// A confirmed fraction gets a wider confidence band in the remaining-time blend.
    /// </summary>
    private bool _currentLayerBoardConfirmed;
    private bool _pointWeightedProgress;
    private bool _pointPlanExact;
    /// <summary>
    /// Set by ResetTimingBaseline because that clock already starts after the cycle delay; cleared
    /// by the next CompleteLayer, so it covers one layer only.
    /// </summary>
    private bool _currentCycleDelayAlreadyExcluded;
    private bool _finishedSuccessfully;
    private int _interLayerDelayMs;
    private int _interLayerDelayTopMs;
    private int _fullModelLayerCount;
    private double _finalizationSeconds;

    internal int CompletedLayers { get; private set; }
    internal int TotalLayers { get; private set; }
    internal long CompletedPoints { get; private set; }
    internal long TotalPoints { get; private set; }
    internal double CurrentLayerFraction => _currentLayerFraction;

    /// <summary>
    /// Example with points: TotalPoints 1000, CompletedPoints 400, current layer 200 points at
    /// fraction 0.5 gives 500/1000 = 50%. Layer mode with 3 of 10 layers done at fraction 0.5 gives
    /// 35%.
    /// </summary>
    internal double ProgressPercent
    {
        get
        {
            if (_finishedSuccessfully) return 100d;
            if (TotalLayers <= 0) return 0d;

            if (_pointWeightedProgress && TotalPoints > 0)
            {
                double completedPoints = Math.Min(TotalPoints, Math.Max(0, CompletedPoints));
                double currentPoints = 0d;
                if (CompletedLayers < TotalLayers && _currentLayerFraction > 0)
                {
                    if (_currentLayerPoints > 0) currentPoints = _currentLayerPoints * _currentLayerFraction;
                    else
                    {
                        // When the current layer's point count is unknown, the remaining points
                        // are split evenly across the remaining layers. Example: 600 remaining
                        // over 7 layers at 0.5 gives about 42.9 points.
                        int remainingLayers = Math.Max(1, TotalLayers - CompletedLayers);
                        currentPoints = (TotalPoints - completedPoints) * _currentLayerFraction / remainingLayers;
                    }
                }
                double total = Math.Min((double)TotalPoints, completedPoints + Math.Max(0, currentPoints));
                double result = 100d * total / TotalPoints;
                // Without an exact plan, the value is capped at 99.5% until every layer is
                // counted.
                return _pointPlanExact || CompletedLayers >= TotalLayers ? result : Math.Min(99.5d, result);
            }

            double completedLayers = Math.Min(
                TotalLayers,
                CompletedLayers + (CompletedLayers < TotalLayers ? _currentLayerFraction : 0d));
            return 100d * completedLayers / TotalLayers;
        }
    }

    /// <summary>
    /// Negative totals become 0, and the total never falls below the completed count.
    /// </summary>
    internal void SetTotalLayers(int totalLayers)
    {
        TotalLayers = Math.Max(0, totalLayers);
        if (TotalLayers < CompletedLayers) TotalLayers = CompletedLayers;
    }

    internal void SetTotalPoints(
        long totalPoints,
        bool pointWeightedProgress = false,
        bool pointPlanExact = false)
    {
        // TotalPoints never falls below the points already completed; point weighting stays off
        // while the total is zero.
        TotalPoints = Math.Max(CompletedPoints, Math.Max(0L, totalPoints));
        _pointWeightedProgress = pointWeightedProgress && TotalPoints > 0;
        _pointPlanExact = _pointWeightedProgress && pointPlanExact;
    }

    internal void ConfigurePlannedOverheads(
        int interLayerDelayMs,
        int interLayerDelayTopMs,
        int fullModelLayerCount,
        double finalizationSeconds)
    {
        _interLayerDelayMs = Math.Max(0, interLayerDelayMs);
        _interLayerDelayTopMs = Math.Max(0, interLayerDelayTopMs);
        _fullModelLayerCount = Math.Max(0, fullModelLayerCount);
        _finalizationSeconds = Math.Max(0d, finalizationSeconds);
    }

    /// <summary>
    /// Clears the finished flag so progress can move again after a restart.
    /// </summary>
    internal void Start(double startedAtSeconds)
    {
        _sessionStartedSeconds ??= startedAtSeconds;
        _finishedSuccessfully = false;
    }

    /// <summary>
    /// A negative currentLayerPoints keeps the stored count. The first board-confirmed report
    /// replaces the fraction even when it is lower; later confirmed reports only raise it. An
    /// unconfirmed report only raises it and drops the confirmed mark. Example: unconfirmed 0.6,
    /// then confirmed 0.4, leaves 0.4 confirmed; a later unconfirmed 0.3 is ignored.
    /// </summary>
    internal void ReportCurrentLayerProgress(double fraction, bool boardConfirmed = false, long currentLayerPoints = -1)
    {
        if (currentLayerPoints >= 0) _currentLayerPoints = currentLayerPoints;
        double bounded = Math.Clamp(fraction, 0d, 0.995d);
        if (boardConfirmed)
        {
            if (!_currentLayerBoardConfirmed)
            {
                _currentLayerBoardConfirmed = true;
                _currentLayerFraction = bounded;
            }
            else if (bounded > _currentLayerFraction) _currentLayerFraction = bounded;
        }
        else if (bounded > _currentLayerFraction)
        {
            _currentLayerFraction = bounded;
            _currentLayerBoardConfirmed = false;
        }
    }

    internal void CompleteLayer(double completedAtSeconds, long cumulativePoints)
    {
        // A cumulative count below the completed points is ignored, so points never go backwards.
        long points = Math.Max(CompletedPoints, cumulativePoints);
        // When neither time is known, no sample is stored, but the counters still advance.
        double? startSeconds = _lastCompletionSeconds ?? _sessionStartedSeconds;
        if (startSeconds is not null)
        {
            // The first layer of every cycle uses the local clamp timeline; later layers use inter-layer pause.
            // The planned pause is not counted as laser time.
            double overhead = CompletedLayers > 0 && !_currentCycleDelayAlreadyExcluded
                ? PlannedDelayAfterOrdinalSeconds(CompletedLayers)
                : 0d;
            // Example: previous boundary 100 s, completion 112 s, planned delay 2 s gives a 10 s
            // sample.
            double seconds = completedAtSeconds - startSeconds.Value - overhead;
            // Durations of about zero or below, such as when the delay exceeds the measured gap,
            // are dropped.
            if (seconds > 0.001d)
            {
                _timings.Enqueue(new LayerTiming(
                    seconds,
                    Math.Max(0, points - _lastCompletionPoints)));
                while (_timings.Count > MaxTimingSamples) _timings.Dequeue();
            }
        }
        _lastCompletionSeconds = completedAtSeconds;
        _lastCompletionPoints = points;
        CompletedPoints = points;
        ++CompletedLayers;
        _currentLayerFraction = 0d;
        _currentLayerPoints = 0;
        _currentLayerBoardConfirmed = false;
        _currentCycleDelayAlreadyExcluded = false;
        // Completions beyond a set total grow the total; a total of zero stays zero.
        if (TotalLayers > 0 && CompletedLayers > TotalLayers) TotalLayers = CompletedLayers;
    }

    /// <summary>
    /// Starts the layer clock at nowSeconds, keeps the completed counts and records no sample, so
    /// the time before it never enters the statistics.
    /// </summary>
    internal void ResetTimingBaseline(double nowSeconds)
    {
        double startedAt = _sessionStartedSeconds.GetValueOrDefault();
        if (_sessionStartedSeconds is null)
        {
            startedAt = nowSeconds;
            _sessionStartedSeconds = startedAt;
        }
        _lastCompletionSeconds = nowSeconds;
        _lastCompletionPoints = CompletedPoints;
        _currentLayerFraction = 0d;
        _currentLayerPoints = 0;
        _currentLayerBoardConfirmed = false;
        _currentCycleDelayAlreadyExcluded = true;
    }

    internal void FinishSuccessfully()
    {
        // Shrinking the total to the completed count makes the remaining layer count zero.
        if (CompletedLayers > 0) TotalLayers = CompletedLayers;
        _currentLayerFraction = 0d;
        _currentLayerPoints = 0;
        _currentLayerBoardConfirmed = false;
        _finishedSuccessfully = true;
    }

    /// <summary>
    /// Elapsed time is measured from the last boundary, so it includes any armed cycle delay that
    /// has not yet passed.
    /// </summary>
    internal double? EstimateRemainingSeconds(double nowSeconds)
    {
        int remainingLayers = Math.Max(0, TotalLayers - CompletedLayers);
        double? boundaryStart = _lastCompletionSeconds ?? _sessionStartedSeconds;
        double elapsedInCurrentCycle = boundaryStart is null
            ? 0d
            : Math.Max(0d, nowSeconds - boundaryStart.Value);

        // At this point every engraving layer has completed.  Only the planned delay and
        // finalization overhead remain.
        if (remainingLayers == 0)
        {
            if (_finishedSuccessfully) return 0d;
            // After the last layer, only the delay after it and finalization remain, floored at
            // 0.5 s until FinishSuccessfully.
            double traceOverhead = PlannedDelayAfterOrdinalSeconds(CompletedLayers) + _finalizationSeconds;
            return Math.Max(0.5d, traceOverhead - elapsedInCurrentCycle);
        }

        // The armed cycle delay is part of the current cycle's cost.
        double currentDelay = CompletedLayers > 0 && !_currentCycleDelayAlreadyExcluded
            ? PlannedDelayAfterOrdinalSeconds(CompletedLayers)
            : 0d;

        Prediction? learned = PredictAtCycleStart(remainingLayers);
        if (learned is null)
        {
            // With no samples, the estimate needs a fraction of at least 1% and more than 0.05 s
            // elapsed; otherwise it returns null.
            if (_currentLayerFraction < 0.01d || elapsedInCurrentCycle <= 0.05d) return null;
            // Example: 12 s elapsed, 2 s delay, fraction 0.25 gives a 40 s layer and 30 s left in
            // it; with 5 layers remaining, 4 × 40 s follow, plus delays and finalization.
            double nominalCurrentLayer = Math.Max(0.05d, elapsedInCurrentCycle - currentDelay)
                                      / _currentLayerFraction;
            double firstCurrent = Math.Max(0.5d, currentDelay + nominalCurrentLayer - elapsedInCurrentCycle);
            double pendingLayersAfterCurrent = nominalCurrentLayer * Math.Max(0, remainingLayers - 1);
            double pendingDelays = PlannedDelaysAfterCurrent(remainingLayers);
            double legacy = firstCurrent + pendingLayersAfterCurrent + pendingDelays + _finalizationSeconds;
            return FiniteNonNegative(legacy);
        }

        double futureClampAndLayers = learned.Value.TotalSeconds;
        double nominalCurrent = learned.Value.NominalCurrentLayerSeconds;
        // The prediction includes the current layer's nominal time; it is subtracted here because
        // the current layer is computed separately below.
        double hardwareTail = Math.Max(0d, futureClampAndLayers - nominalCurrent)
            + PlannedDelaysAfterCurrent(remainingLayers)
            + _finalizationSeconds;

        double current;
        if (_currentLayerFraction >= 0.01d && elapsedInCurrentCycle > 0.05d)
        {
            // Blend the nominal layer time with the time extrapolated from the reported fraction,
            // according to how trustworthy the fraction is.
            double empirical = Math.Max(0.05d, elapsedInCurrentCycle - currentDelay) / _currentLayerFraction;
            // Very early fractions are noisy; a board-confirmed fraction gets more weight.
            double fractionConfidence = Math.Clamp(
                (_currentLayerFraction - 0.01d) / 0.34d,
                _currentLayerBoardConfirmed ? 0.22d : 0.08d,
                _currentLayerBoardConfirmed ? 1d : 0.72d);
            if (_timings.Count > 0)
            {
                // Even when the fraction has raced ahead, keep the extrapolated layer time above a
                // share of the nominal layer time.
                empirical = Math.Max(empirical, nominalCurrent * (_currentLayerBoardConfirmed ? 0.45d : 0.65d));
            }
            // Example: nominal 30 s, empirical 40 s, unconfirmed fraction 0.18 gives confidence
            // (0.17/0.34) = 0.5 and a 35 s layer; with 2 s delay and 12 s elapsed, 25 s remain.
            double normalized = nominalCurrent * (1d - fractionConfidence) + empirical * fractionConfidence;
            current = Math.Max(0d, currentDelay + normalized - elapsedInCurrentCycle);
            // While the layer is below the fraction cap, at least 0.5 s is reported.
            if (_currentLayerFraction < 0.995d) current = Math.Max(0.5d, current);
        }
        else
        {
            // No measured current-layer fraction is available (for example dry-run/simulation).
            double legacyCurrent = currentDelay + nominalCurrent;
            current = Math.Max(0d, legacyCurrent - elapsedInCurrentCycle);
            // Once elapsed time passes the expected layer time, a fixed 0.5 s is shown.
            if (elapsedInCurrentCycle >= legacyCurrent) current = 0.5d;
        }

        // NaN, infinite or negative totals become null.
        return FiniteNonNegative(hardwareTail + current);
    }

    internal double? EstimateRemainingSeconds()
    {
        // Using the last boundary as "now" makes elapsed time zero. Without samples, this returns
        // null.
        double referenceTime = _lastCompletionSeconds ?? _sessionStartedSeconds ?? 0d;
        return EstimateRemainingSeconds(referenceTime);
    }

    /// <summary>
    /// Preference order: fitted fixed-plus-per-point model, then point-proportional scaling, then
    /// the robust average times remaining layers.
    /// </summary>
    private Prediction? PredictAtCycleStart(int remainingLayers)
    {
        if (_timings.Count == 0) return null;
        var samplesArray = _timings.ToArray();
        double recentLayerSeconds = RobustRecentLayerSeconds(samplesArray);
        double legacyCurrentSeconds = recentLayerSeconds * remainingLayers;
        long remainingPoints = Math.Max(0L, TotalPoints - CompletedPoints);

        long knownPoints = samplesArray.Sum(s => s.Points);
        // Without point information, the recent-layer average is used for every remaining layer.
        if (TotalPoints <= 0L || remainingPoints <= 0L || knownPoints <= 0L)
            return new Prediction(legacyCurrentSeconds, recentLayerSeconds);

        // Scale the observed layer time by the points still to be engraved.
        double pointMatchedCurrentSeconds = samplesArray.Sum(s => s.Seconds) / knownPoints * remainingPoints;
        // Example: samples total 60 s for 3000 points; 1500 remaining points give 30 s, or 6 s per
        // layer over 5 layers.
        double pointMatchedNominalLayerSeconds = pointMatchedCurrentSeconds / remainingLayers;

        if (TryFitPointModel(samplesArray, out double fixedSeconds, out double secondsPerPoint))
        {
            // Example: fixed 2 s, 0.01 s per point, 5 layers, 1500 points gives 10 + 15 = 25 s and
            // 2 + 0.01 × 300 = 5 s per layer.
            double fittedTotalSeconds = fixedSeconds * remainingLayers + secondsPerPoint * remainingPoints;
            double averageRemainingPoints = remainingPoints / (double)remainingLayers;
            double fittedNominalLayerSeconds = fixedSeconds + secondsPerPoint * averageRemainingPoints;
            if (double.IsFinite(fittedTotalSeconds)
                && fittedTotalSeconds >= 0
                && double.IsFinite(fittedNominalLayerSeconds)
                && fittedNominalLayerSeconds > 0)
            {
                return new Prediction(fittedTotalSeconds, fittedNominalLayerSeconds);
            }
        }

        if (double.IsFinite(pointMatchedCurrentSeconds)
            && pointMatchedCurrentSeconds >= 0
            && double.IsFinite(pointMatchedNominalLayerSeconds)
            && pointMatchedNominalLayerSeconds > 0)
        {
            return new Prediction(
                pointMatchedCurrentSeconds,
                pointMatchedNominalLayerSeconds);
        }

        return new Prediction(legacyCurrentSeconds, recentLayerSeconds);
    }

    /// <summary>
    /// Sums one delay after each remaining layer, including the last. Example: 3 completed and 2
    /// remaining covers ordinals 4 and 5.
    /// </summary>
    private double PlannedDelaysAfterCurrent(int remainingLayers)
    {
        if (remainingLayers <= 0) return 0d;
        double total = 0d;
        int endOrdinal = CompletedLayers + remainingLayers;
        for (int ordinal = CompletedLayers + 1; ordinal <= endOrdinal; ++ordinal)
            total += PlannedDelayAfterOrdinalSeconds(ordinal);
        return total;
    }

    /// <summary>
    /// Ramps linearly from the base delay to the top delay over the full model's layers. Example:
    /// 1000 to 3000 ms over 10 layers gives 2 s after layer 5 and 3 s after layer 10 and beyond.
    /// The delay stays flat when the top is not larger or the count is zero.
    /// </summary>
    private double PlannedDelayAfterOrdinalSeconds(int completedOrdinal)
    {
        if (completedOrdinal <= 0) return 0d;
        int delayMs = _interLayerDelayMs;
        if (_interLayerDelayTopMs > _interLayerDelayMs && _fullModelLayerCount > 0)
        {
            double ratio = Math.Min(1d, completedOrdinal / (double)_fullModelLayerCount);
            delayMs = _interLayerDelayMs + (int)Math.Round((_interLayerDelayTopMs - _interLayerDelayMs) * ratio);
        }
        return delayMs / 1000d;
    }

    /// <summary>
    /// Example, oldest first: 10, 10 and 100 s give a median of 10 and a band of [2.5, 40]. The 100
    /// s sample becomes 40, and the weights 0.7744, 0.88 and 1 give about 21.3 s.
    /// </summary>
    private static double RobustRecentLayerSeconds(IReadOnlyList<LayerTiming> samples)
    {
        double[] sorted = samples.Select(s => s.Seconds).OrderBy(v => v).ToArray();
        double median = sorted.Length % 2 == 0
            ? (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) * 0.5d
            : sorted[sorted.Length / 2];
        // Clamp outliers to a band around the median.
        double minimum = Math.Max(0.001d, median * 0.25d);
        double maximum = Math.Max(minimum, median * 4.0d);

        // Weighted by recency; a bad one-off settle delay does not dominate the ETA.
        double weighted = 0d;
        double weightSum = 0d;
        for (int i = 0; i < samples.Count; ++i)
        {
            double weight = Math.Pow(0.88d, samples.Count - 1 - i);
            weighted += Math.Clamp(samples[i].Seconds, minimum, maximum) * weight;
            weightSum += weight;
        }
        // The floor only guards the division; with at least one sample, the weight sum is already
        // 1 or more.
        return weighted / Math.Max(1e-9d, weightSum);
    }

    /// <summary>
    /// Weighted least squares of seconds against points, using the same 0.88-per-step recency
    /// weights as the robust average.
    /// </summary>
    private static bool TryFitPointModel(
        IReadOnlyList<LayerTiming> samples,
        out double fixedSeconds,
        out double secondsPerPoint)
    {
        fixedSeconds = 0d;
        secondsPerPoint = 0d;
        // A fixed+per-point model must not extrapolate the entire remaining job from
        // fewer than four recent layers.
        if (samples.Count < 4) return false;
        double sumWeight = 0d;
        double sumPoints = 0d;
        double sumSeconds = 0d;
        for (int i = 0; i < samples.Count; ++i)
        {
            double weight = Math.Pow(0.88d, samples.Count - 1 - i);
            sumWeight += weight;
            sumPoints += samples[i].Points * weight;
            sumSeconds += samples[i].Seconds * weight;
        }
        double meanPoints = sumPoints / sumWeight;
        double meanSeconds = sumSeconds / sumWeight;

        double sxx = 0d, sxy = 0d, syy = 0d;
        for (int i = 0; i < samples.Count; ++i)
        {
            double weight = Math.Pow(0.88d, samples.Count - 1 - i);
            double dx = samples[i].Points - meanPoints;
            double dy = samples[i].Seconds - meanSeconds;
            sxx += weight * dx * dx;
            sxy += weight * dx * dy;
            syy += weight * dy * dy;
        }
        // A tiny point-count spread makes least squares numerically unstable.
        if (sxx <= Math.Max(1e-9d, meanPoints * meanPoints * 0.01d)) return false;
        secondsPerPoint = sxy / sxx;
        fixedSeconds = meanSeconds - secondsPerPoint * meanPoints;
        // A negative slope or intercept has no physical meaning, so the fit is rejected.
        if (secondsPerPoint < 0d || fixedSeconds < 0d) return false;

        // Require a meaningful correlation before using the point model instead of the recent-layer average.
        double rSquared = syy <= 1e-9d ? 0d : sxy * sxy / (sxx * syy);
        return rSquared >= 0.25d
            && double.IsFinite(secondsPerPoint)
            && double.IsFinite(fixedSeconds);
    }

    private static double? FiniteNonNegative(double value)
        => double.IsFinite(value) && value >= 0d ? value : null;

    private readonly struct LayerTiming
    {
        internal LayerTiming(double seconds, long points)
        {
            Seconds = seconds;
            // Negative point deltas are stored as zero.
            Points = Math.Max(0L, points);
        }

        internal double Seconds { get; }
        internal long Points { get; }
    }

    /// <summary>Total remaining layer time and the nominal time of the current layer.</summary>
    private readonly struct Prediction
    {
        internal Prediction(double totalSeconds, double nominalCurrentLayerSeconds)
        {
            TotalSeconds = totalSeconds;
            NominalCurrentLayerSeconds = nominalCurrentLayerSeconds;
        }

        internal double TotalSeconds { get; }
        internal double NominalCurrentLayerSeconds { get; }
    }
}
