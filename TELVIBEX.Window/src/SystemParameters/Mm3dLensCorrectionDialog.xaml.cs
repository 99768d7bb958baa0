/*
 * A WPF dialog that edits the distortion, trapezoid, orthogonality, scale, offset and rotation
 * values of a lens correction session and shows the resulting correction table as a warped grid.
 * Text boxes are filled from the session geometry while the _loading guard is set, and any later
 * edit disables Save. A preview first runs ReadFields, which parses, validates and writes the
 * values back into the session geometry. The import and manual-correction actions each read the
 * fields, apply their result to the session, then refill the boxes and rebuild the preview. A
 * static helper builds stroke contours for four letter-and-sign glyphs placed around a square
 * field.
 */
namespace TELVIBEX.Window.SystemParameters;

using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;

public partial class Mm3dLensCorrectionDialog : Window {
    /// <summary>
    /// Holds the geometry that ReadFields writes into in place; every action reads from and applies
    /// to this one session.
    /// </summary>
    private readonly Mm3dLensCorrectionSession _session;

    /// <summary>
    /// Assigned only by Save_OnClick, after ExportNewPackage returns; stays null if the dialog
    /// closes any other way.
    /// </summary>
    internal Mm3dLensPackage? ResultPackage { get; private set; }

    /// <summary>
    /// Starts true so that change events raised while InitializeComponent builds the controls are
    /// ignored until PopulateFields clears it.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Exceptions from the initial GeneratePreview propagate out of the constructor, because this
    /// call is not routed through Run.
    /// </summary>
    public Mm3dLensCorrectionDialog(string lensPath) {
        _session = new Mm3dLensCorrectionSession(lensPath);
        this.InitializeComponent();
        LensTitle.Text = $"{_session.LensName} · {_session.FieldSizeMm} × {_session.FieldSizeMm} mm";
        SourceText.Text = _session.LensPath;
        OutputFolderBox.Text = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SOLROVIA", "Laser", "LensLibrary");
        // Photo import is enabled only when the field size is exactly 300 mm.
        ImportPhotoButton.IsEnabled = _session.FieldSizeMm == 300d;
        ManualFocusButton.IsEnabled = _session.HasFocusMapping;
        PopulateFields();
        GeneratePreview();
    }

    /// <summary>
    /// Sets _loading around the programmatic assignments so they neither mirror distortion text nor
    /// invalidate the preview; the finally block clears the guard even if an assignment throws.
    /// </summary>
    private void PopulateFields() {
        _loading = true;
        try {
            Mm3dLensGeometry g = _session.Geometry;
            DistortionXBox.Text = F(g.DistortionX);
            DistortionYBox.Text = F(g.DistortionY);
            DistortionXNBox.Text = F(g.DistortionXN);
            DistortionYNBox.Text = F(g.DistortionYN);
            TrapezoidXBox.Text = F(g.TrapezoidX);
            TrapezoidYBox.Text = F(g.TrapezoidY);
            OrthoXBox.Text = F(g.OrthoX);
            OrthoYBox.Text = F(g.OrthoY);
            // Advanced mode is also switched on when the N values differ from their plain
            // counterparts, so they stay editable and are not overwritten by mirroring. For
            // example, DistortionX 1.0 with DistortionXN 1.02 checks the box even if
            // UseDistortionAdvance is false.
            AdvancedBox.IsChecked = g.UseDistortionAdvance
                || g.DistortionX != g.DistortionXN
                || g.DistortionY != g.DistortionYN;
            DistortionXNBox.IsReadOnly = AdvancedBox.IsChecked != true;
            DistortionYNBox.IsReadOnly = AdvancedBox.IsChecked != true;
            ScaleXBox.Text = F(g.ScaleX);
            ScaleYBox.Text = F(g.ScaleY);
            OffsetXBox.Text = F(g.OffsetX);
            OffsetYBox.Text = F(g.OffsetY);
            AngleBox.Text = F(g.RotateAngle);
            CenterXBox.Text = F(g.RotateCenterX);
            CenterYBox.Text = F(g.RotateCenterY);
            VisualSummaryText.Text = _session.VisualSummary;
        } finally {
            _loading = false;
        }
    }

    /// <summary>
    /// When advanced mode is off, the N boxes mirror the X/Y text verbatim; _loading stops the
    /// mirrored assignment from re-entering this handler.
    /// </summary>
    private void Parameter_OnTextChanged(object sender, TextChangedEventArgs e) {
        if (_loading) {
            return;
        }

        if (AdvancedBox.IsChecked != true) {
            _loading = true;
            try {
                if (sender == DistortionXBox) {
                    DistortionXNBox.Text = DistortionXBox.Text;
                }
                if (sender == DistortionYBox) {
                    DistortionYNBox.Text = DistortionYBox.Text;
                }
            } finally {
                _loading = false;
            }
        }

        // Any edit leaves Save disabled until a preview succeeds again.
        InvalidatePreview();
    }

    /// <summary>
    /// Checking the box only unlocks the N boxes, while unchecking it overwrites them with the X/Y
    /// text and discards separate N values.
    /// </summary>
    private void Advanced_OnChanged(object sender, RoutedEventArgs e) {
        if (_loading) {
            return;
        }

        bool enabled = AdvancedBox.IsChecked == true;
        DistortionXNBox.IsReadOnly = !enabled;
        DistortionYNBox.IsReadOnly = !enabled;
        if (!enabled) {
            _loading = true;
            try {
                DistortionXNBox.Text = DistortionXBox.Text;
                DistortionYNBox.Text = DistortionYBox.Text;
            } finally {
                _loading = false;
            }
        }
        InvalidatePreview();
    }

    private void InvalidatePreview() {
        SaveButton.IsEnabled = false;
        PreviewBox.Text = Tr.T("Mm3dEdit_Changed");
        PreviewCanvas.Children.Clear();
    }

    /// <summary>
    /// Parses every box into a clone and validates the clone before touching the session, so a bad
    /// number or a failed Validate leaves the session geometry unchanged. Number throws on the
    /// first invalid box, and later boxes are not checked.
    /// </summary>
    private void ReadFields() {
        Mm3dLensGeometry edited = _session.Geometry.Clone();
        edited.DistortionX = Number(DistortionXBox, "DistortionX");
        edited.DistortionY = Number(DistortionYBox, "DistortionY");
        edited.DistortionXN = Number(DistortionXNBox, "DistortionXN");
        edited.DistortionYN = Number(DistortionYNBox, "DistortionYN");
        edited.TrapezoidX = Number(TrapezoidXBox, "TrapezoidX");
        edited.TrapezoidY = Number(TrapezoidYBox, "TrapezoidY");
        edited.OrthoX = Number(OrthoXBox, "OrthoX");
        edited.OrthoY = Number(OrthoYBox, "OrthoY");
        edited.UseDistortionAdvance = AdvancedBox.IsChecked == true;
        edited.ScaleX = Number(ScaleXBox, "ScaleX");
        edited.ScaleY = Number(ScaleYBox, "ScaleY");
        edited.OffsetX = Number(OffsetXBox, "OffsetX");
        edited.OffsetY = Number(OffsetYBox, "OffsetY");
        edited.RotateAngle = Number(AngleBox, "RotateAngle");
        edited.RotateCenterX = Number(CenterXBox, "Rotate CenterX");
        edited.RotateCenterY = Number(CenterYBox, "Rotate CenterY");
        edited.Validate();

        // Copies field by field into the existing session object instead of replacing it, so
        // properties not edited here keep their values.
        Mm3dLensGeometry target = _session.Geometry;
        target.DistortionX = edited.DistortionX;
        target.DistortionY = edited.DistortionY;
        target.DistortionXN = edited.DistortionXN;
        target.DistortionYN = edited.DistortionYN;
        target.TrapezoidX = edited.TrapezoidX;
        target.TrapezoidY = edited.TrapezoidY;
        target.OrthoX = edited.OrthoX;
        target.OrthoY = edited.OrthoY;
        target.UseDistortionAdvance = edited.UseDistortionAdvance;
        target.ScaleX = edited.ScaleX;
        target.ScaleY = edited.ScaleY;
        target.OffsetX = edited.OffsetX;
        target.OffsetY = edited.OffsetY;
        target.RotateAngle = edited.RotateAngle;
        target.RotateCenterX = edited.RotateCenterX;
        target.RotateCenterY = edited.RotateCenterY;
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, and rejects NaN and infinities.
    /// For example, under a culture with a comma decimal separator, "0.5" fails the first parse
    /// because NumberStyles.Float does not allow group separators, then parses as 0.5 invariantly.
    /// The name only labels the error message.
    /// </summary>
    private static double Number(TextBox box, string name) {
        string text = box.Text.Trim();
        if ((!double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out double value)
                && !double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value))
            || !double.IsFinite(value)) {
            throw new InvalidDataException(Tr.F("Mm3dEdit_InvalidNumber", name));
        }
        return value;
    }

    private void Preview_OnClick(object sender, RoutedEventArgs e) {
        Run(GeneratePreview);
    }

    /// <summary>
    /// Save is re-enabled only after reading, building, describing and drawing all succeed; any
    /// exception leaves it disabled.
    /// </summary>
    private void GeneratePreview() {
        ReadFields();
        byte[] preview = _session.BuildPreview();
        PreviewBox.Text = _session.DescribePreview();
        VisualSummaryText.Text = _session.VisualSummary;
        DrawPreview(preview);
        SaveButton.IsEnabled = true;
    }

    /// <summary>
    /// Reads the table as 65 × 65 nodes of 12 bytes each, taking the first two little-endian Int32
    /// values of a node as X and Y displacement. It draws every eighth row and column as a light
    /// ideal line with a blue displaced line over it.
    /// </summary>
    private void DrawPreview(byte[] bytes) {
        const double canvasSize = 280d;
        const double markSize = 240d;
        const double center = canvasSize / 2d;
        PreviewCanvas.Children.Clear();
        // i runs 0, 8, …, 64, giving nine lines in each direction.
        for (int i = 0; i <= 64; i += 8) {
            for (int horizontal = 0; horizontal < 2; horizontal++) {
                Polyline grid = new() {
                    Stroke = Brushes.LightGray,
                    StrokeThickness = 0.7,
                };
                Polyline mapped = new() {
                    Stroke = new SolidColorBrush(Color.FromRgb(0x2f, 0x6f, 0xeb)),
                    StrokeThickness = 1.2,
                };
                for (int j = 0; j <= 64; j++) {
                    // The first pass walks along row i; the second walks down column i.
                    int column = horizontal == 0 ? j : i;
                    int row = horizontal == 0 ? i : j;
                    // Example: row 8, column 64 gives (8 × 65 + 64) × 12 = 7008.
                    int offset = (row * 65 + column) * 12;
                    // Maps node index 0..64 onto −32768..32768; column 32 lands at 0.
                    double ideal = (column / 64d - 0.5) * 65536d;
                    double idealY = (row / 64d - 0.5) * 65536d;
                    // The division by 10 is integer division, done before conversion, so it
                    // truncates toward zero (157 becomes 15).
                    double dx = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4)) / 10;
                    double dy = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4, 4)) / 10;
                    grid.Points.Add(Plot(ideal, idealY));
                    mapped.Points.Add(Plot(ideal + dx, idealY + dy));
                }
                PreviewCanvas.Children.Add(grid);
                PreviewCanvas.Children.Add(mapped);
            }
        }

        // Scales by 240/81920, so ±32768 lands ±96 px from the 140 px center, leaving margin for
        // displacement; y is negated so positive values point up.
        Point Plot(double x, double y) =>
            new(center + x * markSize / 81920d, center - y * markSize / 81920d);
    }

    /// <summary>
    /// The file is chosen before Run, so cancelling returns without reading the fields. Inside Run,
    /// ReadFields updates the session before inspection.
    /// </summary>
    private void ImportPhoto_OnClick(object sender, RoutedEventArgs e) {
        string? path = ChooseJson("Mm3dEdit_ChoosePhoto");
        if (path is null) {
            return;
        }
        Run(() => {
            ReadFields();
            Mm3dVisualCorrectionCandidate candidate =
                Mm3dVisualCorrectionImport.Inspect(
                    path,
                    _session.LensPath,
                    _session.SourceGridPath,
                    _session.FieldSizeMm);
            string summary = Tr.F(
                "Mm3dEdit_PhotoSummary",
                candidate.AcceptedPointCount,
                candidate.FitRmsPixels,
                candidate.FitP95Pixels);
            // The session may change its geometry here, so the boxes are refilled before the
            // preview is rebuilt from them.
            _session.ApplyPhotoParameters(candidate, summary);
            PopulateFields();
            GeneratePreview();
        });
    }

    /// <summary>
    /// The preview bytes and the geometry and focus fingerprints are captured before the dialog
    /// opens and passed along with its results. The preview fingerprint is the lowercase hex
    /// SHA-256 of the table.
    /// </summary>
    private void ManualXY_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            ReadFields();
            _session.ValidateManualGridReference();
            byte[] currentPreview = _session.BuildPreview();
            string previewFingerprint = Convert.ToHexString(
                SHA256.HashData(currentPreview)).ToLowerInvariant();
            string geometryFingerprint = _session.GeometryFingerprint;
            string? focusFingerprint = _session.FocusFingerprint;
            Mm3dManualCorrectionDialog dialog =
                new(
                    currentPreview,
                    _session.Geometry.Clone(),
                    focusFingerprint) { Owner = this };
            // Cancelling leaves the session as ReadFields left it, with no manual result applied.
            if (dialog.ShowDialog() != true) {
                return;
            }
            // A grid result applies measured node corrections with edge blending; otherwise only
            // the basic measurements are applied.
            if (dialog.UseGridResult) {
                Mm3dManualCorrectionResult grid = dialog.AppliedGridResult;
                string summary = Tr.F(
                    "Mm3dManual_AppliedGrid",
                    grid.RmsBeforeMm,
                    grid.MaxBeforeMm,
                    grid.FullStrengthNodeCount,
                    grid.BlendedNodeCount,
                    grid.UnchangedNodeCount);
                // The preserved-edge line is appended only when the count is positive.
                if (grid.PreservedBaselineNonPositiveCellCount > 0) {
                    summary +=
                        Environment.NewLine +
                        Tr.F(
                            "Mm3dManual_PreservedEdges",
                            grid.PreservedBaselineNonPositiveCellCount);
                }
                _session.ApplyManualGrid(
                    dialog.AppliedGridDefinition!,
                    dialog.AppliedMeasurements!,
                    grid.EdgeBlendFraction,
                    previewFingerprint,
                    geometryFingerprint,
                    focusFingerprint,
                    summary);
            } else {
                _session.ApplyManualBasic(
                    dialog.AppliedBasicMeasurements!,
                    previewFingerprint,
                    geometryFingerprint,
                    focusFingerprint,
                    Tr.T("Mm3dManual_AppliedBasic"));
            }
            PopulateFields();
            GeneratePreview();
        });
    }

    /// <summary>
    /// Reachable only when the session reported focus mapping at construction. The focus
    /// fingerprint is taken before the dialog can change anything.
    /// </summary>
    private void ManualFocus_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            ReadFields();
            string focusFingerprint = _session.FocusFingerprint;
            Mm3dManualFocusDialog dialog =
                new(_session.FocusTable, _session.FocusConfig) { Owner = this };
            if (dialog.ShowDialog() != true) {
                return;
            }
            _session.ApplyManualFocus(
                dialog.Rows,
                focusFingerprint,
                Tr.F("Mm3dManual_AppliedFocus", dialog.Rows.Count));
            PopulateFields();
            GeneratePreview();
        });
    }

    /// <summary>
    /// Same flow as photo import, but it inspects a grid file against the field size and applies it
    /// as a visual inverse grid.
    /// </summary>
    private void ImportGrid_OnClick(object sender, RoutedEventArgs e) {
        string? path = ChooseJson("Mm3dEdit_ChooseGrid");
        if (path is null) {
            return;
        }
        Run(() => {
            ReadFields();
            Mm3dVisualGridCandidate grid =
                Mm3dVisualCorrectionImport.InspectGrid(path, _session.FieldSizeMm);
            string summary = Tr.F(
                "Mm3dEdit_GridSummary",
                grid.FieldSizeMm);
            _session.ApplyVisualInverseGrid(grid, summary);
            PopulateFields();
            GeneratePreview();
        });
    }

    /// <summary>
    /// Returns null when the user cancels. CheckFileExists rejects names that do not exist.
    /// </summary>
    private string? ChooseJson(string titleKey) {
        OpenFileDialog dialog = new() {
            Title = Tr.T(titleKey),
            Filter = "JSON (*.json)|*.json",
            DefaultExt = ".json",
            CheckFileExists = true,
            Multiselect = false,
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Reads the fields again so the export uses the current text. DialogResult closes the dialog
    /// only after the export returns, so a failed export keeps the dialog open and ResultPackage
    /// unassigned.
    /// </summary>
    private void Save_OnClick(object sender, RoutedEventArgs e) {
        Run(() => {
            ReadFields();
            ResultPackage = _session.ExportNewPackage(OutputFolderBox.Text.Trim());
            DialogResult = true;
        });
    }

    /// <summary>
    /// Catches only the listed exception types; any other exception propagates. After a caught
    /// failure Save stays disabled, because only GeneratePreview enables it again.
    /// </summary>
    private void Run(Action action) {
        try {
            action();
        } catch (Exception ex) when (ex is ArgumentException or InvalidDataException
            or IOException or UnauthorizedAccessException or NotSupportedException
            or SecurityException or OverflowException or InvalidOperationException) {
            SaveButton.IsEnabled = false;
            MessageBox.Show(
                this,
                Tr.F("Mm3dEdit_Error", OperatorErrorText.Format(ex, null)),
                Tr.T("Mm3dEdit_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The round-trip "R" format in the current culture lets Number's first parse recover the same
    /// double.
    /// </summary>
    private static string F(double value) =>
        value.ToString("R", CultureInfo.CurrentCulture);
}

/// <summary>
/// CreateContours returns one polyline per stroke. The static local functions share the glyph
/// height, gap and output list through a Local struct passed by ref.
/// </summary>
internal static class Mm3dLensDirectionGlyphs {
    internal static IEnumerable<(double X, double Y)[]> CreateContours(double field) {
        // Rejects NaN, infinities, zero and negative field sizes.
        if (!double.IsFinite(field) || field <= 0) {
            throw new ArgumentOutOfRangeException(nameof(field));
        }

        const double heightPercent = 0.015;
        const double horizontalOffsetPercent = 0.02;
        // Example with field 300: height 4.5, offset 6, cx 150, and spaceX = 4.5 × 25 / 100 =
        // 1.125.
        double height = heightPercent * field;
        double offset = horizontalOffsetPercent * field;
        double cx = field / 2;
        double spaceX = height * (field / 12) / 100;
        var result = new List<(double X, double Y)[]>();

        // Draws a letter cell left of cx and a sign cell right of it, both vertically centered on
        // cy. Without y the letter is two crossing diagonals; with y it is a three-point stroke
        // plus one diagonal. The sign is a vertical and a horizontal bar for plus, or only the
        // horizontal bar for minus.
        static void SingleChar(double cx, double cy, bool y, bool plus,
            ref Local local) {
            // The letter cell starts one height plus half the gap left of cx; the sign cell starts
            // half the gap right of it.
            double x = cx - local.height - local.gap / 2;
            double ly = cy - local.height / 2;
            if (!y) {
                PrimitiveChar(
                    x,
                    ly,
                    [(0, 0), (2.0 / 3, 1)],
                    ref local);
                PrimitiveChar(
                    x,
                    ly,
                    [(0, 1), (2.0 / 3, 0)],
                    ref local);
            } else {
                PrimitiveChar(
                    x,
                    ly,
                    [(0, 1), (1.0 / 3, 0.5), (1.0 / 3, 0)],
                    ref local);
                PrimitiveChar(
                    x,
                    ly,
                    [(1.0 / 3, 0.5), (2.0 / 3, 1)],
                    ref local);
            }
            x = cx + local.gap / 2;
            if (plus) {
                PrimitiveChar(
                    x,
                    ly,
                    [(1.0 / 3, 1.0 / 6), (1.0 / 3, 5.0 / 6)],
                    ref local);
                PrimitiveChar(
                    x,
                    ly,
                    [(2.0 / 3, 0.5), (0, 0.5)],
                    ref local);
            } else {
                PrimitiveChar(x, ly, [(0, 0.5), (2.0 / 3, 0.5)], ref local);
            }
        }

        // Scales unit-cell points by the glyph height, offsets them by the cell origin and appends
        // one contour.
        static void PrimitiveChar(
            double x,
            double y,
            ReadOnlySpan<(double X, double Y)> points,
            ref Local local) {
            var contour = new (double X, double Y)[points.Length];
            for (int i = 0; i < points.Length; i++) {
                contour[i] = (
                    x + points[i].X * local.height,
                    y + points[i].Y * local.height);
            }
            local.result.Add(contour);
        }

        // Coordinates are centered on the origin, with the field spanning ±cx. For field 300, the
        // glyphs sit at (144, 6) and (−144, 6) for the X letter, plus and minus, and at (6, 144)
        // and (6, −144) for the Y letter, plus and minus.
        var local = new Local { height = height, gap = spaceX, result = result };
        SingleChar(cx - offset, offset, false, true, ref local);
        SingleChar(offset, cx - offset, true, true, ref local);
        SingleChar(-cx + offset, offset, false, false, ref local);
        SingleChar(offset, -cx + offset, true, false, ref local);
        return result;
    }

    private struct Local {
        public double height;
        public double gap;
        public List<(double X, double Y)[]> result;
    }
}
