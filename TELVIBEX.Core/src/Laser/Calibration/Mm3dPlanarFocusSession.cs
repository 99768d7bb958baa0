/*
 * Holds a radial focus calibration over a square field, with samples at the centre, at evenly
 * spaced rings and at the corner. Each sample carries a focus S correction that is set and then
 * confirmed. Create fixes the geometry, and Validate checks that a saved or loaded session still
 * matches what Create would build. EnsureComplete gates every use of the model. The centre must be
 * confirmed before any other sample, and changing or reopening it clears every confirmation. The
 * finished model is interpolated linearly by grid radius, either on demand or for each node of a
 * 65×65 grid written into a copy of a baseline COR buffer.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELVIBEX.Core.Laser.Calibration;
public sealed class Mm3dPlanarFocusSession
{
    public const string FormatName = "SOLROVIA.PlanarFocus/1";
    /// <summary>
    /// Shared options used by both ToJson and FromJson.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string Format { get; set; } = FormatName;
    public double FieldWidthMm { get; set; }
    public double FieldHeightMm { get; set; }
    public int RingCount { get; set; }
    /// <summary>
    /// K scales the radius covered by the rings: the outermost ring lies at up to 32·K grid nodes
    /// from the centre.
    /// </summary>
    public double CalibrationExtentRatio { get; set; } = 1;
    public bool Cancelled { get; set; }
    /// <summary>
    /// The property is omitted from JSON while false, and reads back as false when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeStoredValues { get; set; }
    public List<Mm3dPlanarFocusSample> Samples { get; set; } = [];

    public static Mm3dPlanarFocusSession Create(
        double fieldWidthMm, double fieldHeightMm, int ringCount,
        double calibrationExtentRatio = 1.0)
    {
        RequirePositive(fieldWidthMm, nameof(fieldWidthMm));
        RequirePositive(fieldHeightMm, nameof(fieldHeightMm));
        if (Math.Abs(fieldWidthMm - fieldHeightMm) > 1E-8)
            throw new InvalidDataException("Radial MM3D focus calibration requires a square calibration field.");
        // The limit of 16 rings applies regardless of K.
        if (ringCount < 1 || ringCount > 16)
            throw new InvalidDataException("Focus calibration requires 1 to 16 concentric rings.");
        if (!double.IsFinite(calibrationExtentRatio)
            || calibrationExtentRatio < 1.0 / 32 || calibrationExtentRatio > 2)
            throw new InvalidDataException("The focus calibration extent ratio must be 1/32..2.");
        // For example, K = 0.25 allows at most floor(8) = 8 rings. More rings would make the
        // integer spacing below zero out.
        if (ringCount > (int)(32 * calibrationExtentRatio))
            throw new InvalidDataException("The ring count cannot exceed floor(32 * K); otherwise native ring spacing collapses to zero.");
        var session = new Mm3dPlanarFocusSession
        {
            FieldWidthMm = fieldWidthMm,
            FieldHeightMm = fieldHeightMm,
            RingCount = ringCount,
            CalibrationExtentRatio = calibrationExtentRatio,
        };
        // Integer division: K = 1 with 3 rings gives 32/3 = 10, so the rings sit at 10, 20 and 30
        // rather than reaching 32.
        int ringSpacing = (int)(32 * calibrationExtentRatio) / ringCount;
        for (int i = 0; i <= ringCount + 1; i++)
        {
            // Index 0 gives radius 0 and ring i gives i·spacing. The extra last index is the
            // corner at √2·32·K, about 45.25 for K = 1. The radii are strictly increasing because
            // spacing is at least 1 and the corner lies beyond 32·K.
            double gridRadius = i <= ringCount
                ? i * ringSpacing
                : Math.Sqrt(2.0) * 32 * calibrationExtentRatio;
            session.Samples.Add(new Mm3dPlanarFocusSample
            {
                Index = i,
                Kind = i == 0 ? Mm3dPlanarFocusSampleKind.Center
                    : i == ringCount + 1 ? Mm3dPlanarFocusSampleKind.Corner
                    : Mm3dPlanarFocusSampleKind.Ring,
                GridRadius = gridRadius,
                RadiusMm = gridRadius * fieldWidthMm / 64.0,
            });
        }
        return session;
    }

    public void SetFocusS(int index, double focusS)
    {
        EnsureActive();
        if (!ValidFocus(focusS))
            throw new InvalidDataException("Focus S must be a finite signed-16 controller-unit correction.");
        Mm3dPlanarFocusSample sample = At(index);
        // Editing the centre after rings or the corner have been trialled/
        // confirmed makes those geometric depths ambiguous. Discard the
        // dependent confirmations instead of mixing old and recentred points.
        if (index == 0 && sample.FocusS != focusS)
            foreach (var dependent in Samples) dependent.Confirmed = false;
        sample.FocusS = focusS;
        sample.Confirmed = false;
    }

    public void ConfirmSample(int index)
    {
        EnsureActive();
        // Every transverse sample is relative to the centre. Confirming any
        // other sample before the centre would anchor the model to
        // an arbitrary height and invalidate the subsequently emitted COR map.
        if (index > 0 && !At(0).Confirmed)
            throw new InvalidOperationException("Confirm the centre focus before calibrating a ring or corner.");
        if (!At(index).FocusS.HasValue)
            throw new InvalidOperationException("Set and trial the selected focus before confirming it.");
        At(index).Confirmed = true;
    }

    /// <summary>
    /// Reopening the centre clears every confirmation, matching the effect of changing its value.
    /// </summary>
    public void ReopenSample(int index)
    {
        EnsureActive(); At(index).Confirmed = false;
        if (index == 0) foreach (var sample in Samples) sample.Confirmed = false;
    }

    public void Cancel() => Cancelled = true;

    /// <summary>
    /// Exposes exactly the interpolated radial model consumed by
    /// <see cref="BuildCor"/>. No COR, MCOR or EZD machine action is performed.
    /// </summary>
    public double InterpolateFocusS(double gridRadius)
    {
        EnsureComplete();
        // The accepted range is 0..√2·32 grid nodes, the full grid diagonal, and does not depend
        // on K.
        if (!double.IsFinite(gridRadius) || gridRadius < 0
            || gridRadius > Math.Sqrt(2.0) * 32 + 1E-9)
            throw new ArgumentOutOfRangeException(nameof(gridRadius));
        return InterpolateUnchecked(gridRadius);
    }

    /// <summary>
    /// Returns the value of that model truncated to whole controller units
    /// and clamped to the signed-16 range. Jobs may call this independently
    /// without calling BuildCor and without involving machine operations.
    /// </summary>
    public short InterpolateControllerFocusS(double gridRadius)
    {
        double value = InterpolateFocusS(gridRadius);
        // Multiplying by ten, casting to int and dividing by ten truncates toward zero: 12.37
        // gives 12 and -12.37 gives -12. Results beyond the short range clamp to its limits.
        return (short)Math.Clamp((int)(value * 10.0) / 10, short.MinValue, short.MaxValue);
    }

    private double InterpolateUnchecked(double gridRadius)
    {
        // Finds the first sample whose radius is at least gridRadius, or the last sample when
        // gridRadius is beyond every sample.
        int upper = 0;
        while (upper < Samples.Count - 1 && Samples[upper].GridRadius < gridRadius) upper++;
        // Only a radius of zero stops at index 0, and it takes the centre value directly.
        if (upper == 0) return Samples[0].FocusS!.Value;
        var left = Samples[upper - 1]; var right = Samples[upper];
        // For example, rings at 8 and 16 with FocusS 100 and 60 give 100 + (-40)·2/8 = 90 at
        // radius 10.
        double linear = left.FocusS!.Value + (right.FocusS!.Value - left.FocusS.Value)
            * (gridRadius - left.GridRadius) / (right.GridRadius - left.GridRadius);
        // Beyond the outermost sample the linear extrapolation is clamped.
        return gridRadius <= right.GridRadius ? linear
            : Math.Clamp(linear, -65535, 65535);
    }

    public byte[] BuildCor(byte[] baselineCor)
    {
        ArgumentNullException.ThrowIfNull(baselineCor);
        EnsureComplete();
        // The baseline bytes are handed to the COR grid parser before the copy is made.
        Mm3dCorGrid.Parse(baselineCor);
        byte[] output = (byte[])baselineCor.Clone();
        for (int iy = 0; iy < 65; iy++)
            for (int ix = 0; ix < 65; ix++)
            {
                // Node (32,32) is the centre. Nodes outside the corner sample, possible when K <
                // 1, use the clamped extrapolation.
                double gridRadius = Math.Sqrt(
                    (ix - 32) * (ix - 32) + (iy - 32) * (iy - 32));
                // Stored in tenths, so FocusS 12.34 becomes 123. checked throws if the value
                // leaves the int range.
                int z = checked((int)(InterpolateUnchecked(gridRadius) * 10.0));
                // Nodes run row by row in 12-byte records, and the int32 is written into bytes
                // 8..11 of each record. For example, node (1,0) is written at offset 20.
                BinaryPrimitives.WriteInt32LittleEndian(
                    output.AsSpan((iy * 65 + ix) * 12 + 8, 4), z);
            }
        return output;
    }

    /// <summary>
    /// Serialising an invalid session throws instead of writing it.
    /// </summary>
    public string ToJson() { Validate(); return JsonSerializer.Serialize(this, JsonOptions); }
    public static Mm3dPlanarFocusSession FromJson(string json)
    {
        var session = JsonSerializer.Deserialize<Mm3dPlanarFocusSession>(json, JsonOptions)
            ?? throw new InvalidDataException("The focus session is empty.");
        session.Validate();
        return session;
    }

    private void Validate()
    {
        if (Format != FormatName) throw new InvalidDataException("Unknown planar focus session format.");
        // Rebuilding through Create also rejects bad geometry read from JSON, such as a non-square
        // field or too many rings.
        var expected = Create(FieldWidthMm, FieldHeightMm, RingCount,
            CalibrationExtentRatio);
        if (Samples is null || Samples.Count != expected.Samples.Count)
            throw new InvalidDataException("The focus sample set does not match its ring count.");
        for (int i = 0; i < Samples.Count; i++)
        {
            var actual = Samples[i]; var exact = expected.Samples[i];
            // The radii are compared exactly, which holds because Create recomputes them with the
            // same arithmetic. A confirmed sample must also have a value.
            if (actual is null || actual.Index != i || actual.Kind != exact.Kind
                || actual.RadiusMm != exact.RadiusMm || actual.GridRadius != exact.GridRadius
                || actual.FocusS is { } unresultedFocus && !ValidFocus(unresultedFocus)
                || actual.Confirmed && actual.FocusS is null)
                throw new InvalidDataException("Invalid focus session sample.");
        }
    }

    private void EnsureComplete()
    {
        EnsureActive(); Validate();
        // Every sample needs a value. Confirmation is required only when NativeStoredValues is
        // false.
        if (Samples.Any(sample => (!NativeStoredValues && !sample.Confirmed) || sample.FocusS is null))
            throw new InvalidOperationException("Confirm centre, all rings and corner before generating COR Z.");
    }

    private bool ValidFocus(double value)
    {
        // Native stored values accept ±65535, and other values must fit the signed 16-bit range
        // -32768..32767.
        int limit = NativeStoredValues ? 65_535 : short.MaxValue;
        int min = NativeStoredValues ? -limit : short.MinValue;
        return double.IsFinite(value) && value >= min && value <= limit;
    }

    private void EnsureActive()
    {
        if (Cancelled) throw new InvalidOperationException("This focus session was cancelled.");
    }

    private Mm3dPlanarFocusSample At(int index)
        => (uint)index < (uint)Samples.Count ? Samples[index] : throw new ArgumentOutOfRangeException(nameof(index));

    private static void RequirePositive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(name);
    }
}
/// <summary>
/// One sample point of the session, whose geometry fields must match what Create computes for the
/// same index.
/// </summary>
public sealed class Mm3dPlanarFocusSample
{
    public int Index { get; set; }
    public Mm3dPlanarFocusSampleKind Kind { get; set; }
    public double RadiusMm { get; set; }
    public double GridRadius { get; set; }
    /// <summary>
    /// Null until SetFocusS is called, and checked against ValidFocus on load.
    /// </summary>
    public double? FocusS { get; set; }
    public bool Confirmed { get; set; }
}
