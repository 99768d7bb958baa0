/*
 * Builds a runtime focus mapping from a 65 by 65 COR byte grid, draws the Z-plane diagram for
 * height-factor measurement, and checks and stores the wizard's 2.5D height and XY-scale readings.
 * The mapping parses the baseline COR once, keeps a copy with one 4-byte field cleared in every
 * record, and answers point queries as the baseline value plus a fixed delta clamped to the short
 * range. Its fraction search splits a straight path into pieces that each lie in one grid cell and
 * contain no extremum or clamp crossing. The height guide reads and mutates a shared
 * Mm3dCalibrationWizardState, and its capture step requires Z0 to be recorded before Zmin or Zmax.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser;
using MediaBrushes = System.Windows.Media.Brushes;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Immutable after construction. The parsed baseline is used for all sampling, while the cleared
/// byte copy is only handed out through ClearFocusCor.
/// </summary>
internal sealed class Mm3dDirectionalFocusRuntimeMapping
{
    private readonly Mm3dCorGrid _baseline;
    private readonly double _delta;
    private readonly double _addressSpanMm;
    private readonly byte[] _deviceCor;

    private Mm3dDirectionalFocusRuntimeMapping(Mm3dCorGrid baseline, byte[] deviceCor, double delta, double addressSpanMm)
    {
        _baseline = baseline;
        _delta = delta;
        _addressSpanMm = addressSpanMm;
        _deviceCor = deviceCor;
    }

    /// <summary>
    /// Throws InvalidDataException on a null COR, a non-finite delta or span, or a non-positive
    /// span. The static ClearFocusCor also throws on a wrong length, so a partial COR never yields
    /// a mapping.
    /// </summary>
    internal static Mm3dDirectionalFocusRuntimeMapping Create(byte[]? baselineCor, double delta, double addressSpanMm)
    {
        if (baselineCor is null || !double.IsFinite(delta) || !double.IsFinite(addressSpanMm) || addressSpanMm <= 0)
            throw new InvalidDataException("Directional focus requires an existing COR, finite focus adjustment and positive coordinate span.");
        return new(Mm3dCorGrid.Parse(baselineCor), ClearFocusCor(baselineCor), delta, addressSpanMm);
    }

    /// <summary>
    /// Millimetre inputs are encoded to native DAC units with the same span that Normal uses in
    /// GetCriticalFractions, so sampling and path splitting agree on the same address grid.
    /// </summary>
    internal short Map(double xMm, double yMm) =>
        Sample(Mm3dCalibrationTrialRunner.EncodeNativeMillimetres(xMm, _addressSpanMm),
               Mm3dCalibrationTrialRunner.EncodeNativeMillimetres(yMm, _addressSpanMm));

    /// <summary>
    /// Returns a fresh clone each call, so callers cannot alter the stored copy.
    /// </summary>
    internal byte[] ClearFocusCor() => (byte[])_deviceCor.Clone();

    // Split guide vertices where either address axis crosses a 1024-unit COR cell boundary, so local basis is linear and isocontour is straight within each cut.
    internal IReadOnlyList<double> GetCriticalFractions(double x0, double y0, double x1, double y1)
    {
        // Both ends are clamped to ±0.5 of the span and scaled by 65535. With span 100, x0 = -60
        // mm becomes -32767.5.
        double x = Normal(x0), y = Normal(y0);
        double dx = Normal(x1) - x, dy = Normal(y1) - y;
        // The cut set always holds 0 and 1 so consecutive entries bound every piece, but answer
        // keeps only interior fractions.
        SortedSet<double> cuts = [0, 1], answer;
        AddCuts(x, dx, cuts); AddCuts(y, dy, cuts);
        answer = new SortedSet<double>(cuts.Where(t => t > 0 && t < 1));
        // When |delta| is at least 65535, only the cell-boundary cuts are returned and the
        // per-piece quadratic analysis is skipped.
        if (_delta is >= 65535 or <= -65535) return answer.ToArray();
        double[] ordered = [.. cuts];
        for (int i = 1; i < ordered.Length; i++)
        {
            double lo = ordered[i - 1], hi = ordered[i];
            // The cell is chosen from the piece midpoint, not from lo, so a piece starting exactly
            // on a boundary is assigned to the cell it actually crosses. The index is clamped to
            // 0..63 so ix+1 and iy+1 stay within the 65 grid points.
            double mid = (lo + hi) / 2, x64 = x + dx * mid, y64 = y + dy * mid;
            int ix = Math.Clamp((int)Math.Floor((x64 + 32768) / 1024), 0, 63);
            int iy = Math.Clamp((int)Math.Floor((y64 + 32768) / 1024), 0, 63);
            // c and r are the cell-local coordinates at lo, and cc and rr are how far the piece
            // advances in cell units. Bilinear interpolation along the piece is then n + b·t +
            // a·t² for local t in [0,1].
            double c = (x + dx * lo + 32768) / 1024 - ix, r = (y + dy * lo + 32768) / 1024 - iy;
            double cc = dx * (hi - lo) / 1024, rr = dy * (hi - lo) / 1024;
            double a00 = _baseline.GetDz(ix, iy), a10 = _baseline.GetDz(ix + 1, iy), a01 = _baseline.GetDz(ix, iy + 1);
            double q = _baseline.GetDz(ix + 1, iy + 1) - a10 - a01 + a00;
            double a = q * cc * rr;
            double b = (a10 - a00) * cc + (a01 - a00) * rr + q * (c * rr + r * cc);
            double n = a00 + (a10 - a00) * c + (a01 - a00) * r + q * c * r + _delta;
            // The parabola's vertex is a local extremum of the sampled value, so it is recorded as
            // a cut when it falls strictly inside the piece.
            if (a != 0) Vertex(-b / (2 * a));
            // These are the points where the unclamped value meets the limits that Sample clamps
            // to.
            Rail(short.MinValue); Rail(short.MaxValue);
            void Vertex(double local) { if (double.IsFinite(local) && local > 0 && local < 1) { double global = lo + (hi - lo) * local; if (global > 0 && global < 1) answer.Add(global); } }
            void Rail(double rail)
            {
                // If a is zero the value is linear and has one crossing at -c0/b. Otherwise both
                // roots use the q0 form, which avoids cancellation when b² is much larger than
                // 4ac.
                double c0 = n - rail;
                if (a == 0) { if (b != 0) Vertex(-c0 / b); return; }
                double disc = b * b - 4 * a * c0;
                if (disc < 0) return;
                double root = Math.Sqrt(disc), q0 = -0.5 * (b + (b >= 0 ? root : -root));
                if (q0 == 0) Vertex(-b / (2 * a));
                else { Vertex(q0 / a); Vertex(c0 / q0); }
            }
        }
        return answer.ToArray();
    }
    /// <summary>
    /// Takes the z that Apply3D outputs for input z 0 and adds delta, then truncates toward zero
    /// and clamps. A total of 40000.7 becomes 32767; -2.9 becomes -2.
    /// </summary>
    internal short Sample(short xDac, short yDac)
    {
        _baseline.Apply3D(xDac, yDac, 0, out int z);
        double total = z + _delta;
        if (!double.IsFinite(total)) throw new InvalidDataException("The temporary focus adjustment cannot be represented.");
        return checked((short)Math.Clamp(Math.Truncate(total), short.MinValue, short.MaxValue));
    }
    internal static byte[] ClearFocusCor(byte[] baselineCor)
    {
        // 50700 bytes is 65 × 65 records of 12 bytes. Bytes 8–11 of every record are zeroed in a
        // clone, leaving the input untouched.
        if (baselineCor is null || baselineCor.Length != 50700) throw new InvalidDataException("A complete 65 by 65 COR is required.");
        byte[] adjusted = (byte[])baselineCor.Clone();
        for (int offset = 8; offset < adjusted.Length; offset += 12) Array.Clear(adjusted, offset, 4);
        return adjusted;
    }
    private double Normal(double mm)
    {
        if (!double.IsFinite(mm)) throw new ArgumentException("Focus coordinates must be finite.");
        return Math.Clamp(mm / _addressSpanMm, -.5, .5) * 65535;
    }
    /// <summary>
    /// Adds the path fractions where the coordinate meets grid lines -31744 through 32768, in steps
    /// of 1024. Starting at -32767.5 with distance 65535, the first line is at t = 1023.5 / 65535 ≈
    /// 0.0156.
    /// </summary>
    private void AddCuts(double begin, double distance, SortedSet<double> cuts)
    {
        if (distance == 0) return;
        for (int line = 1; line < 65; line++) { double t=(line * 1024 - 32768 - begin) / distance; if (t > 0 && t < 1) cuts.Add(t); }
    }
}

/// <summary>
/// Everything is drawn on a fixed 296×300 canvas inside a uniform Viewbox, so the diagram scales
/// with the border without distorting.
/// </summary>
internal sealed class Mm3dFactorMeasurementDiagram : Border
{
    internal Mm3dFactorMeasurementDiagram()
    {
        Width = 300; Height = 304; BorderBrush = MediaBrushes.Gray; BorderThickness = new(2); Background = MediaBrushes.Black;
        UseLayoutRounding = true; SnapsToDevicePixels = true; TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        AutomationProperties.SetAutomationId(this, "NativeFactorMeasurementDiagram");
        // The accessible name states that W1 is the width at the Zmax plane, W2 the width at the
        // Z0 plane, and that Zmin lies below Z0.
        AutomationProperties.SetName(this, "W1：Zmax 平面宽度；W2：Z0 平面宽度。Zmin 在 Z0 下方。");
        Canvas drawing = new() { Width = 296, Height = 300, Background = MediaBrushes.Black };
        Child = new Viewbox { Stretch=System.Windows.Media.Stretch.Uniform, Child = drawing };
        Rectangle scanMirror=new(){Width=90,Height=42,Stroke=MediaBrushes.YellowGreen,StrokeThickness=1};
        Place(scanMirror,90,7);
        Label("SCANHEAD",105,21,"NativeFactorScanhead");
        Label("F-θ Lens",61,53,"NativeFactorLens");
        Ellipse lens=new(){Width=54,Height=16,Fill=new SolidColorBrush(System.Windows.Media.Color.FromRgb(0,128,192))};
        Place(lens,109,53);
        SolidColorBrush edge=new(System.Windows.Media.Color.FromRgb(119,164,190));
        Line(136,55,46,241,edge);Line(136,55,226,241,edge);Line(46,241,226,241,edge);
        Line(90,150,182,150,MediaBrushes.Red,1,"NativeFactorW1Span");
        Line(68,195,204,195,MediaBrushes.Red,3,"NativeFactorW2Span");
        Label("Zmax",53,138,"NativeFactorZmaxPlane");Label("W1",127,132,"NativeFactorW1Label");
        Label("Z0",39,183,"NativeFactorZ0Plane");Label("W2",127,177,"NativeFactorW2Label");
        Label("Zmin",12,229,"NativeFactorZminPlane");
    }
    /// <summary>
    /// Design coordinates are multiplied by 1.2, and sizes too when set. The mirror at (90,7)
    /// becomes 108×50.4 at (108,8.4). Text blocks have no explicit size, so only their position is
    /// scaled.
    /// </summary>
    private void Place(FrameworkElement item,double x,double y){ if(!double.IsNaN(item.Width))item.Width*=1.2; if(!double.IsNaN(item.Height))item.Height*=1.2; Canvas.SetLeft(item,x*1.2);Canvas.SetTop(item,y*1.2);((Canvas)((Viewbox)Child).Child).Children.Add(item); }
    private void Label(string text,double x,double y,string id){TextBlock label=new(){Text=text,FontSize=15,FontFamily=new("Segoe UI"),Foreground=MediaBrushes.White};AutomationProperties.SetAutomationId(label,id);Place(label,x,y);}
    /// <summary>
    /// Scales the endpoints directly rather than calling Place, because a Line has no width or
    /// height to position.
    /// </summary>
    private void Line(double x1,double y1,double x2,double y2,System.Windows.Media.Brush brush,double width=1,string? id=null){Line line=new(){X1=x1*1.2,Y1=y1*1.2,X2=x2*1.2,Y2=y2*1.2,Stroke=brush,StrokeThickness=width};if(id is not null)AutomationProperties.SetAutomationId(line,id);((Canvas)((Viewbox)Child).Child).Children.Add(line);}
}

internal static class Mm3dHeightGuide
{
    internal static double ScaleFrameSide(Mm3dCalibrationWizardState s)
    {
        // A frame side of 0 means half the field: a 100 mm field gives 50 mm. Because && binds
        // tighter than ||, the field-size limit is skipped for the Mm3dSample pattern.
        double side = s.HeightScaleFrameMm == 0 ? s.FieldMm / 2 : s.HeightScaleFrameMm;
        if (!double.IsFinite(side) || side <= 0 || s.Trial.Pattern != Mm3dWizardPattern.Mm3dSample && side > s.FieldMm) throw new InvalidDataException("2.5D 比例方框边长必须大于 0，且不超过工作幅面。");
        return side;
    }
    internal static void CaptureReference(Mm3dCalibrationWizardState s)
    {
        // Each capture consumes the confirmation and the input fields at its end, so every probe
        // needs a fresh confirmed reading.
        if (!s.HeightReferencePositionConfirmed) throw new InvalidDataException("请先试刻找焦，并确认当前实测位置。");
        double measured = Required(s.HeightReferenceUsesDistance ? s.HeightReferenceDistanceMm : s.HeightReferenceMechanicalMm);
        if (s.HeightReferenceUsesDistance && measured <= 0) throw new InvalidDataException("从振镜到清晰工作平面的实测距离必须大于 0。");
        // The capture mask has one bit per probe value. The code treats bit value 1 as Z0 recorded
        // and bit value 2 as Zmin recorded.
        int bit = 1 << (int)s.HeightReferenceProbe;
        if (s.HeightReferenceProbe != Mm3dWizardHeightReferenceProbe.Nature && (s.HeightReferenceCaptured & 1) == 0) throw new InvalidDataException("先记录 Z0，再测量 Zmin / Zmax。");
        // In distance mode a larger distance means lower z. With Z0 0, working distance 200 and a
        // reading of 205, z is -5, which is a valid Zmin.
        double z = s.HeightReferenceUsesDistance ? s.Z0Mm + s.WorkingDistanceMm - measured : measured;
        switch (s.HeightReferenceProbe)
        {
            case Mm3dWizardHeightReferenceProbe.Nature:
                s.Z0Mm = s.HeightReferenceUsesDistance ? 0 : measured;
                if (s.HeightReferenceUsesDistance) s.WorkingDistanceMm = measured;
                // Recording Z0 again discards earlier Zmin and Zmax captures, since they were
                // relative to the old Z0.
                s.HeightReferenceCaptured = 0;
                if (s.HeightMode == Mm3dWizardHeightMode.LargeField && !s.NativeHeightSequence) s.ZMaxMm = s.Z0Mm;
                break;
            case Mm3dWizardHeightReferenceProbe.Minimum:
                if (z >= s.Z0Mm) throw new InvalidDataException("Zmin 必须低于 Z0；距离模式下应离振镜更远。");
                s.ZMinMm = z;
                break;
            case Mm3dWizardHeightReferenceProbe.Maximum:
                if (s.HeightMode == Mm3dWizardHeightMode.LargeField) throw new InvalidDataException("大幅面模式的 Zmax 就是 Z0，不需要另测最大端点。");
                if (z <= s.Z0Mm) throw new InvalidDataException("Zmax 必须高于 Z0；距离模式下应离振镜更近。");
                s.ZMaxMm = z;
                break;
            default: throw new InvalidDataException("Unknown reference probe.");
        }
        s.HeightReferenceCaptured |= bit;
        // Large-field mode needs Z0 and Zmin (mask 3). Other modes also need Zmax (mask 7). While
        // incomplete, the next probe is Zmin until it is captured, then Zmax.
        int required = s.HeightMode == Mm3dWizardHeightMode.LargeField ? 3 : 7;
        s.HeightReferenceMeasured = (s.HeightReferenceCaptured & required) == required;
        if (!s.HeightReferenceMeasured) s.HeightReferenceProbe = (s.HeightReferenceCaptured & 2) == 0 ? Mm3dWizardHeightReferenceProbe.Minimum : Mm3dWizardHeightReferenceProbe.Maximum;
        s.HeightReferencePositionConfirmed = false;
        s.HeightReferenceDistanceMm = s.HeightReferenceMechanicalMm = null;
    }
    internal static void ApplyMeasuredScale(Mm3dCalibrationWizardState s)
    {
        if (s.HeightSubstep != Mm3dWizardHeightSubstep.XyScale || (uint)s.CurrentHeightLayerIndex >= s.HeightRows.Count) throw new InvalidOperationException("先确认当前层的机械位置和焦点，再计算 XY 比例。");
        // The four readings are centre-to-edge distances for +X, +Y, -X and -Y, and they scale
        // ValueA through ValueD in that order.
        double half = ScaleFrameSide(s) / 2, x1 = Required(s.HeightMeasuredXPositive), y1 = Required(s.HeightMeasuredYPositive), x2 = Required(s.HeightMeasuredXNegative), y2 = Required(s.HeightMeasuredYNegative);
        double[] distances = [x1, y1, x2, y2];
        foreach (double distance in distances) if (distance <= 0) throw new InvalidDataException("从中心到四边的实测距离必须大于 0。");
        Mm3dWizardMeasurementRow row = s.HeightRows[s.CurrentHeightLayerIndex];
        double[] values = [Required(row.ValueA),Required(row.ValueB),Required(row.ValueC),Required(row.ValueD)];
        // Each multiplier is scaled by expected over measured distance. For a 50 mm side, half is
        // 25, so a 24 mm reading multiplies by 25/24 ≈ 1.042. Results go into a local array and
        // are written back only after all four pass.
        for (int i = 0; i < 4; i++)
        {
            values[i] *= half / distances[i];
            if (!double.IsFinite(values[i]) || values[i] <= 0) throw new InvalidDataException("Invalid XY multiplier.");
        }
        row.ValueA = values[0]; row.ValueB = values[1]; row.ValueC = values[2]; row.ValueD = values[3];
        ClearScaleMeasurements(s);
    }
    internal static void ClearScaleMeasurements(Mm3dCalibrationWizardState s)
    {
        s.HeightMeasuredXPositive = s.HeightMeasuredYPositive = s.HeightMeasuredXNegative = s.HeightMeasuredYNegative = null;
    }
    internal static double Factor(double referenceWidth,double endWidth,double measuredZ)
    {
        if(!double.IsFinite(referenceWidth)||!double.IsFinite(endWidth)||!double.IsFinite(measuredZ)||referenceWidth<=0||endWidth<=0||Math.Abs(measuredZ)<.001)throw new InvalidDataException("请输入 Z0 和端点的正实测宽度，以及非零端点相对高度。");
        // The factor is (W_ref / W_end − 1) / z. Widths 100 and 90 at z = 5 give (1.111 − 1)/5 ≈
        // 0.0222. The 0.001 lower bound on |z| keeps the division from blowing up.
        double factor=(referenceWidth/endWidth-1)/measuredZ;if(!double.IsFinite(factor))throw new InvalidDataException("Invalid height scale factor.");return factor;
    }
    internal static double Required(double? value){if(value is null||!double.IsFinite(value.Value))throw new InvalidDataException("请填写有效的实测数值。");return value.Value;}
}
