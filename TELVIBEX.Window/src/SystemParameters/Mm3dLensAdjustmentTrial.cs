/*
 * Builds and compiles a trial mark for a 3D lens: a square outline of the lens field with a centre
 * cross, plus direction glyphs. CreateContours returns the polylines, and CreatePlan splits each
 * line into short steps, giving every point one focus value. Compile sets two plan flags and
 * builds a point map: an optional per-sign focus scale and offset, then the lens affine transform.
 * It passes the plan, map, correction-table bytes and focus and return settings to the trial
 * runner.
 */
using System.IO;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>目标镜头的十字与方向试刻。CC3D 图案先经 STF 焦点归一化，再套用校正表。</summary>
internal static class Mm3dLensAdjustmentTrial
{
    /// <summary>
    /// For field 100, half is 50: horizontal lines at y = 50, 0 and −50 and vertical lines at x =
    /// 50, 0 and −50, each a two-point contour, with the glyph contours added after them.
    /// </summary>
    internal static IReadOnlyList<(double X, double Y)[]> CreateContours(double field)
    {
        // NaN, infinite, zero and negative sizes throw before any geometry is built.
        if (!double.IsFinite(field) || field <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(field));
        }
        var half = field / 2d;
        var contours = new List<(double X, double Y)[]>
        {
            new[] { (-half, half), (half, half) },
            new[] { (-half, 0d), (half, 0d) },
            new[] { (-half, -half), (half, -half) },
            new[] { (half, -half), (half, half) },
            new[] { (0d, -half), (0d, half) },
            new[] { (-half, -half), (-half, half) }
        };
        contours.AddRange(Mm3dLensDirectionGlyphs.CreateContours(field));
        return contours.AsReadOnly();
    }

    internal static Mm3dWizardTrialPlan CreatePlan(Mm3dLensPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var points = new List<Mm3dWizardTrialPoint>();
        // With focus mapping, the focus is the STF row interpolated at height 0. Otherwise it is
        // the lens fixed focus, or 0 if there is none. Every point gets this Z.
        var focus = package.HasFocusMapping ? Mm3dHeightCalibrationSession.InterpolateOriginal(package.Stf, 0).FocusS : (package.Lens.FixedFocusS ?? 0);

        // AddPoint reads this counter, so all points of one contour share a stroke index, and the
        // next contour starts after the increment.
        var stroke = 0;
        foreach (var contour in CreateContours(package.Lens.FieldMm))
        {
            // Only a contour's first point is flagged as a start; every later point is a mark.
            AddPoint(contour[0].X, contour[0].Y, true);
            for (var i = 1; i < contour.Length; i++)
            {
                var start = contour[i - 1];
                var end = contour[i];
                var length = Math.Sqrt(((end.X - start.X) * (end.X - start.X)) + ((end.Y - start.Y) * (end.Y - start.Y)));
                // Segments double until each piece is at most 0.1 mm: a 100 mm line goes 1, 2, …
                // 1024 (100/1024 ≈ 0.098). A zero-length line keeps 1.
                var segments = 1;
                while (length / segments > 0.1)
                {
                    segments *= 2;
                    // Stops the doubling for huge or non-finite lengths; AddPoint applies the same
                    // 2,000,000 cap to the total point count.
                    if (segments > 2000000)
                    {
                        throw new InvalidDataException("试刻图案超出 CC3D 点数预算。");
                    }
                }
                // j starts at 1 because the segment's start is already in the list as the contour
                // start or the previous end.
                for (var j = 1; j <= segments; j++)
                {
                    AddPoint(
                        start.X + ((end.X - start.X) * j / segments),
                        start.Y + ((end.Y - start.Y) * j / segments),
                        false);
                }
            }
            stroke++;
        }

        return new Mm3dWizardTrialPlan(points.AsReadOnly(), "范围、十字中线与 X+/Y+/X−/Y− 方向标记", Mm3dWizardStage.Range)
        {
            CoordinateSpanMm = package.Lens.CoordinateSpanMm,
            NativeMm3dDac = true,
            CorrectionSha256 = package.Grid.SourceSha256
        };

        void AddPoint(double x, double y, bool start)
        {
            if (points.Count >= 2000000)
            {
                throw new InvalidDataException("试刻图案超出 CC3D 点数预算。");
            }
            points.Add(new Mm3dWizardTrialPoint(x, y, focus, stroke, start, 0));
        }
    }

    internal static CC3DProtocolTraceDocument Compile(Mm3dLensPackage package, Mm3dWizardTrialSettings settings, bool preview)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings = settings.Snapshot();
        // CreatePlan rejects a null package. Continuous marking at shared endpoints applies only
        // to a real run at normal speed, with zero-jump bypass and one repeat.
        var plan = CreatePlan(package) with
        {
            NativeContinuousMarkAtSharedEndpoints = !preview && settings.SpeedMode == Mm3dWizardSpeedMode.Normal && settings.NativeZeroJumpBypass && settings.RepeatCount == 1,
            NativeReturnFocusPreparation = !preview
        };
        var affine = new Mm3dLensAffineTransform(Mm3dLensGeometry.FromLens(package.Lens));
        var reference = package.HasFocusMapping ? Mm3dHeightCalibrationSession.InterpolateOriginal(package.Stf, 0) : (Mm3dStfV3Row?)null;
        // Scale is chosen by the coordinate's sign, then the offset is added. For example, x = −50
        // with ScaleXNegative 1.01 and OffsetX 0.2 gives −50.3. Z passes through unchanged, and
        // without mapping this map returns x and y as they are.
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> targetMap = point =>
        {
            var x = point.X;
            var y = point.Y;
            if (reference is { } focus)
            {
                x = (x * (x >= 0 ? focus.ScaleXPositive : focus.ScaleXNegative)) + focus.OffsetX;
                y = (y * (y >= 0 ? focus.ScaleYPositive : focus.ScaleYNegative)) + focus.OffsetY;
            }
            return (x, y, point.Z);
        };
        // Full map is targetMap then the affine transform; targetMap alone also goes to the runner
        // as the native sampling transform.
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> map = point =>
        {
            var virtualTarget = targetMap(point);
            var mapped = affine.MapPointMm(virtualTarget.X, virtualTarget.Y);
            return (mapped.XMm, mapped.YMm, virtualTarget.Z);
        };
        // Written to the snapshot taken above.
        if (preview)
        {
            // Host preview marks at 5 m/s.
            settings.MarkSpeedMmPerSecond = 5000d;
        }
        var cor = File.ReadAllBytes(package.GridPath);
        // The hash is compared case-insensitively against the grid loaded with the package.
        if (!string.Equals(Mm3dCorGrid.Parse(cor).SourceSha256, package.Grid.SourceSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("父页试刻的校正表已改变，请重新打开镜头校正。");
        }
        var laserType = settings.LaserType ?? LaserDeviceState.CurrentType;
        // Without a focus config, the defaults are 983025 DAC/s and 800; a configured delay is
        // multiplied by 1000.
        var focusSettings = new CC3DCalibrationFocusSettings(
            package.FocusConfig?.FocusJumpSpeedDacPerSecond ?? 983025d,
            package.FocusConfig?.FocusJumpDelayMilliseconds * 1000d ?? 800d);
        // The home position goes through the same STF and affine mapping; a missing config gives
        // XZ and YZ factors of 0.
        var returnTarget = Mm3dNativeReturnMapping.Map(
            settings.NativeHomeXmm,
            settings.NativeHomeYmm,
            settings.NativeHomeZmm,
            package.HasFocusMapping ? package.Stf : null,
            package.FocusConfig?.XZFactor ?? 0,
            package.FocusConfig?.YZFactor ?? 0,
            package.Lens.FixedFocusS ?? 0,
            affine);
        var document = Mm3dCalibrationTrialRunner.Compile(plan, settings, cor, package.Lens.CoordinateSpanMm, package.Lens.SourceSha256, preview, map, laserType, nativeSamplingTransform: targetMap, nativeCurveFocus: focusSettings, nativeReturnTarget: returnTarget);
        if (!preview)
        {
            document.RuntimeCalibrationFocus = focusSettings;
            // Recompiles the same plan as a real run from a given initial position, reusing the
            // captured correction bytes without reading the file again.
            document.RuntimeCalibrationInitialPositionCompiler = initial =>
            {
                return Mm3dCalibrationTrialRunner.Compile(
                    plan,
                    settings,
                    cor,
                    package.Lens.CoordinateSpanMm,
                    package.Lens.SourceSha256,
                    false,
                    map,
                    laserType,
                    initial,
                    targetMap,
                    focusSettings,
                    returnTarget);
            };
        }
        return document;
    }
}
