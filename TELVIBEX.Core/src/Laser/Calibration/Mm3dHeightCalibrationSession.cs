/*
 * Guides an operator through a staged height calibration: `ConfigureReference` stores measured
 * endpoints relative to Z0, `ConfigureLayers` or `ConfigureNativeLayers` builds the list of target
 * heights, and the per-layer methods record mechanical position, focus compensation, scales and
 * offsets in stage order. The `Stage` field gates every step, and `SelectLayer` moves between
 * layers and clears their confirmations. Once every layer is confirmed, `BuildStf` interpolates
 * the original STF at each height and applies the recorded corrections, and `BuildCfg` writes the
 * measured configuration. The first STF passed in binds the session by its hash, and later calls
 * with a different table are refused. `ToJson` and `FromJson` run `Validate`, which replays the
 * layer plan to detect inconsistent state.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>OEM height calibration mode.</summary>
public enum Mm3dHeightCalibrationMode { LargeField, NonLargeField, Custom }

/// <summary>Operator progression for one height session.</summary>
public enum Mm3dHeightCalibrationStage
{
    /// <summary>
    /// Declaration order matters: `AdoptNativeWorkingTable` compares stages with &lt; and &gt;, so
    /// the operator steps must stay in this sequence.
    /// </summary>
    Reference,
    LayerPlan,
    MechanicalPosition,
    Focus,
    ScaleAndOffsets,
    Complete,
    Cancelled
}

/// <summary>One target height, its manual status, and its STF row corrections.</summary>
public sealed class Mm3dHeightCalibrationLayer
{
    /// <summary>Target height, millimetres relative to measured Z0.</summary>
    public double TargetZMm { get; set; }

    /// <summary>Confirmed absolute mechanical height at this target.</summary>
    public double? ConfirmedMechanicalMm { get; set; }

    /// <summary>Signed Focus S adjustment relative to the original STF row.</summary>
    public double? FocusCompensationS { get; set; }

    /// <summary>Operator has accepted the trialled Focus S compensation.</summary>
    public bool FocusConfirmed { get; set; }

    /// <summary>All four measured XY scales are explicit multipliers of the original STF.</summary>
    public bool ScaleMeasured { get; set; }

    /// <summary>Final STF-unit offset delta (no implicit mm-to-STF scaling).</summary>
    public double OffsetXDeltaMm { get; set; }

    /// <summary>Final STF-unit offset delta (no implicit mm-to-STF scaling).</summary>
    public double OffsetYDeltaMm { get; set; }

    /// <summary>Each XY target direction is measured independently.</summary>
    public double ScaleXPositiveMultiplier { get; set; } = 1;
    /// <summary>
    /// The defaults of 1 let unmeasured layers pass `Validate`'s positive-scale check; a layer can
    /// reach `Confirmed` only after `SetScaleAndOffsets` overwrites all four.
    /// </summary>
    public double ScaleYPositiveMultiplier { get; set; } = 1;
    public double ScaleXNegativeMultiplier { get; set; } = 1;
    public double ScaleYNegativeMultiplier { get; set; } = 1;

    /// <summary>Layer has all required explicit human measurements.</summary>
    public bool Confirmed { get; set; }
}

/// <summary>
/// Mode-specific Z = 0 height-to-S procedure. Every mechanical, focus, scale,
/// and offset value is a human measurement; nothing is inferred hidden.
/// </summary>
public sealed class Mm3dHeightCalibrationSession
{
    /// <summary>
    /// `Validate` rejects any deserialized session whose `Format` differs from this value.
    /// </summary>
    public const string FormatName = "SOLROVIA.HeightCalibration/1";
    /// <summary>
    /// Serves both as the smallest allowed step magnitude and as the smallest allowed gap between
    /// adjacent planned heights.
    /// </summary>
    private const double MinimumSeparation = 0.001; // layers too close indistinguishable from 0 / endpoint

    /// <summary>
    /// `IgnoreReadOnlyProperties` keeps the computed getters out of the JSON, including
    /// `CurrentTargetMechanicalMm`, which throws when there are no layers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true
    };

    public string Format { get; set; } = FormatName;
    public Mm3dHeightCalibrationMode Mode { get; set; }
    /// <summary>
    /// Fixed by `Create` from the mode; `Validate` recomputes it through `Create` to detect a
    /// mismatch.
    /// </summary>
    public int NaturePosition { get; set; }
    public Mm3dHeightCalibrationStage Stage { get; set; }

    /// <summary>
    /// Hash of the original STF the session is bound to. It prevents a session
    /// from applying one source STF and generating another's values.
    /// </summary>
    public string BaselineStfSha256 { get; set; } = string.Empty;

    /// <summary>Operator-measured absolute mechanical height at Z0.</summary>
    public double Z0MechanicalMm { get; set; }

    /// <summary>Operator-measured CFG values.</summary>
    public Mm3dFocusConfigValues? Configuration { get; set; }

    /// <summary>Endpoints define a plan; no carriage moves without explicit operator intent.</summary>
    public bool AutomaticMechanicalMove { get; set; }

    // Native manual protocol state; written only when set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeManualSequence { get; set; }

    /// <summary>
    /// A native manual plan with no descent and a single position repeats that
    /// position instead of advancing.
    /// </summary>
    [JsonIgnore]
    public bool NativeRepeatCurrentPosition
        => NativeManualSequence && StepMm == 0 && Layers.Count == 1;

    /// <summary>
    /// Stored in plan order: ascending Z for a positive step and descending for a negative one.
    /// Native plans go from the start height toward the descent endpoint.
    /// </summary>
    public List<Mm3dHeightCalibrationLayer> Layers { get; set; } = [];
    public double StartZMm { get; set; }
    public double StepMm { get; set; }
    /// <summary>
    /// Indexes `Layers`; `Validate` checks that it is in range, but the setter itself does not.
    /// </summary>
    public int CurrentIndex { get; set; }

    /// <summary>
    /// Assumes `CurrentIndex` is within `Layers`; an out-of-range index set directly throws from
    /// the list indexer.
    /// </summary>
    public Mm3dHeightCalibrationLayer? CurrentLayer => Layers.Count == 0 ? null : Layers[CurrentIndex];
    /// <summary>
    /// Converts the Z0-relative target back to an absolute height, e.g. Z0 at 50 mm and a target of
    /// -2 gives 48 mm.
    /// </summary>
    public double CurrentTargetMechanicalMm => CurrentLayer is { } layer
        ? Z0MechanicalMm + layer.TargetZMm
        : throw new InvalidOperationException("Configure the layer plan first.");

    /// <summary>
    /// Returns 0 until `ConfigureReference` has stored a configuration.
    /// </summary>
    public double ZRangeMm => Configuration is { } measured ? measured.ZMax - measured.ZMin : 0;

    /// <summary>Large = -32768, Non-large = 0; any other mode takes the custom value.</summary>
    public static Mm3dHeightCalibrationSession Create(Mm3dHeightCalibrationMode mode, int customNaturePos = 0)
    {
        // Rejects integer values cast to the enum that match no declared member.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        var natureProfile = mode switch
        {
            Mm3dHeightCalibrationMode.LargeField => -32768,
            Mm3dHeightCalibrationMode.NonLargeField => 0,
            _ => customNaturePos
        };
        // Only the custom value can fail this check, since the two fixed values already fit in a
        // `short`.
        if (natureProfile < short.MinValue || natureProfile > short.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(customNaturePos));
        // A new session has no configuration and no layers, so `ConfigureReference` must run
        // first.
        return new()
        {
            Mode = mode,
            NaturePosition = natureProfile,
            Stage = Mm3dHeightCalibrationStage.Reference
        };
    }

    /// <summary>Bind manual Z0, Zmin, and Zmax plus both measured S setpoints and cold-start factors.</summary>
    public void ConfigureReference(
        double workingDistanceMm,
        double z0MechanicalMm,
        double zMinMechanicalMm,
        double zMaxMechanicalMm,
        int sMin,
        int sMax,
        double xzFactor = 0,
        double yzFactor = 0)
    {
        // Allowed from any stage except Cancelled; calling it again discards the plan and the STF
        // binding further down.
        EnsureActive();
        RequireFinite(z0MechanicalMm);
        RequireFinite(zMinMechanicalMm);
        RequireFinite(zMaxMechanicalMm);
        // Large field requires Zmax at Z0 unless a native manual sequence is active.
        if (Mode == Mm3dHeightCalibrationMode.LargeField && !NativeManualSequence
            && Math.Abs(zMaxMechanicalMm - z0MechanicalMm) > 1e-9)
            throw new InvalidDataException("Large-field calibration requires Zmax = measured Z0.");
        // Non-large field needs Zmin < Z0 < Zmax strictly; large field needs Zmin < Z0 and Zmax >=
        // Z0. For example, Z0 = 50, Zmin = 40, Zmax = 60 passes and is stored as ZMin -10, ZMax
        // +10.
        if (zMinMechanicalMm >= z0MechanicalMm || zMaxMechanicalMm < z0MechanicalMm
            || (Mode != Mm3dHeightCalibrationMode.LargeField && zMaxMechanicalMm <= z0MechanicalMm))
            throw new InvalidDataException("Measured endpoints must bracket Z0; large field has Zmax = Z0.");
        // Endpoints are stored relative to Z0, so Z0 itself is height 0 in every later
        // calculation.
        var configuration = new Mm3dFocusConfigValues(
            sMin,
            sMax,
            zMinMechanicalMm - z0MechanicalMm,
            zMaxMechanicalMm - z0MechanicalMm,
            xzFactor,
            yzFactor,
            NaturePosition,
            workingDistanceMm);
        // The configuration is validated before anything is assigned, so a failing call leaves the
        // session unchanged.
        configuration.Validate();
        Configuration = configuration;
        Z0MechanicalMm = z0MechanicalMm;
        // A new reference invalidates the earlier layers, position and STF hash, because layer
        // targets are relative to the old Z0 and range.
        Layers.Clear();
        CurrentIndex = 0;
        BaselineStfSha256 = string.Empty;
        Stage = Mm3dHeightCalibrationStage.LayerPlan;
    }

    /// <summary>
    /// Start at one measured endpoint and move toward the other by a signed step.
    /// Both endpoints and Z0 are always included, each exactly once.
    /// </summary>
    public void ConfigureLayers(double startZMm, double stepMm, bool automaticMechanicalMove)
    {
        EnsureActive();
        if (Configuration is not { } measured)
            throw new InvalidOperationException("Measure focus reference and range first.");
        RequireFinite(startZMm);
        RequireFinite(stepMm);
        double min = measured.ZMin, max = measured.ZMax;
        // The start must coincide with one measured endpoint to within 1e-9.
        bool startFromMin = Math.Abs(startZMm - min) <= 1e-9;
        bool startFromMax = Math.Abs(startZMm - max) <= 1e-9;
        // The step must exceed `MinimumSeparation` in magnitude and point toward the other
        // endpoint: positive from ZMin, negative from ZMax.
        if ((!startFromMin && !startFromMax) || Math.Abs(stepMm) <= MinimumSeparation
            || (startFromMin && stepMm <= 0) || (startFromMax && stepMm >= 0))
            throw new InvalidDataException(
                "Start at a measured range endpoint and step toward the other endpoint.");
        double target = startFromMin ? max : min;
        // Counts the whole steps that fit. For example, ZMin -10, ZMax 10, start -10, step 3 gives
        // floor(20/3) = 6 intermediates: -7, -4, -1, 2, 5, 8. A count too large for `int` throws
        // `OverflowException` through `checked`.
        int intermediates = checked((int)Math.Floor(Math.Abs((target - startZMm) / stepMm)));
        // Caps the intermediates at 2000 before the endpoints and Z0 are added.
        if (intermediates > 2000)
            throw new InvalidDataException("The height plan may contain at most 2002 layers.");
        // Both endpoints and Z0 are always layers.
        var raw = new List<double> { startZMm, target, 0 };
        for (int i = 1; i <= intermediates; i++) raw.Add(startZMm + i * stepMm);
        // Drops points beyond the range (with a 1e-9 tolerance) and sorts ascending so duplicates
        // become neighbours.
        raw = [.. raw.Where(z => z >= min - 1e-9 && z <= max + 1e-9).OrderBy(z => z)];
        var distinct = new List<double>();
        foreach (var value in raw)
        {
            // Snaps near-zero values to exactly 0 and clamps tolerance overshoot onto the
            // endpoint. Values within 1e-9 of the previous one are merged, so an intermediate that
            // lands on the target is kept once. In the example above the result is -10, -7, -4,
            // -1, 0, 2, 5, 8, 10.
            double normalised = Math.Abs(value) < 1e-9 ? 0 : Math.Clamp(value, min, max);
            if (distinct.Count == 0 || Math.Abs(normalised - distinct[^1]) > 1e-9) distinct.Add(normalised);
        }
        // Rejects heights too close together. For example, with ZMax 8.0005 and step 3 from -10,
        // the intermediate 8 sits 0.0005 from the endpoint, so the call throws.
        for (int i = 1; i < distinct.Count; i++)
            if (distinct[i] - distinct[i - 1] <= MinimumSeparation)
                throw new InvalidDataException(
                    "A step falls within 0.001 mm of an endpoint or Z0. Adjust the step.");
        // A negative step started from ZMax, so reversing makes the plan begin at the start
        // endpoint.
        if (stepMm < 0) distinct.Reverse();
        Layers = [.. distinct.Select(z => new Mm3dHeightCalibrationLayer { TargetZMm = z })];
        // Marks this as a regular plan, which enables the mechanical-position stage and the CFG
        // S-envelope check.
        NativeManualSequence = false;
        AutomaticMechanicalMove = automaticMechanicalMove;
        StartZMm = startZMm;
        StepMm = stepMm;
        CurrentIndex = 0;
        Stage = Mm3dHeightCalibrationStage.MechanicalPosition;
    }

    /// <summary>
    /// Native manual calibration starts inside the measured range and descends by a
    /// fixed step to the endpoint in that direction; a zero descent yields a single
    /// position. No mechanical axis is moved.
    /// </summary>
    public void ConfigureNativeLayers(double startZMm, double descentMm)
    {
        EnsureActive();
        RequireFinite(startZMm);
        RequireFinite(descentMm);
        // A missing configuration is reported with the same error as a start outside the range.
        if (Configuration is not { } measured || startZMm < measured.ZMin || startZMm > measured.ZMax)
            throw new InvalidDataException("Choose a finite descent and a start inside the measured range.");
        // A positive descent heads to ZMin, a negative one to ZMax, and zero stays at the start.
        double end = descentMm == 0 ? startZMm : descentMm > 0 ? measured.ZMin : measured.ZMax;
        // For example, start 5, ZMin -10, descent 4: required = 3.75, which rounds up to 4 steps.
        // The layers are 5, 1, -3, -7, -10, with the last forced to the endpoint. If the start is
        // less than one step from the end, required < 1 gives a single layer.
        double required = descentMm == 0 ? 0 : (startZMm - end) / descentMm;
        // A zero descent gives one step when the start sits exactly on a measured endpoint, and
        // none otherwise.
        double descentSteps = descentMm == 0
            ? (startZMm == measured.ZMin || startZMm == measured.ZMax ? 1 : 0)
            : required < 1 ? 0 : Math.Ceiling(required);
        if (!double.IsFinite(descentSteps) || descentSteps > 2000)
            throw new InvalidDataException("The height plan may contain at most 2001 positions.");
        int last = checked((int)descentSteps);
        // Native mode never moves an axis, so the automatic flag is forced off whatever was stored
        // before.
        NativeManualSequence = true;
        AutomaticMechanicalMove = false;
        StartZMm = startZMm;
        StepMm = descentMm;
        CurrentIndex = 0;
        Layers = [.. Enumerable.Range(0, last + 1).Select(i => new Mm3dHeightCalibrationLayer
        {
            TargetZMm = last == 0 ? startZMm
                : i == last ? end
                : descentMm > 0 ? Math.Max(end, startZMm - i * descentMm)
                : Math.Min(end, startZMm - i * descentMm)
        })];
        // Native plans skip `MechanicalPosition` and start directly at `Focus`.
        Stage = Mm3dHeightCalibrationStage.Focus;
    }

    /// <summary>
    /// Bind the session to the STF observed in Native Parameters, so that later
    /// steps use this table as the original reference.
    /// </summary>
    public void AdoptNativeWorkingTable(Mm3dStfV3Table table)
    {
        EnsureActive();
        // Allowed only in a native plan at Focus or ScaleAndOffsets, using the enum ordering.
        if (!NativeManualSequence || Stage is < Mm3dHeightCalibrationStage.Focus or > Mm3dHeightCalibrationStage.ScaleAndOffsets)
            throw new InvalidOperationException("Native Apply requires an active manual calibration position.");
        ArgumentNullException.ThrowIfNull(table);
        // Unlike `BindBaseline`, this overwrites any existing binding without comparing hashes.
        BaselineStfSha256 = table.SourceSha256;
    }

    /// <summary>
    /// Restart only native focus for the current height. Focus and layer
    /// confirmation are cleared so the same position can be calibrated again.
    /// </summary>
    public void ReturnToNativeFocus()
    {
        RequireStage(Mm3dHeightCalibrationStage.ScaleAndOffsets);
        if (!NativeManualSequence)
            throw new InvalidOperationException("Not a native manual sequence.");
        // The recorded scales, offsets and `ScaleMeasured` are kept, so after refocusing the layer
        // can be confirmed without entering them again.
        CurrentLayer!.FocusConfirmed = false;
        CurrentLayer.Confirmed = false;
        Stage = Mm3dHeightCalibrationStage.Focus;
    }

    public void ConfirmMechanicalPosition(double measuredMechanicalMm, double toleranceMm = 0.01)
    {
        RequireStage(Mm3dHeightCalibrationStage.MechanicalPosition);
        RequireFinite(measuredMechanicalMm);
        // The tolerance must lie in [0, 0.1]. For example, a 48 mm target with the default 0.01
        // accepts 47.995 to 48.005.
        if (!double.IsFinite(toleranceMm) || toleranceMm is < 0 or > 0.1
            || Math.Abs(measuredMechanicalMm - CurrentTargetMechanicalMm) > toleranceMm)
            throw new InvalidDataException("The confirmed mechanical position does not match this calibration layer.");
        // `Validate` later requires this stored height to stay within 0.1 of the target.
        CurrentLayer!.ConfirmedMechanicalMm = measuredMechanicalMm;
        Stage = Mm3dHeightCalibrationStage.Focus;
    }

    /// <summary>Records the signed S compensation and returns the resulting total Focus S.</summary>
    public double SetFocusCompensationS(double compensationS, Mm3dStfV3Table originalStf)
    {
        RequireStage(Mm3dHeightCalibrationStage.Focus);
        RequireFinite(compensationS);
        // The first table passed binds the session hash; a later call with a different table
        // throws before anything is recorded.
        BindBaseline(originalStf);
        // For example, original rows with S 1000 at Z -10 and S 2000 at Z 10 give S 1500 at target
        // 0; a compensation of -20 yields 1480.
        double proposed = InterpolateOriginal(originalStf, CurrentLayer!.TargetZMm).FocusS + compensationS;
        // The value is checked before it is stored, so a rejected compensation leaves the layer
        // fields as they were.
        ValidateS(proposed);
        CurrentLayer.FocusCompensationS = compensationS;
        // Any new trial value revokes earlier confirmations, so focus and the layer must be
        // confirmed again.
        CurrentLayer.FocusConfirmed = false;
        CurrentLayer.Confirmed = false;
        return proposed;
    }

    public void ConfirmFocus()
    {
        RequireStage(Mm3dHeightCalibrationStage.Focus);
        if (CurrentLayer!.FocusCompensationS is null)
            throw new InvalidOperationException("Set the trialled Focus S compensation first.");
        CurrentLayer.FocusConfirmed = true;
        // Advances to scale entry; that stage is left only through `ConfirmLayer`, layer
        // navigation or `ReturnToNativeFocus`.
        Stage = Mm3dHeightCalibrationStage.ScaleAndOffsets;
    }

    /// <summary>Measured four-way scale multipliers and offset deltas in final STF units.</summary>
    public void SetScaleAndOffsets(
        double xPlus,
        double yPlus,
        double xMinus,
        double yMinus,
        double offsetXDeltaMm,
        double offsetYDeltaMm)
    {
        RequireStage(Mm3dHeightCalibrationStage.ScaleAndOffsets);
        // All four multipliers are checked before any assignment, so a bad value never leaves a
        // partial update.
        foreach (double multiplier in new[] { xPlus, yPlus, xMinus, yMinus })
            if (!double.IsFinite(multiplier) || multiplier <= 0)
                throw new InvalidDataException("All four measured scale multipliers must be positive.");
        RequireFinite(offsetXDeltaMm);
        RequireFinite(offsetYDeltaMm);
        var layer = CurrentLayer!;
        layer.ScaleXPositiveMultiplier = xPlus;
        layer.ScaleYPositiveMultiplier = yPlus;
        layer.ScaleXNegativeMultiplier = xMinus;
        layer.ScaleYNegativeMultiplier = yMinus;
        layer.OffsetXDeltaMm = offsetXDeltaMm;
        layer.OffsetYDeltaMm = offsetYDeltaMm;
        layer.ScaleMeasured = true;
        // The stage stays at ScaleAndOffsets, so values can be re-entered repeatedly, but each
        // entry needs a new `ConfirmLayer`.
        layer.Confirmed = false;
    }

    public void ConfirmLayer()
    {
        RequireStage(Mm3dHeightCalibrationStage.ScaleAndOffsets);
        if (!CurrentLayer!.FocusConfirmed || !CurrentLayer.ScaleMeasured)
            throw new InvalidOperationException("Complete focus and all four XY scales / offsets first.");
        // Revisiting a layer through `SelectLayer` clears this flag, so Complete is reached only
        // once every layer is confirmed at the same time.
        CurrentLayer.Confirmed = true;
        // A repeating native position never completes the session.
        if (!NativeRepeatCurrentPosition && Layers.All(layer => layer.Confirmed))
            Stage = Mm3dHeightCalibrationStage.Complete;
    }

    /// <summary>Move only after the current layer was explicitly confirmed.</summary>
    public void MoveNext()
    {
        EnsureActive();
        if (CurrentLayer is null || !CurrentLayer.Confirmed)
            throw new InvalidOperationException("Confirm the current layer before advancing.");
        // A single repeating native position is revisited rather than advanced.
        if (NativeRepeatCurrentPosition)
        {
            // `SelectLayer` clears the single layer's flags and returns to Focus for another pass.
            SelectLayer(0);
            return;
        }
        if (CurrentIndex >= Layers.Count - 1) throw new InvalidOperationException("Already at the last layer.");
        SelectLayer(CurrentIndex + 1);
    }

    public void MovePrevious()
    {
        EnsureActive();
        // Unlike `MoveNext`, going back does not require the current layer to be confirmed.
        if (CurrentIndex <= 0) throw new InvalidOperationException("Already at the first layer.");
        SelectLayer(CurrentIndex - 1);
    }

    public void SelectLayer(int index)
    {
        EnsureActive();
        // The unsigned cast also rejects negative indices.
        if ((uint)index >= Layers.Count) throw new ArgumentOutOfRangeException(nameof(index));
        CurrentIndex = index;
        // Clears the selected layer's flags, not those of the layer being left. The stored
        // compensation and scale values remain, but must be reconfirmed. Called from Complete,
        // this returns the session to an active stage.
        CurrentLayer!.ConfirmedMechanicalMm = null;
        CurrentLayer.FocusConfirmed = false;
        CurrentLayer.ScaleMeasured = false;
        CurrentLayer.Confirmed = false;
        // Native manual returns to its focus phase.
        Stage = NativeManualSequence
            ? Mm3dHeightCalibrationStage.Focus
            : Mm3dHeightCalibrationStage.MechanicalPosition;
    }

    /// <summary>
    /// No stage check; once cancelled, every method that calls `EnsureActive` throws from then on.
    /// </summary>
    public void Cancel() => Stage = Mm3dHeightCalibrationStage.Cancelled;

    /// <summary>Original rows plus four-way explicit scales and offset deltas: all finite and positive.</summary>
    public byte[] BuildStf(Mm3dStfV3Table originalStf)
    {
        RequireStage(Mm3dHeightCalibrationStage.Complete);
        // `Validate` runs before binding, so an inconsistent session is rejected whatever table is
        // passed.
        Validate();
        BindBaseline(originalStf);
        // Native manual calibration re-encodes the original rows.
        if (NativeManualSequence)
            return Mm3dNativeStfEditor.Encode(originalStf.Rows);
        // Output is the header line followed by one tab-separated, CRLF-terminated row per layer.
        var output = new StringBuilder("EasternLogic STF FileFormat V3.0").Append("\r\n");
        // Rows are written in ascending Z whatever direction the plan ran.
        foreach (var layer in Layers.OrderBy(layer => layer.TargetZMm))
        {
            var original = InterpolateOriginal(originalStf, layer.TargetZMm);
            // Complete implies that every layer has a confirmed focus, which `Validate` ties to a
            // non-null compensation.
            double focusS = original.FocusS + layer.FocusCompensationS!.Value;
            ValidateS(focusS);
            // Column order is S, Z, X+, Y+, X-, Y-, offset X, offset Y. For example, an original
            // X+ of 1.2 with a multiplier of 1.05 writes 1.26, and the offsets are added rather
            // than multiplied.
            double[] values = [focusS, layer.TargetZMm,
                original.ScaleXPositive * layer.ScaleXPositiveMultiplier,
                original.ScaleYPositive * layer.ScaleYPositiveMultiplier,
                original.ScaleXNegative * layer.ScaleXNegativeMultiplier,
                original.ScaleYNegative * layer.ScaleYNegativeMultiplier,
                original.OffsetX + layer.OffsetXDeltaMm,
                original.OffsetY + layer.OffsetYDeltaMm];
            // A product or sum can overflow to infinity even when all inputs are finite.
            if (values.Any(value => !double.IsFinite(value)))
                throw new InvalidDataException("The resulting STF row overflows.");
            // The "R" format with the invariant culture writes round-trippable numbers with a '.'
            // decimal separator.
            output.Append(string.Join("\t", values.Select(value =>
                value.ToString("R", CultureInfo.InvariantCulture)))).Append("\r\n");
        }
        return Encoding.ASCII.GetBytes(output.ToString());
    }

    public byte[] BuildCfg(byte[] originalCfg)
    {
        RequireStage(Mm3dHeightCalibrationStage.Complete);
        Validate();
        // Complete cannot pass `Validate` without a configuration, so the null-forgiving access
        // holds here.
        return Mm3dFocusConfigWriter.Build(originalCfg, Configuration!);
    }

    /// <summary>
    /// Linearly interpolate the original STF. Heights outside the table's Z range
    /// are refused.
    /// </summary>
    public static Mm3dStfV3Row InterpolateOriginal(Mm3dStfV3Table table, double z)
    {
        ArgumentNullException.ThrowIfNull(table);
        RequireFinite(z);
        // Sorts a copy, so the input row order does not matter.
        var rows = table.Rows.OrderBy(row => row.Z).ToArray();
        // Requires at least two rows and a z between the lowest and highest row Z inclusive.
        if (rows.Length < 2 || z < rows[0].Z || z > rows[^1].Z)
            throw new InvalidDataException("Measured height is outside the original STF. Extrapolation is not permitted.");
        // Every row's scales are checked, not only the two bracketing rows used below.
        foreach (var row in rows)
            if (row.ScaleXPositive <= 0 || row.ScaleYPositive <= 0 || row.ScaleXNegative <= 0 || row.ScaleYNegative <= 0)
                throw new InvalidDataException("Original STF scales must be positive.");
        // Finds the first row with Z >= z, stopping at the last row.
        var greater = 0;
        while (greater < rows.Length - 1 && rows[greater].Z < z) greater++;
        // Exact hits return the stored row. This also covers z equal to the lowest Z, so greater -
        // 1 below is never -1.
        if (rows[greater].Z == z) return rows[greater];
        var lower = rows[greater - 1]; var upper = rows[greater];
        // upper.Z >= z > lower.Z, so the denominator is positive and t lies in (0, 1]. For
        // example, lower Z -10 and upper Z 10 at z 0 give t = 0.5.
        double t = (z - lower.Z) / (upper.Z - lower.Z);
        double Lerp(double a, double b) => a + (b - a) * t;
        return new(
            Lerp(lower.FocusS, upper.FocusS), z,
            Lerp(lower.ScaleXPositive, upper.ScaleXPositive),
            Lerp(lower.ScaleYPositive, upper.ScaleYPositive),
            Lerp(lower.ScaleXNegative, upper.ScaleXNegative),
            Lerp(lower.ScaleYNegative, upper.ScaleYNegative),
            Lerp(lower.OffsetX, upper.OffsetX), Lerp(lower.OffsetY, upper.OffsetY));
    }

    public string ToJson()
    {
        // Refuses to serialize a session whose state fails `Validate`.
        Validate();
        return JsonSerializer.Serialize(this, JsonOptions);
    }

    public static Mm3dHeightCalibrationSession FromJson(string json)
    {
        // A JSON literal null deserializes to null and is reported as an empty session.
        var data = JsonSerializer.Deserialize<Mm3dHeightCalibrationSession>(json, JsonOptions)
            ?? throw new InvalidDataException("The height calibration session is empty.");
        // Deserialized state is fully validated before it is returned, including the layer-plan
        // replay.
        data.Validate();
        return data;
    }

    private void BindBaseline(Mm3dStfV3Table table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // An empty hash means unbound, and the first table seen becomes the baseline.
        if (BaselineStfSha256.Length == 0)
        {
            BaselineStfSha256 = table.SourceSha256;
            return;
        }
        if (BaselineStfSha256 != table.SourceSha256)
            throw new InvalidDataException(
                "This session is bound to a different original STF; applying a generated STF would compound corrections.");
    }

    private void ValidateS(double value)
    {
        if (!double.IsFinite(value))
            throw new InvalidDataException(
                "The Z compensation cannot be represented in the calibration table.");
        // Outside native mode, the measured CFG endpoints bound the resulting S.
        if (!NativeManualSequence && (
            value < Math.Min(Configuration!.SMin, Configuration.SMax)
            || value > Math.Max(Configuration.SMin, Configuration.SMax)))
            throw new InvalidDataException("Resulting Focus S is outside the measured CFG envelope.");
    }

    private void Validate()
    {
        if (Format != FormatName || !Enum.IsDefined(Stage))
            throw new InvalidDataException("Unknown height calibration session format or stage.");
        // `Create` recomputes the nature position for the mode: -32768 for large field, 0 for
        // non-large, any `short` for custom. An undefined mode throws
        // `ArgumentOutOfRangeException` from `Create`.
        if (Create(Mode, NaturePosition).NaturePosition != NaturePosition
            || Layers is null || BaselineStfSha256 is null)
            throw new InvalidDataException("Invalid height calibration mode or collections.");
        RequireFinite(Z0MechanicalMm);
        // Without a reference, only the Reference or Cancelled stage with no layers is consistent.
        if (Configuration is null)
        {
            if (Stage is not (Mm3dHeightCalibrationStage.Reference or Mm3dHeightCalibrationStage.Cancelled)
                || Layers.Count != 0) throw new InvalidDataException("The height calibration reference is missing.");
            return;
        }
        Configuration.Validate();
        // Re-applies the endpoint rules of `ConfigureReference`, now on the Z0-relative values.
        if (Configuration.NaturePosition != NaturePosition
            || Configuration.ZMin >= 0 || Configuration.ZMax < 0
            || (Mode == Mm3dHeightCalibrationMode.LargeField && !NativeManualSequence
                && Configuration.ZMax != 0)
            || (Mode != Mm3dHeightCalibrationMode.LargeField && Configuration.ZMax <= 0))
            throw new InvalidDataException("Height endpoints do not match the selected mode.");
        // A configured session without layers is valid only at LayerPlan or when cancelled.
        if (Layers.Count == 0)
        {
            if (Stage is not (Mm3dHeightCalibrationStage.LayerPlan or Mm3dHeightCalibrationStage.Cancelled))
                throw new InvalidDataException("Missing height layers.");
            return;
        }
        if ((uint)CurrentIndex >= Layers.Count) throw new InvalidDataException("Invalid current layer index.");
        // Replay the plan so that a corrupted plan is detected before any layer is indexed.
        var replay = Create(Mode, NaturePosition);
        replay.Configuration = Configuration;
        if (NativeManualSequence)
        {
            if (AutomaticMechanicalMove)
                throw new InvalidDataException("Native manual mode does not control a mechanical axis.");
            replay.ConfigureNativeLayers(StartZMm, StepMm);
        }
        else
        {
            replay.ConfigureLayers(StartZMm, StepMm, AutomaticMechanicalMove);
        }
        // Accepts one case where the stored plan differs from the replay: a positive native
        // descent whose start lies less than one step above ZMin. The replay gives one layer, and
        // the stored plan may hold start then ZMin. For example, ZMin -10, start -8, step 4 gives
        // 0.5.
        double startIntermediates = StepMm > 0
            ? (StartZMm - Configuration.ZMin) / StepMm : 0;
        bool repeatAfterNativeDescent = NativeManualSequence && StepMm > 0
            && startIntermediates > 0 && startIntermediates < 1
            && replay.Layers.Count == 1 && Layers.Count == 2
            && Layers[0]?.TargetZMm == StartZMm && Layers[1]?.TargetZMm == Configuration.ZMin;
        // Outside that case, the stored layer count must equal the replayed one.
        if (!repeatAfterNativeDescent && replay.Layers.Count != Layers.Count)
            throw new InvalidDataException("Layer count does not match the plan.");
        for (int i = 0; i < Layers.Count; i++)
        {
            var layer = Layers[i];
            double expectedZ = repeatAfterNativeDescent
                ? i == 0 ? StartZMm : Configuration.ZMin : replay.Layers[i].TargetZMm;
            // Each layer must match its planned Z, have finite values and an in-tolerance
            // mechanical height, and positive scales. Each confirmation flag must be backed by the
            // values it depends on.
            if (layer is not null
                && layer.TargetZMm == expectedZ
                && (layer.FocusCompensationS is not { } focus || double.IsFinite(focus))
                && (layer.ConfirmedMechanicalMm is not { } height
                    || (double.IsFinite(height) && Math.Abs(height - Z0MechanicalMm - layer.TargetZMm) <= 0.1))
                && !(new[] { layer.ScaleXPositiveMultiplier, layer.ScaleYPositiveMultiplier,
                    layer.ScaleXNegativeMultiplier, layer.ScaleYNegativeMultiplier }.Any(value => !double.IsFinite(value) || value <= 0))
                && double.IsFinite(layer.OffsetXDeltaMm) && double.IsFinite(layer.OffsetYDeltaMm)
                && (!layer.FocusConfirmed || (layer.FocusCompensationS is not null
                    // In native mode a confirmed focus does not require a
                    // confirmed mechanical height.
                    && (NativeManualSequence || layer.ConfirmedMechanicalMm is not null)))
                && (!layer.Confirmed || (layer.FocusConfirmed && layer.ScaleMeasured)))
                continue;
            throw new InvalidDataException("Invalid or unconfirmed height layer measurements.");
        }
        if (Stage == Mm3dHeightCalibrationStage.Complete)
        {
            // Completion also needs a bound STF hash, which `SetFocusCompensationS` or
            // `AdoptNativeWorkingTable` sets.
            if (Layers.Any(layer => !layer.Confirmed) || BaselineStfSha256.Length == 0)
                throw new InvalidDataException("The height session is marked complete without every measurement.");
        }
        // Each manual line must have the same already-confirmed ancestors as the
        // form: measured height before focus, focus before XY work.
        if (!NativeManualSequence && Stage == Mm3dHeightCalibrationStage.Focus
            && CurrentLayer!.ConfirmedMechanicalMm is null)
            throw new InvalidDataException("The active focus layer has no confirmed mechanical position.");
        // Applies in both modes: XY work is consistent only after focus on the current layer is
        // confirmed.
        if (Stage == Mm3dHeightCalibrationStage.ScaleAndOffsets && !CurrentLayer!.FocusConfirmed)
            throw new InvalidDataException("The active XY layer has no confirmed focus.");
    }

    private static void RequireFinite(double value)
    {
        if (!double.IsFinite(value)) throw new InvalidDataException("A calibration measurement must be finite.");
    }
    private void EnsureActive()
    {
        if (Stage == Mm3dHeightCalibrationStage.Cancelled)
            throw new InvalidOperationException("This height session was cancelled.");
    }
    private void RequireStage(Mm3dHeightCalibrationStage expected)
    {
        // Checked first, so a cancelled session reports cancellation rather than a stage mismatch.
        EnsureActive();
        if (Stage != expected) throw new InvalidOperationException($"Expected calibration stage {expected}; current stage is {Stage}.");
    }
}
