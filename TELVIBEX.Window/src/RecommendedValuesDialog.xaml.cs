/*
 * Takes the theoretical square size, three measured side lengths per axis and a measured angle,
 * and sends them with a copy of the baseline to TELVIBEXGalvoCalibrator.ComputeRecommended. The
 * eight returned coefficients are written into editable output boxes, which start with the
 * baseline values so OK works without generating first. On OK the boxes are parsed back, merged
 * into a copy of the baseline and validated; only then are Recommended and the dialog result set.
 * All numbers are parsed and formatted with the invariant culture.
 */
using System.Globalization;
using System.Windows;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// 推荐值计算窗口：根据理论方阵尺寸与实测边长、角度反推建议的校正系数并回填。
/// 该窗口不直接应用，只给出建议值；调用方读取 <see cref="Recommended"/> 后自行应用。
/// </summary>
public partial class RecommendedValuesDialog : System.Windows.Window
{
    /// <summary>
    /// A clone, so edits never touch the caller's object; a null baseline is replaced by default
    /// parameters.
    /// </summary>
    private readonly TELVIBEXCalibrationParams _baseline;

    public TELVIBEXGalvoCalibrator.RecommendedCoefficients? Recommended { get; private set; }

    public RecommendedValuesDialog(TELVIBEXCalibrationParams baseline)
    {
        _baseline = baseline?.Clone() ?? new TELVIBEXCalibrationParams();
        InitializeComponent();
        PrefillBaseline();
    }

    private void PrefillBaseline()
    {
        OutXScaleBox.Text = Fmt(_baseline.ScaleXPercent);
        OutXBarrelBox.Text = Fmt(_baseline.BucketX);
        OutXShearBox.Text = Fmt(_baseline.PrrlX);
        OutXTrapBox.Text = Fmt(_baseline.TrapeX);
        OutYScaleBox.Text = Fmt(_baseline.ScaleYPercent);
        OutYBarrelBox.Text = Fmt(_baseline.BucketY);
        OutYShearBox.Text = Fmt(_baseline.PrrlY);
        OutYTrapBox.Text = Fmt(_baseline.TrapeY);
    }

    private void Generate_OnClick(object sender, RoutedEventArgs e)
    {
        if (!TryGenerateRecommended()) ShowValidationError();
    }

    /// <summary>
    /// Returns false and leaves the output boxes unchanged when inputs, baseline or result fail
    /// validation; the angle must lie strictly between 1 and 179 degrees, so "90" passes and "179"
    /// is rejected.
    /// </summary>
    internal bool TryGenerateRecommended()
    {
        var theoX = ParseD(TheoXBox.Text);
        var theoY = ParseD(TheoYBox.Text);
        var thetaDegrees = ParseD(MeasAngleBox.Text);
        var x1 = ParseD(MeasX1Box.Text);
        var x2 = ParseD(MeasX2Box.Text);
        var x3 = ParseD(MeasX3Box.Text);
        var y1 = ParseD(MeasY1Box.Text);
        var y2 = ParseD(MeasY2Box.Text);
        var y3 = ParseD(MeasY3Box.Text);

        // ParseD yields NaN for blank or unparsable text, so an empty box fails this check.
        if (new[] { theoX, theoY, x1, x2, x3, y1, y2, y3 }.Any(value =>
                !double.IsFinite(value) || value <= 1e-9))
            return false;
        if (!double.IsFinite(thetaDegrees) || thetaDegrees <= 1 || thetaDegrees >= 179
            || !_baseline.Validate(out _))
            return false;

        var rec = TELVIBEXGalvoCalibrator.ComputeRecommended(
            theoX, theoY, x1, x2, x3, y1, y2, y3, thetaDegrees, _baseline);
        // The result is validated merged into the baseline, so checks that involve the baseline's
        // other parameters still apply.
        if (!WithRecommended(rec).Validate(out _)) return false;

        OutXScaleBox.Text = Fmt(rec.ScaleXPercent);
        OutXBarrelBox.Text = Fmt(rec.BucketX);
        OutXShearBox.Text = Fmt(rec.PrrlX);
        OutXTrapBox.Text = Fmt(rec.TrapeX);
        OutYScaleBox.Text = Fmt(rec.ScaleYPercent);
        OutYBarrelBox.Text = Fmt(rec.BucketY);
        OutYShearBox.Text = Fmt(rec.PrrlY);
        OutYTrapBox.Text = Fmt(rec.TrapeY);
        return true;
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_ValidateRanges())
        {
            ShowValidationError();
            return;
        }

        // Read again from the boxes, so values the user edited after generating are what the
        // caller receives.
        Recommended = ReadRecommended();
        DialogResult = true;
        Close();
    }

    private bool _ValidateRanges()
        => WithRecommended(ReadRecommended()).Validate(out _);

    private TELVIBEXGalvoCalibrator.RecommendedCoefficients ReadRecommended()
    {
        return new TELVIBEXGalvoCalibrator.RecommendedCoefficients
        {
            ScaleXPercent = ParseD(OutXScaleBox.Text),
            ScaleYPercent = ParseD(OutYScaleBox.Text),
            BucketX = ParseD(OutXBarrelBox.Text),
            BucketY = ParseD(OutYBarrelBox.Text),
            PrrlX = ParseD(OutXShearBox.Text),
            PrrlY = ParseD(OutYShearBox.Text),
            TrapeX = ParseD(OutXTrapBox.Text),
            TrapeY = ParseD(OutYTrapBox.Text),
        };
    }

    /// <summary>
    /// Copies the baseline and overwrites only the eight coefficients, leaving every other
    /// parameter as it was.
    /// </summary>
    private TELVIBEXCalibrationParams WithRecommended(TELVIBEXGalvoCalibrator.RecommendedCoefficients rec)
    {
        var candidate = _baseline.Clone();
        candidate.ScaleXPercent = rec.ScaleXPercent;
        candidate.ScaleYPercent = rec.ScaleYPercent;
        candidate.BucketX = rec.BucketX;
        candidate.BucketY = rec.BucketY;
        candidate.PrrlX = rec.PrrlX;
        candidate.PrrlY = rec.PrrlY;
        candidate.TrapeX = rec.TrapeX;
        candidate.TrapeY = rec.TrapeY;
        return candidate;
    }

    private void ShowValidationError()
    {
        System.Windows.MessageBox.Show(this,
            Strings.CfgParam_Rec_OutOfRange,
            Strings.CfgParam_Rec_Title,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Infinite results also become NaN; because only NumberStyles.Float is allowed, thousands
    /// separators such as "1,000" fail to parse.
    /// </summary>
    private static double ParseD(string? s)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && double.IsFinite(v)
            ? v
            : double.NaN;
    }

    /// <summary>
    /// Six decimals in the invariant culture, e.g. 100 becomes "100.000000", which ParseD reads
    /// back exactly.
    /// </summary>
    private static string Fmt(double v) => v.ToString("F6", CultureInfo.InvariantCulture);
}
