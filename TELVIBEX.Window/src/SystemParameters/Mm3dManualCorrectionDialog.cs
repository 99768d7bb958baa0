/*
 * Hosts a manual correction dialog for a lens: the operator either enters measured size, origin
 * and angle of a printed frame (tab 0), or fills measured positions for a generated grid of
 * targets (tab 1), then calculates a preview and applies it. Almost every input or grid change
 * clears the stored preview and disables Apply, so Apply only publishes results from the latest
 * successful calculation. Printable test patterns go out as DXF or SVG. Measurement CSV files
 * carry a metadata header of hashes and grid settings, and import rejects any file whose header
 * differs from the dialog's current binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dManualCorrectionDialog : System.Windows.Window
{
    /// <summary>
    /// Passed unchanged to the grid builder as the blend fraction for the preview.
    /// </summary>
    private const double EdgeBlendFraction = 0.1;
    /// <summary>
    /// Exact column order written by the CSV template and required (case-insensitively, after
    /// trimming) by the parser.
    /// </summary>
    private const string CsvHeader = "index,target_x_mm,target_y_mm,measured_x_mm,measured_y_mm";

    /// <summary>
    /// Private copy of the caller's baseline bytes, taken in the constructor; it feeds both the
    /// grid build and the CSV hash.
    /// </summary>
    private readonly byte[] _baselineCor;
    private readonly Mm3dLensGeometry _geometry;
    private readonly CsvBinding _csvBinding;
    private readonly System.Collections.ObjectModel.ObservableCollection<ManualPointRow> _rows = new();
    /// <summary>
    /// Starts true so change events raised while the window is being built do not invalidate. CSV
    /// import also sets it to batch row updates.
    /// </summary>
    private bool _loading = true;
    private Mm3dManualGridDefinition? _definition;
    private Mm3dManualBasicMeasurements? _basicPreview;
    private IReadOnlyList<Mm3dManualMeasurement>? _measurementsPreview;
    private Mm3dManualCorrectionResult? _gridPreview;
    /// <summary>
    /// Set when span or grid size changes after rows were built. Grid calculation and every CSV
    /// action then refuse to run until Create Grid rebuilds the rows.
    /// </summary>
    private bool _gridDefinitionChanged;

    /// <summary>
    /// Outputs read by the caller once DialogResult is true. In basic mode AppliedGridDefinition is
    /// null.
    /// </summary>
    internal bool UseGridResult { get; private set; }
    internal Mm3dManualBasicMeasurements? AppliedBasicMeasurements { get; private set; }
    internal Mm3dManualGridDefinition? AppliedGridDefinition { get; private set; }
    internal IReadOnlyList<Mm3dManualMeasurement>? AppliedMeasurements { get; private set; }
    internal Mm3dManualCorrectionResult? AppliedGridResult { get; private set; }

    /// <summary>
    /// A blank focus fingerprint becomes the focus_sha256 value in CSV headers as given. A null
    /// value is stored as an empty string.
    /// </summary>
    internal Mm3dManualCorrectionDialog(
        byte[] baselineCor,
        Mm3dLensGeometry geometry,
        string focusFingerprint = "")
    {
        ArgumentNullException.ThrowIfNull(baselineCor);
        ArgumentNullException.ThrowIfNull(geometry);
        // Both inputs are duplicated before validation, so later changes to the caller's objects
        // cannot alter previews or CSV hashes.
        _baselineCor = (byte[])baselineCor.Clone();
        _geometry = geometry.Clone();
        _geometry.Validate();
        // The binding is computed once, from the copies, before the window is shown. Every
        // exported or imported CSV in this session compares against these same hashes.
        _csvBinding = CreateCsvBinding(_baselineCor, _geometry, focusFingerprint);
        InitializeComponent();
        LensTitle.Text = Tr.F("Mm3dManual_Field", _geometry.FieldMm);
        // The defaults are 80% of the field, e.g. field 100 gives 80. That keeps the grid span
        // strictly inside the field, as BuildRows requires.
        TargetWidthBox.Text = TargetHeightBox.Text = GridSpanBox.Text = F(_geometry.FieldMm * 0.8);
        MeasurementsGrid.ItemsSource = _rows;
        BuildRows();
        // Cleared only after the first row build, so the initial span text and row creation do not
        // trigger invalidation.
        _loading = false;
        InvalidatePreview();
    }

    private void Input_OnChanged(object sender, TextChangedEventArgs e) { if (!_loading) InvalidatePreview(); }
    /// <summary>
    /// SelectionChanged is a routed event that bubbles up from child selectors such as the
    /// grid-size combo box. The source check limits this handler to actual tab switches.
    /// </summary>
    private void Mode_OnChanged(object sender, SelectionChangedEventArgs e) { if (!_loading && ReferenceEquals(e.Source, ModeTabs)) InvalidatePreview(); }
    private void GridSpan_OnChanged(object sender, TextChangedEventArgs e) => InvalidateGridDefinition();
    private void GridDefinition_OnChanged(object sender, SelectionChangedEventArgs e) => InvalidateGridDefinition();

    /// <summary>
    /// Marks the rows as stale rather than rebuilding them, and overwrites the pending text with a
    /// prompt to recreate the grid.
    /// </summary>
    private void InvalidateGridDefinition()
    {
        if (_loading) return;
        _gridDefinitionChanged = true;
        InvalidatePreview();
        PreviewBox.Text = Tr.T("Mm3dManual_RecreateGrid");
    }

    /// <summary>
    /// Resets all three preview results together and disables Apply. A partly filled preview can
    /// therefore never be applied.
    /// </summary>
    private void InvalidatePreview()
    {
        _basicPreview = null;
        _gridPreview = null;
        _measurementsPreview = null;
        ApplyButton.IsEnabled = false;
        PreviewBox.Text = Tr.T("Mm3dManual_Pending");
    }

    private void BuildRows()
    {
        // The grid size comes from the selected combo item's Tag string, parsed invariantly.
        int gridSize = int.Parse((string)((ComboBoxItem)GridSizeBox.SelectedItem).Tag, CultureInfo.InvariantCulture);
        double span = Number(GridSpanBox.Text, Tr.T("Mm3dManual_GridSpan"));
        ValidatePatternExtent(span, span);
        // The span must be finite, positive and strictly below the field. A span equal to the
        // field passes ValidatePatternExtent but fails here.
        if (span >= _geometry.FieldMm) throw new InvalidDataException(Tr.T("Mm3dManual_GridNeedsMargin"));
        var definition = new Mm3dManualGridDefinition(gridSize, span);
        var rows = definition.CreateTargets().Select(target => new ManualPointRow(
            target.Index,
            target.Xmm,
            target.Ymm)).ToArray();
        // Old rows are unsubscribed before clearing, so discarded rows no longer raise
        // invalidation.
        foreach (ManualPointRow row in _rows) row.PropertyChanged -= Row_OnChanged;
        _rows.Clear();
        foreach (ManualPointRow row in rows)
        {
            row.PropertyChanged += Row_OnChanged;
            _rows.Add(row);
        }

        // The definition is stored only after rows are rebuilt. If parsing or validation throws,
        // the previous rows and definition stay in place.
        _definition = definition;
        _gridDefinitionChanged = false;
    }

    private void Row_OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_loading) InvalidatePreview();
    }

    private void CreateGrid_OnClick(object sender, RoutedEventArgs e)
        => Run(() => { BuildRows(); InvalidatePreview(); });

    private void Calculate_OnClick(object sender, RoutedEventArgs e) => Run(Calculate);

    /// <summary>
    /// Computes the preview for the active tab and enables Apply only when no step threw. Run
    /// reports any failure.
    /// </summary>
    internal void Calculate()
    {
        // Cleared first, so an exception partway through leaves no earlier preview that could
        // still be applied.
        InvalidatePreview();
        if (ModeTabs.SelectedIndex is not (0 or 1)) throw new InvalidDataException(Tr.T("Mm3dManual_Pending"));
        if (ModeTabs.SelectedIndex == 0)
        {
            double targetWidth = Number(TargetWidthBox.Text, Tr.T("Mm3dManual_Width"));
            double targetHeight = Number(TargetHeightBox.Text, Tr.T("Mm3dManual_Height"));
            ValidatePatternExtent(targetWidth, targetHeight);
            var basic = new Mm3dManualBasicMeasurements(
                targetWidth,
                Number(MeasuredWidthBox.Text, Tr.T("Mm3dManual_Width")),
                targetHeight,
                Number(MeasuredHeightBox.Text, Tr.T("Mm3dManual_Height")),
                Number(MeasuredOriginXBox.Text, Tr.T("Mm3dManual_OriginX")),
                Number(MeasuredOriginYBox.Text, Tr.T("Mm3dManual_OriginY")),
                Number(MeasuredAngleBox.Text, Tr.T("Mm3dManual_Angle")));
            var solved = Mm3dManualCorrectionBuilder.SolveBasic(_geometry, basic);
            PreviewBox.Text = Tr.F("Mm3dManual_BasicPreview",
                _geometry.ScaleX, solved.ScaleX, _geometry.ScaleY, solved.ScaleY,
                _geometry.OffsetX, solved.OffsetX, _geometry.OffsetY, solved.OffsetY,
                _geometry.RotateAngle, solved.RotateAngle);
            _basicPreview = basic;
        }
        else
        {
            RequireCurrentGrid();
            // Cell and then row commits push an edit in progress into the bound row objects, so
            // ReadMeasurements sees the value the operator just typed.
            MeasurementsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            MeasurementsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var measurements = ReadMeasurements();
            // Uses the stored definition, which RequireCurrentGrid has just confirmed matches the
            // displayed rows.
            var preview = Mm3dManualCorrectionBuilder.Build(_baselineCor, _geometry, _definition!, measurements, EdgeBlendFraction);
            PreviewBox.Text = Tr.F("Mm3dManual_GridPreview",
                measurements.Length, preview.RmsBeforeMm, preview.MaxBeforeMm,
                preview.FullStrengthNodeCount, preview.BlendedNodeCount, preview.UnchangedNodeCount);
            // The extra line appears only when the builder reports a positive count of preserved
            // non-positive baseline cells.
            if (preview.PreservedBaselineNonPositiveCellCount > 0)
                PreviewBox.Text += Environment.NewLine + Tr.F("Mm3dManual_PreservedEdges",
                    preview.PreservedBaselineNonPositiveCellCount);
            _measurementsPreview = measurements;
            _gridPreview = preview;
        }
        ApplyButton.IsEnabled = true;
    }

    /// <summary>
    /// The mode is read from the active tab at click time. The null checks stop Apply when that
    /// tab's preview is missing.
    /// </summary>
    private void Apply_OnClick(object sender, RoutedEventArgs e)
    {
        if (!ApplyButton.IsEnabled) return;
        UseGridResult = ModeTabs.SelectedIndex == 1;
        if (UseGridResult && _gridPreview is null || !UseGridResult && _basicPreview is null) return;
        AppliedBasicMeasurements = _basicPreview;
        AppliedGridDefinition = UseGridResult ? _definition : null;
        // Measurements and the grid result are null after a basic calculation, because the grid
        // branch never ran.
        AppliedMeasurements = _measurementsPreview;
        AppliedGridResult = _gridPreview;
        DialogResult = true;
    }

    /// <summary>
    /// Every row must have both measured cells filled. An empty cell throws with that point's index
    /// in the message.
    /// </summary>
    private Mm3dManualMeasurement[] ReadMeasurements() => _rows.Select(row => new Mm3dManualMeasurement(
            row.Index, row.TargetXmm, row.TargetYmm,
            Number(row.MeasuredX, Tr.F("Mm3dManual_PointX", row.Index)),
            Number(row.MeasuredY, Tr.F("Mm3dManual_PointY", row.Index)))).ToArray();
    /// <summary>
    /// Called before anything that depends on the displayed rows matching _definition.
    /// </summary>
    private void RequireCurrentGrid()
    {
        if (_gridDefinitionChanged || _definition is null)
            throw new InvalidDataException(Tr.T("Mm3dManual_RecreateGrid"));
    }

    private void ExportBasic_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        double width = Number(TargetWidthBox.Text, Tr.T("Mm3dManual_Width")), height = Number(TargetHeightBox.Text, Tr.T("Mm3dManual_Height"));
        ValidatePatternExtent(width, height);
        ExportPattern(BuildBasicSegments(width, height), [], width, height, "SOLROVIA-manual-frame");
    });

    private void ExportGrid_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        RequireCurrentGrid();
        var segments = new List<PatternSegment>();
        var labels = new List<PatternLabel>();
        // The text height scales with span, capped at 1 mm: a span of 80 gives 0.8, a span of 250
        // gives 1. The same value is the cross arm length.
        double textHeight = Math.Min(1d, _definition!.SpanMm / 100d);
        foreach (Mm3dManualTarget target in _definition.CreateTargets())
        {
            AddCross(segments, target.Xmm, target.Ymm, textHeight, _geometry.FieldMm);
            // Each label starts 1.3 text heights up and right of its cross. It is clamped inside
            // the field, leaving about four text heights of width and two of height for the
            // number, e.g. field 100 and height 1 keep x at or below 46.
            labels.Add(new PatternLabel(
                Math.Clamp(target.Xmm + textHeight * 1.3, -_geometry.FieldMm / 2d,
                    _geometry.FieldMm / 2d - textHeight * 4d),
                Math.Clamp(target.Ymm + textHeight * 1.3, -_geometry.FieldMm / 2d,
                    _geometry.FieldMm / 2d - textHeight * 2d),
                target.Index.ToString(CultureInfo.InvariantCulture),
                textHeight));
        }
        // The grid pattern is exported at full field size, while the frame pattern uses the target
        // width and height.
        ExportPattern(segments, labels, _geometry.FieldMm, _geometry.FieldMm, "SOLROVIA-manual-grid");
    });

    private void ExportPattern(
        IReadOnlyList<PatternSegment> segments,
        IReadOnlyList<PatternLabel> labels,
        double width,
        double height,
        string name)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Tr.T("Mm3dManual_ExportPatternTitle"),
            Filter = "DXF (*.dxf)|*.dxf|SVG (*.svg)|*.svg",
            DefaultExt = ".dxf",
            FileName = name
        };
        if (dialog.ShowDialog(this) != true) return;
        // Only a .svg extension, compared case-insensitively, selects SVG; any other name is
        // written as DXF.
        string text = Path.GetExtension(dialog.FileName).Equals(".svg", StringComparison.OrdinalIgnoreCase)
            ? EncodeSvg(segments, labels, width, height)
            : EncodeDxf(segments, labels);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(dialog.FileName, text, new UTF8Encoding(false));
        // A successful export also clears the preview, so the operator must recalculate before
        // Apply.
        InvalidatePreview();
        PreviewBox.Text = Tr.F("Mm3dManual_PatternExported", dialog.FileName);
    }

    private void ExportCsv_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        RequireCurrentGrid();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Tr.T("Mm3dManual_ExportCsvTitle"),
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            FileName = "SOLROVIA-manual-measurements.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        // The template holds the metadata lines, the header, and one row per target with both
        // measured fields empty.
        File.WriteAllText(dialog.FileName, EncodeCsvTemplate(_definition!, _csvBinding), new UTF8Encoding(false));
        InvalidatePreview();
        PreviewBox.Text = Tr.F("Mm3dManual_CsvExported", dialog.FileName);
    });
    private void ImportCsv_OnClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        RequireCurrentGrid();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Tr.T("Mm3dManual_ImportCsvTitle"),
            Filter = "CSV (*.csv)|*.csv",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        // Rejects accidental multi-megabyte selections before string parsing.
        if (new FileInfo(dialog.FileName).Length > 1_048_576)
            throw new InvalidDataException(Tr.T("Mm3dManual_InvalidCsv"));
        // The file is fully parsed and checked before any row is touched. A bad file therefore
        // leaves the grid unchanged.
        IReadOnlyList<Mm3dManualMeasurement> measurements = ParseCsv(
            File.ReadAllText(dialog.FileName), _definition!, _csvBinding);
        // Suppresses the per-cell invalidation that each MeasuredX/MeasuredY setter would cause.
        // The finally resets the flag even if an assignment throws, and one invalidation follows.
        _loading = true;
        try
        {
            foreach (Mm3dManualMeasurement measurement in measurements)
            {
                // Single finds the row for each parsed index. ParseCsv already checked the index
                // against targets from the same definition the rows were built from.
                ManualPointRow row = _rows.Single(item => item.Index == measurement.Index);
                row.MeasuredX = F(measurement.MeasuredXmm);
                row.MeasuredY = F(measurement.MeasuredYmm);
            }
        }
        finally { _loading = false; }
        InvalidatePreview();
    });

    /// <summary>
    /// The first two fields are lowercase hex SHA-256 digests of the baseline bytes and of the
    /// geometry's System.Text.Json serialisation. Any change to a serialised geometry property
    /// therefore changes the hash.
    /// </summary>
    internal static CsvBinding CreateCsvBinding(
        byte[] baselineCor,
        Mm3dLensGeometry geometry,
        string? focusFingerprint)
        => new(
            Convert.ToHexString(SHA256.HashData(baselineCor)).ToLowerInvariant(),
            Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(geometry)))
                .ToLowerInvariant(),
            focusFingerprint ?? string.Empty);

    /// <summary>
    /// The three strings written into and required from every CSV header.
    /// </summary>
    internal sealed record CsvBinding(
        string BaselineCorSha256,
        string GeometrySha256,
        string FocusSha256);

    /// <summary>
    /// The same dictionary drives both writing and checking, so the keys and values always agree.
    /// The span uses invariant round-trip text and must match exactly as a string.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CsvMetadata(
        Mm3dManualGridDefinition definition,
        CsvBinding binding) => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["schema"] = "solrovia-manual-measurements-v1",
            ["baseline_cor_sha256"] = binding.BaselineCorSha256,
            ["geometry_sha256"] = binding.GeometrySha256,
            ["focus_sha256"] = binding.FocusSha256,
            ["grid_size"] = definition.GridSize.ToString(CultureInfo.InvariantCulture),
            ["span_mm"] = I(definition.SpanMm),
        };

    /// <summary>
    /// Lines end in CRLF and numbers are invariant round-trip text, so the coordinates parse back
    /// exactly for the 1e-8 target check.
    /// </summary>
    internal static string EncodeCsvTemplate(
        Mm3dManualGridDefinition definition,
        CsvBinding binding)
    {
        StringBuilder csv = new();
        foreach (KeyValuePair<string, string> pair in CsvMetadata(definition, binding))
            csv.Append("# ").Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
        csv.Append(CsvHeader).Append("\r\n");
        foreach (Mm3dManualTarget point in definition.CreateTargets())
            csv.Append(point.Index.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(I(point.Xmm)).Append(',')
                .Append(I(point.Ymm)).Append(",,\r\n");
        return csv.ToString();
    }

    // Geometry/grid/baseline binding prevents stale cross-session
    // CSV files from being applied to a different hidden correction base.
    internal static IReadOnlyList<Mm3dManualMeasurement> ParseCsv(
        string csv,
        Mm3dManualGridDefinition definition,
        CsvBinding binding)
    {
        // The file is checked in order: metadata block, header line, then data rows, with any
        // failure throwing before a result is returned.
        using var reader = new StringReader(csv);
        IReadOnlyDictionary<string, string> expected = CsvMetadata(definition, binding);
        var actual = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the first line has a leading BOM stripped.
        string? line = reader.ReadLine()?.TrimStart('\uFEFF');
        while (line is not null && line.StartsWith("# ", StringComparison.Ordinal))
        {
            // Trailing commas are trimmed, since a spreadsheet may pad comment lines to the column
            // count. Data rows get no such trimming.
            line = line.TrimEnd(',');
            int separator = line.IndexOf('=');
            // A separator index below 3 means an empty key, as in "# =x". Keys that repeat are
            // rejected as well.
            if (separator < 3 || !actual.TryAdd(line[2..separator], line[(separator + 1)..]))
                throw new InvalidDataException(Tr.T("Mm3dManual_CsvBaselineMismatch"));
            line = reader.ReadLine();
        }
        // The count check rejects extra keys. The per-key check rejects missing keys or any value
        // differing in case or characters.
        if (actual.Count != expected.Count || expected.Any(pair => !actual.TryGetValue(pair.Key, out string? value)
            || !string.Equals(pair.Value, value, StringComparison.Ordinal)))
            throw new InvalidDataException(Tr.T("Mm3dManual_CsvBaselineMismatch"));
        // A file that ends right after the metadata gives a null line here and is reported as
        // invalid.
        if (!string.Equals(line?.Trim(), CsvHeader, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Tr.T("Mm3dManual_InvalidCsv"));
        var targets = definition.CreateTargets().ToDictionary(point => point.Index);
        var measurements = new Dictionary<int, Mm3dManualMeasurement>();
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string[] fields = line.Split(',');
            // Each row needs exactly five fields, a known index and no earlier row with the same
            // index. Blank lines are skipped.
            if (fields.Length != 5 || !int.TryParse(
                    fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                || !targets.TryGetValue(index, out Mm3dManualTarget target)
                || measurements.ContainsKey(index))
                throw new InvalidDataException(Tr.T("Mm3dManual_InvalidCsv"));
            var numbers = new double[4];
            for (int i = 0; i < numbers.Length; i++)
            {
                if (!double.TryParse(fields[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out numbers[i])
                    || !double.IsFinite(numbers[i]))
                    throw new InvalidDataException(Tr.T("Mm3dManual_InvalidCsv"));
            }
            // The target columns must match the current grid within 1e-8 mm. Rows from another
            // span or layout are rejected even when their indexes exist.
            if (Math.Abs(numbers[0] - target.Xmm) > 1e-8
                || Math.Abs(numbers[1] - target.Ymm) > 1e-8)
                throw new InvalidDataException(Tr.T("Mm3dManual_CsvGridMismatch"));
            measurements.Add(index, new Mm3dManualMeasurement(
                index, numbers[0], numbers[1], numbers[2], numbers[3]));
        }
        // Every target must appear exactly once, so a partly filled file fails entirely.
        if (measurements.Count != targets.Count)
            throw new InvalidDataException(Tr.T("Mm3dManual_InvalidCsv"));
        // Rows are returned sorted by index whatever order the file used.
        return measurements.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToArray();
    }

    /// <summary>
    /// Accepts finite extents in the range (0, field], inclusive of the field size.
    /// </summary>
    private void ValidatePatternExtent(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0 || height <= 0
            || width > _geometry.FieldMm || height > _geometry.FieldMm)
        {
            throw new InvalidDataException(Tr.F("Mm3dManual_InvalidExtent", _geometry.FieldMm));
        }
    }

    internal readonly record struct PatternSegment(double X1, double Y1, double X2, double Y2);
    internal readonly record struct PatternLabel(double X, double Y, string Text, double Height);

    // A rectangle to verify scale, a centre cross and an arrow along +X to verify orientation.
    internal static IReadOnlyList<PatternSegment> BuildBasicSegments(double width, double height)
    {
        // The four edges are listed bottom, right, top, left, each ending where the next begins,
        // so the rectangle is closed.
        var segments = new List<PatternSegment>
        {
            new(-width / 2, -height / 2, width / 2, -height / 2),
            new(width / 2, -height / 2, width / 2, height / 2),
            new(width / 2, height / 2, -width / 2, height / 2),
            new(-width / 2, height / 2, -width / 2, -height / 2)
        };
        // Mark sizes scale with the smaller side: an 80 by 60 frame gives arm 3, a cross of ±3,
        // and an arrow shaft from 6 to 12 on +X.
        double arm = Math.Min(width, height) / 20d;
        AddCross(segments, 0, 0, arm, Math.Max(width, height));
        // The two head strokes run back from the tip to 3.5 arms along X, at half an arm above and
        // below the axis.
        segments.Add(new(arm * 2, 0, arm * 4, 0));
        segments.Add(new(arm * 4, 0, arm * 3.5, arm * 0.5));
        segments.Add(new(arm * 4, 0, arm * 3.5, -arm * 0.5));
        return segments;
    }

    /// <summary>
    /// Both arms are clipped to the square of half-size field/2 centred on the origin, so crosses
    /// near the edge stay inside the pattern.
    /// </summary>
    private static void AddCross(
        List<PatternSegment> segments,
        double x,
        double y,
        double arm,
        double field)
    {
        double halfField = field / 2d;
        segments.Add(new PatternSegment(
            Math.Max(-halfField, x - arm), y,
            Math.Min(halfField, x + arm), y));
        segments.Add(new PatternSegment(
            x, Math.Max(-halfField, y - arm),
            x, Math.Min(halfField, y + arm)));
    }

    /// <summary>
    /// One SVG user unit equals 1 mm, because width and height are in mm and the viewBox spans the
    /// same extent centred on the origin.
    /// </summary>
    internal static string EncodeSvg(
        IReadOnlyList<PatternSegment> segments,
        IReadOnlyList<PatternLabel> labels,
        double width,
        double height)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
        // The viewBox starts at (-width/2, -height/2), so the origin sits at the centre of the
        // page.
        xml.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(I(width))
            .Append("mm\" height=\"").Append(I(height))
            .Append("mm\" viewBox=\"").Append(I(-width / 2)).Append(' ').Append(I(-height / 2))
            .Append(' ').Append(I(width)).Append(' ').Append(I(height)).Append("\">\n");
        xml.Append("<!-- Coordinates are millimetres, centred origin, positive X right and positive Y up. -->\n");
        xml.Append("<g fill=\"none\" stroke=\"black\" stroke-width=\"0.05\">\n");
        // Every Y value is negated because SVG Y grows downward. This gives the positive-Y-up
        // convention stated in the file's comment.
        foreach (PatternSegment segment in segments)
            xml.Append("<line x1=\"").Append(I(segment.X1))
                .Append("\" y1=\"").Append(I(-segment.Y1))
                .Append("\" x2=\"").Append(I(segment.X2))
                .Append("\" y2=\"").Append(I(-segment.Y2))
                .Append("\"/>\n");
        xml.Append("</g>\n<g fill=\"black\" font-family=\"sans-serif\">\n");
        // Label text is XML-escaped. Label Y is negated like the line coordinates, and the text is
        // left unescaped in DXF.
        foreach (PatternLabel label in labels)
            xml.Append("<text x=\"").Append(I(label.X)).Append("\" y=\"").Append(I(-label.Y))
                .Append("\" font-size=\"").Append(I(label.Height)).Append("\">")
                .Append(SecurityElement.Escape(label.Text)).Append("</text>\n");
        return xml.Append("</g>\n</svg>\n").ToString();
    }

    internal static string EncodeDxf(IReadOnlyList<PatternSegment> segments, IReadOnlyList<PatternLabel> labels)
    {
        // Writes a fixed header section and then opens the entities section. Group codes and
        // values alternate on CRLF lines.
        var builder = new StringBuilder("0\r\nSECTION\r\n2\r\nHEADER\r\n9\r\n$ACADVER\r\n1\r\nAC1015\r\n9\r\n$INSUNITS\r\n70\r\n4\r\n0\r\nENDSEC\r\n0\r\nSECTION\r\n2\r\nENTITIES\r\n");
        // Each LINE goes on layer 0, with start point in groups 10/20/30 and end point in
        // 11/21/31, and Z always 0. Y is not negated here, unlike SVG.
        foreach (PatternSegment s in segments)
            builder.Append("0\r\nLINE\r\n100\r\nAcDbEntity\r\n8\r\n0\r\n100\r\nAcDbLine\r\n10\r\n")
                .Append(I(s.X1)).Append("\r\n20\r\n").Append(I(s.Y1)).Append("\r\n30\r\n0\r\n11\r\n")
                .Append(I(s.X2)).Append("\r\n21\r\n").Append(I(s.Y2)).Append("\r\n31\r\n0\r\n");
        // DXF TEXT is left-bottom justified in this minimal exchange entity.
        foreach (PatternLabel label in labels)
            builder.Append("0\r\nTEXT\r\n100\r\nAcDbEntity\r\n8\r\n0\r\n100\r\nAcDbText\r\n10\r\n")
                .Append(I(label.X)).Append("\r\n20\r\n").Append(I(label.Y)).Append("\r\n30\r\n0\r\n40\r\n")
                .Append(I(label.Height)).Append("\r\n1\r\n").Append(label.Text).Append("\r\n");
        return builder.Append("0\r\nENDSEC\r\n0\r\nEOF\r\n").ToString();
    }

    // Button handlers present file and validation failures as operator status.
    private void Run(Action action)
    {
        // Only the listed exception types become status text, after the preview is cleared. Any
        // other exception propagates to the caller.
        try
        {
            action();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException or SecurityException or OverflowException)
        {
            InvalidatePreview();
            PreviewBox.Text = Tr.F("Mm3dEdit_Error", OperatorErrorText.Format(ex));
        }
    }
    private static double Number(string? text, string name)
    {
        // The current culture is tried first, then invariant. In a comma-decimal culture "1.5"
        // fails locally and parses invariantly as 1.5. Null, empty, NaN and infinity all throw,
        // naming the field.
        if (!double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double value) && !double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value))
            throw new InvalidDataException(Tr.F("Mm3dEdit_InvalidNumber", name));
        return value;
    }
    private static string F(double value) => value.ToString("R", CultureInfo.CurrentCulture);
    private static string I(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Target coordinates are fixed at construction. Measured values stay as raw strings so partial
    /// entries survive until Calculate parses them.
    /// </summary>
    internal sealed class ManualPointRow(
        int index,
        double x,
        double y) : INotifyPropertyChanged
    {
        private string _measuredX = string.Empty;
        private string _measuredY = string.Empty;

        public int Index { get; } = index;
        public double TargetXmm { get; } = x;
        public double TargetYmm { get; } = y;
        public string TargetX => F(TargetXmm);
        public string TargetY => F(TargetYmm);
        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, and the dialog
        /// treats any raise as an input change.
        /// </summary>
        public string MeasuredX
        {
            get => _measuredX;
            set { _measuredX = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MeasuredX))); }
        }
        public string MeasuredY
        {
            get => _measuredY;
            set { _measuredY = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MeasuredY))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
