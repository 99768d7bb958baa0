/*
 * Edits a 256-entry table that maps each gray level to a power percentage (0–100) for an
 * ImageGeneratedShape, together with a sorted set of anchor points. The constructor snapshots the
 * shape's table and node arrays so Cancel can restore them, then fills _tableValues and one
 * bindable row per gray, builds the anchors and loads the shape's image into a BGRA buffer for
 * hover and click sampling. Edits come from grid cells, per-row and anchor value dialogs, and
 * Reset, which rebuilds every gray by linear interpolation between anchors. Each edit path writes
 * both _tableValues and the matching row. OK rounds the values to bytes and writes the table and
 * anchors back to the shape.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;
using WpfColor = System.Windows.Media.Color;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives;

/// <summary>
/// One bindable grid row: a gray level fixed at construction and a power percentage kept within
/// 0–100.
/// </summary>
public sealed class ImagePowerMapRow : INotifyPropertyChanged
{
    private double _power;

    public int Gray { get; }

    public double Power
    {
        get => _power;
        set
        {
            var clamped = Math.Clamp(value, 0.0, 100.0);
            // Notifies only when the clamped value actually changes, so setting 150 on a row
            // already at 100 raises nothing.
            if (Math.Abs(_power - clamped) < 0.0001)
                return;

            _power = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Power)));
        }
    }

    public ImagePowerMapRow(int gray, double power)
    {
        Gray = gray;
        // The constructor clamps the value but raises no PropertyChanged.
        _power = Math.Clamp(power, 0.0, 100.0);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class ImagePowerMappingDialog : Window
{
    private readonly ImageGeneratedShape _shape;
    /// <summary>
    /// Maps an anchor's gray level to its power. Keys stay sorted, and setting an existing gray
    /// replaces its value.
    /// </summary>
    private readonly SortedDictionary<int, double> _anchors = new();
    /// <summary>
    /// These three snapshots are copies taken before any edit, and are empty when the shape's
    /// property was null. Cancel writes them back.
    /// </summary>
    private readonly byte[] _origTable;
    private readonly byte[] _origNodeGrays;
    private readonly byte[] _origNodePowers;
    /// <summary>
    /// Working table indexed by gray, mirrored in Rows[gray].Power.
    /// </summary>
    private readonly double[] _tableValues = new double[256];

    private BitmapSource? _previewBitmap;
    /// <summary>
    /// Preview pixels as Bgra32, row-major, with 4 bytes per pixel and a stride of width * 4.
    /// </summary>
    private byte[]? _pixelBuffer;
    private int _pixelStride;
    private string _baseTitle;
    private bool _hasHoverSample;
    private int _hoverX;
    private int _hoverY;
    private int _hoverGray;
    private int _hoverR;
    private int _hoverG;
    private int _hoverB;
    /// <summary>
    /// The last gray picked by hover, click or grid selection. Edit falls back to it when no row is
    /// selected.
    /// </summary>
    private int _currentGray;

    public ObservableCollection<ImagePowerMapRow> Rows { get; } = new();

    public ImagePowerMappingDialog(ImageGeneratedShape shape)
    {
        _shape = shape ?? throw new ArgumentNullException(nameof(shape));
        _origTable = (shape.GrayscalePowerTable ?? Array.Empty<byte>()).ToArray();
        _origNodeGrays = (shape.GrayscalePowerNodeGrays ?? Array.Empty<byte>()).ToArray();
        _origNodePowers = (shape.GrayscalePowerNodePowers ?? Array.Empty<byte>()).ToArray();

        // Every gray gets a row, so Rows[gray] and _tableValues[gray] can be indexed directly by
        // gray elsewhere.
        var table = BuildInitialTable(shape.GrayscalePowerTable);
        for (var gray = 0; gray < 256; gray++)
        {
            _tableValues[gray] = table[gray];
            Rows.Add(new ImagePowerMapRow(gray, table[gray]));
        }

        // InitializeComponent must run before GridPower, the preview controls or Title are used.
        // _baseTitle captures the XAML title so hover text can be appended to it and later
        // removed.
        InitializeComponent();
        _baseTitle = Title;

        GridPower.ItemsSource = Rows;
        InitializeAnchors();
        UpdateAnchorSummary();
        LoadPreviewBitmap();
        GridPower.SelectedIndex = 0;

        // Scrolling is deferred to Loaded, when the grid has been laid out.
        Loaded += (_, _) => GridPower.ScrollIntoView(Rows[0]);
    }

    /// <summary>
    /// The stored table is used only when it has exactly 256 entries. Otherwise the method builds a
    /// linear ramp, for example gray 0 gives 0%, gray 128 gives about 50.2% and gray 255 gives
    /// 100%.
    /// </summary>
    private static double[] BuildInitialTable(byte[]? sourceTable)
    {
        var table = new double[256];
        if (sourceTable != null && sourceTable.Length == 256)
        {
            for (var i = 0; i < 256; i++)
                table[i] = ClampPower(sourceTable[i]);
            return table;
        }

        for (var i = 0; i < 256; i++)
            table[i] = i * 100.0 / 255.0;

        return table;
    }

    /// <summary>
    /// Stored nodes are used only when there are at least two and both arrays have the same length;
    /// a repeated gray keeps its last power. In every case gray 0 and gray 255 end up as anchors,
    /// taking their values from the table when missing.
    /// </summary>
    private void InitializeAnchors()
    {
        if (_origNodeGrays.Length >= 2 && _origNodeGrays.Length == _origNodePowers.Length)
        {
            for (var i = 0; i < _origNodeGrays.Length; i++)
            {
                _anchors[_origNodeGrays[i]] = ClampPower(_origNodePowers[i]);
            }
        }

        if (_anchors.Count == 0)
        {
            _anchors[0] = _tableValues[0];
            _anchors[255] = _tableValues[255];
        }

        if (!_anchors.ContainsKey(0))
            _anchors[0] = _tableValues[0];
        if (!_anchors.ContainsKey(255))
            _anchors[255] = _tableValues[255];
    }

    /// <summary>
    /// Uses EffectiveTexturePath, or ImagePath when that path is blank or missing. If neither file
    /// exists, or decoding throws, the no-preview text is shown instead.
    /// </summary>
    private void LoadPreviewBitmap()
    {
        var path = _shape.EffectiveTexturePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            path = _shape.ImagePath;

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            NoPreviewText.Visibility = Visibility.Visible;
            PreviewImage.Source = null;
            return;
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var decoder = new BitmapImage();
            decoder.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the
            // using block disposes the stream.
            decoder.CacheOption = BitmapCacheOption.OnLoad;
            decoder.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            decoder.StreamSource = stream;
            decoder.EndInit();
            decoder.Freeze();

            // Converting to Bgra32 lets TrySamplePixel assume 4 bytes per pixel in B, G, R, A
            // order.
            var converted = new FormatConvertedBitmap(decoder, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            _previewBitmap = converted;
            _pixelStride = converted.PixelWidth * 4;
            _pixelBuffer = new byte[_pixelStride * converted.PixelHeight];
            converted.CopyPixels(_pixelBuffer, _pixelStride, 0);

            PreviewImage.Source = converted;
            NoPreviewText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            PreviewImage.Source = null;
            NoPreviewText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Hovering updates the title and _currentGray but does not change the grid selection. Only a
    /// click selects a row.
    /// </summary>
    private void PreviewImage_MouseMove(object sender, WpfMouseEventArgs e)
    {
        if (!TrySamplePixel(e.GetPosition(PreviewImage), out var x, out var y, out var gray, out var r, out var g, out var b))
        {
            _hasHoverSample = false;
            UpdateTitle();
            return;
        }

        _hasHoverSample = true;
        _hoverX = x;
        _hoverY = y;
        _hoverGray = gray;
        _hoverR = r;
        _hoverG = g;
        _hoverB = b;
        _currentGray = gray;
        UpdateTitle();
    }

    private void PreviewImage_MouseLeave(object sender, WpfMouseEventArgs e)
    {
        _hasHoverSample = false;
        UpdateTitle();
    }

    private void PreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!TrySamplePixel(e.GetPosition(PreviewImage), out _, out _, out var gray, out _, out _, out _))
            return;

        _currentGray = gray;
        SelectGrayRow(gray);
    }

    private void GridPower_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (GridPower.SelectedItem is ImagePowerMapRow row)
        {
            _currentGray = row.Gray;
        }
    }

    /// <summary>
    /// Text is parsed with the invariant culture first, then the current culture. Unparsable text
    /// keeps the row's previous power. Anchors are not touched here, even when the edited gray is
    /// an anchor.
    /// </summary>
    private void GridPower_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Cancel)
            return;
        if (e.Row.Item is not ImagePowerMapRow row)
            return;
        if (e.EditingElement is not System.Windows.Controls.TextBox textBox)
            return;

        if (!TryParsePower(textBox.Text, out var parsed))
            parsed = row.Power;

        row.Power = parsed;
        _tableValues[row.Gray] = parsed;
    }

    private void SetMin_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the anchor's value, or from the table when gray 0 has no anchor.
        var existing = _anchors.TryGetValue(0, out var power) ? power : _tableValues[0];
        ShowAnchorDialog(Tr.T("Image_SetMin"), 0, existing);
    }

    private void SetMax_Click(object sender, RoutedEventArgs e)
    {
        var existing = _anchors.TryGetValue(255, out var power) ? power : _tableValues[255];
        ShowAnchorDialog(Tr.T("Image_SetMax"), 255, existing);
    }

    /// <summary>
    /// Unlike SetMin and SetMax, this edits one row and adds no anchor.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var gray = ResolveCurrentGray();
        ShowRowValueDialog(gray, _tableValues[gray]);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        RegenerateFromAnchors();
    }

    private void OnOk_Click(object sender, RoutedEventArgs e)
    {
        // Committing first pushes any open cell text into Rows, because the table below is rebuilt
        // from Rows rather than from _tableValues.
        CommitGridEdits();

        var table = new byte[256];
        for (var gray = 0; gray < 256; gray++)
        {
            _tableValues[gray] = ClampPower(Rows[gray].Power);
            // Rounds half away from zero, so 49.5 is stored as 50.
            table[gray] = (byte)Math.Round(_tableValues[gray], MidpointRounding.AwayFromZero);
        }

        _shape.GrayscalePowerTable = table;

        // Anchor powers are rounded to bytes the same way as the table.
        var orderedGrays = _anchors.Keys.OrderBy(v => v).ToArray();
        var nodeGrays = new byte[orderedGrays.Length];
        var nodePowers = new byte[orderedGrays.Length];
        for (var i = 0; i < orderedGrays.Length; i++)
        {
            nodeGrays[i] = (byte)orderedGrays[i];
            nodePowers[i] = (byte)Math.Round(ClampPower(_anchors[orderedGrays[i]]), MidpointRounding.AwayFromZero);
        }

        _shape.GrayscalePowerNodeGrays = nodeGrays;
        _shape.GrayscalePowerNodePowers = nodePowers;

        DialogResult = true;
        Close();
    }

    private void OnCancel_Click(object sender, RoutedEventArgs e)
    {
        // An empty snapshot is written back as an empty array, not null.
        _shape.GrayscalePowerTable = _origTable.Length == 0 ? Array.Empty<byte>() : _origTable;
        _shape.GrayscalePowerNodeGrays = _origNodeGrays.Length == 0 ? Array.Empty<byte>() : _origNodeGrays;
        _shape.GrayscalePowerNodePowers = _origNodePowers.Length == 0 ? Array.Empty<byte>() : _origNodePowers;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Adds or replaces an anchor and writes only that gray into the table and its row.
    /// Neighbouring grays stay as they are until Reset regenerates them.
    /// </summary>
    private void SetAnchor(int gray, double power)
    {
        gray = Math.Clamp(gray, 0, 255);
        var normalized = ClampPower(power);
        _anchors[gray] = normalized;
        _tableValues[gray] = normalized;
        Rows[gray].Power = normalized;
        UpdateAnchorSummary();
        SelectGrayRow(gray);
    }

    private void ShowAnchorDialog(string title, int gray, double initialValue)
    {
        var dialog = new ImagePowerAnchorValueDialog(title, gray, gray, initialValue)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        SetAnchor(gray, dialog.Value);
    }

    /// <summary>
    /// An anchor is updated only if this gray already is one. The dialog never creates a new
    /// anchor.
    /// </summary>
    private void ShowRowValueDialog(int gray, double initialValue)
    {
        var dialog = new ImagePowerAnchorValueDialog(Tr.T("Image_ModifyPower"), gray, gray, initialValue)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
            return;

        var normalized = ClampPower(dialog.Value);
        _tableValues[gray] = normalized;
        Rows[gray].Power = normalized;

        if (_anchors.ContainsKey(gray))
        {
            _anchors[gray] = normalized;
            UpdateAnchorSummary();
        }

        SelectGrayRow(gray);
    }

    /// <summary>
    /// Worked example: with anchors 0→10, 100→50 and 255→100, gray 50 becomes 10 + 40 × 0.5 = 30,
    /// and gray 200 becomes 50 + 50 × (100/155) ≈ 82.3.
    /// </summary>
    private void RegenerateFromAnchors()
    {
        // Flushes pending grid text first, so an unfinished cell edit is not overwritten by a
        // stale value.
        CommitGridEdits();

        if (_anchors.Count == 0)
        {
            // This fallback uses a fixed 0→0% and 255→100% line, whereas InitializeAnchors takes
            // the endpoints from the table.
            _anchors[0] = 0.0;
            _anchors[255] = 100.0;
        }

        if (!_anchors.ContainsKey(0))
            _anchors[0] = _tableValues[0];
        if (!_anchors.ContainsKey(255))
            _anchors[255] = _tableValues[255];

        var ordered = _anchors.OrderBy(pair => pair.Key).ToArray();
        var first = ordered[0].Key;
        var last = ordered[^1].Key;

        for (var gray = 0; gray < 256; gray++)
        {
            double value;
            // Grays at or beyond the outermost anchors take that anchor's power unchanged. Once 0
            // and 255 are anchors, this covers only the two endpoints.
            if (gray <= first)
            {
                value = ordered[0].Value;
            }
            else if (gray >= last)
            {
                value = ordered[^1].Value;
            }
            else
            {
                value = SampleAnchors(ordered, gray);
            }

            _tableValues[gray] = ClampPower(value);
            Rows[gray].Power = _tableValues[gray];
        }
    }

    /// <summary>
    /// Searches linearly for the first segment whose endpoints enclose gray, so a gray equal to an
    /// inner anchor matches the earlier segment and gets that anchor's exact value. The equal-key
    /// check guards against division by zero.
    /// </summary>
    private static double SampleAnchors(KeyValuePair<int, double>[] ordered, int gray)
    {
        for (var i = 0; i < ordered.Length - 1; i++)
        {
            var startGray = ordered[i].Key;
            var endGray = ordered[i + 1].Key;
            if (gray < startGray || gray > endGray)
                continue;

            if (endGray == startGray)
                return ordered[i].Value;

            var t = (double)(gray - startGray) / (endGray - startGray);
            return ordered[i].Value + (ordered[i + 1].Value - ordered[i].Value) * t;
        }

        return ordered[^1].Value;
    }

    /// <summary>
    /// Maps a point in control coordinates to a bitmap pixel, assuming the image is scaled
    /// uniformly to fit and is centred. For example, a 400×200 bitmap in a 200×200 control gives
    /// scale 0.5, a 200×100 content area and offsetY 50, so the point (100, 75) maps to pixel (200,
    /// 50).
    /// </summary>
    private bool TrySamplePixel(System.Windows.Point position, out int x, out int y, out int gray, out int r, out int g, out int b)
    {
        x = y = gray = r = g = b = 0;
        if (_previewBitmap == null || _pixelBuffer == null || PreviewImage.ActualWidth <= 1 || PreviewImage.ActualHeight <= 1)
            return false;

        var bitmapWidth = _previewBitmap.PixelWidth;
        var bitmapHeight = _previewBitmap.PixelHeight;
        var displayWidth = PreviewImage.ActualWidth;
        var displayHeight = PreviewImage.ActualHeight;

        var scale = Math.Min(displayWidth / bitmapWidth, displayHeight / bitmapHeight);
        var contentWidth = bitmapWidth * scale;
        var contentHeight = bitmapHeight * scale;
        var offsetX = (displayWidth - contentWidth) * 0.5;
        var offsetY = (displayHeight - contentHeight) * 0.5;

        // Points in the letterbox margins around the scaled image sample nothing.
        if (position.X < offsetX || position.X >= offsetX + contentWidth || position.Y < offsetY || position.Y >= offsetY + contentHeight)
            return false;

        x = (int)((position.X - offsetX) / scale);
        y = (int)((position.Y - offsetY) / scale);
        // Clamping keeps rounding at the right and bottom edges inside the bitmap.
        x = Math.Clamp(x, 0, _previewBitmap.PixelWidth - 1);
        y = Math.Clamp(y, 0, _previewBitmap.PixelHeight - 1);

        var index = y * _pixelStride + x * 4;
        if (index < 0 || index + 3 >= _pixelBuffer.Length)
            return false;

        var blue = _pixelBuffer[index + 0];
        var green = _pixelBuffer[index + 1];
        var red = _pixelBuffer[index + 2];
        r = red;
        g = green;
        b = blue;

        // Gray is the Rec. 601 luma, rounded. For example, pure red (255, 0, 0) gives 76.245,
        // which becomes 76.
        var luma = Math.Round(red * 0.299 + green * 0.587 + blue * 0.114, MidpointRounding.AwayFromZero);
        gray = (int)luma;
        gray = Math.Clamp(gray, 0, 255);
        return true;
    }

    private void UpdateTitle()
    {
        if (!_hasHoverSample)
        {
            Title = _baseTitle;
            return;
        }

        Title = $"{_baseTitle} (x={_hoverX},y={_hoverY},g={_hoverGray},rgb={_hoverR},{_hoverG},{_hoverB})";
    }

    /// <summary>
    /// Lists the anchors one per line, in gray order, formatted like "128 -&gt; 42.5%".
    /// </summary>
    private void UpdateAnchorSummary()
    {
        if (_anchors.Count == 0)
        {
            TxtAnchorSummary.Text = Tr.T("Image_AnchorsLabel") + Tr.T("Common_None");
            return;
        }

        var ordered = _anchors.OrderBy(pair => pair.Key).ToArray();
        TxtAnchorSummary.Text = Tr.T("Image_AnchorsLabel") + Environment.NewLine + string.Join(
            Environment.NewLine,
            ordered.Select(pair => $"{pair.Key} -> {pair.Value:0.0}%"));
    }

    private void SelectGrayRow(int gray)
    {
        gray = Math.Clamp(gray, 0, 255);
        GridPower.SelectedIndex = gray;
        GridPower.ScrollIntoView(Rows[gray]);
    }

    /// <summary>
    /// Commits the cell and then the row, so an open TextBox raises CellEditEnding and its value
    /// reaches the row before it is read.
    /// </summary>
    private void CommitGridEdits()
    {
        GridPower.CommitEdit(DataGridEditingUnit.Cell, true);
        GridPower.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// A selected row takes priority over the last hovered or clicked gray.
    /// </summary>
    private int ResolveCurrentGray()
    {
        if (GridPower.SelectedItem is ImagePowerMapRow row)
            return row.Gray;
        return Math.Clamp(_currentGray, 0, 255);
    }

    /// <summary>
    /// Trying the invariant culture first accepts "12.5" everywhere. The current culture then
    /// allows "12,5" where the comma is the decimal separator.
    /// </summary>
    private static bool TryParsePower(string text, out double value)
    {
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
            double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            value = ClampPower(value);
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// NaN and infinities become 0, so bad input cannot spread into the table or into the byte
    /// conversion.
    /// </summary>
    private static double ClampPower(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0.0;
        return Math.Clamp(value, 0.0, 100.0);
    }
}
