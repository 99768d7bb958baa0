/*
 * Loads a photo into a downscaled 8-bit grayscale buffer, collects eight clicked points, runs
 * GridPhotoMeasurer.Analyze on a worker thread, and hands the measurement back only after the
 * operator confirms it. Clicks pass through AddCorner into _corners. The first four points are
 * frame corners and the last four are grid-point corners, each group in top-left, top-right,
 * bottom-right, bottom-left order. Every change to the points or parameters goes through
 * InvalidateResult, which drops the detection and unticks the review box, so Result can only hold
 * an analysis of the current inputs. _busy blocks point edits and a second analysis while one is
 * running.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Lets an engineer load a complete photo, select the eight frame/grid corners in order and review detected dots.
/// </summary>
public partial class GridPhotoDialog : System.Windows.Window
{
    /// <summary>
    /// Grid points per side; the dots of an N×N grid are numbered from 1 to N*N.
    /// </summary>
    private readonly int _size;
    private readonly List<GridPhotoPoint> _corners = new();
    /// <summary>
    /// Row-major grayscale pixels, one byte each, _width*_height long; null until a photo loads,
    /// and that null check gates clicking and the step text.
    /// </summary>
    private byte[]? _gray;
    private int _width, _height;
    private bool _busy;
    private bool _ready;
    /// <summary>
    /// Exists only while AnalyzeAsync runs; closing the window cancels it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cancellation;
    /// <summary>
    /// Measurement from the last analysis, kept apart from Result until Apply confirms it.
    /// </summary>
    private GridPhotoMeasurement? _detected;
    public GridPhotoMeasurement? Result { get; private set; }

    public GridPhotoDialog(int size)
    {
        _size = size;
        InitializeComponent();
        // Marks construction finished, so Parameter_Changed ignores change events raised while
        // InitializeComponent builds the controls.
        _ready = true;
        Closing += (_, _) => _cancellation?.Cancel();
    }

    private void ChooseImage_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "照片 (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", CheckFileExists = true };
        if (d.ShowDialog(this) != true) return;
        try { LoadImage(d.FileName); }
        catch (Exception ex) { StatusText.Text = OperatorErrorText.Format(ex); }
    }

    internal void LoadImage(string path)
    {
        // Rejects input before the full decode: files over 64 MiB, then probed sizes under 32
        // pixels a side or above 80 million pixels.
        if (new FileInfo(path).Length > 64L * 1024 * 1024)
            throw new InvalidDataException("照片文件超过 64 MB。");
        int sourceWidth, sourceHeight;
        using (var stream = File.OpenRead(path))
        {
            // The probe only reads the frame size, which picks the downscale before the full
            // decode.
            var probe = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            sourceWidth = probe.Frames[0].PixelWidth;
            sourceHeight = probe.Frames[0].PixelHeight;
        }
        if (sourceWidth < 32 || sourceHeight < 32 ||
            (long)sourceWidth * sourceHeight > 80_000_000)
            throw new InvalidDataException("照片像素无效或超过 8000 万。");
        // Scales the longer side to at most 3500 pixels and never upscales; a 7000×4000 photo gets
        // 0.5 and decodes 3500 wide, with the height following the aspect ratio.
        double imageScale = Math.Min(1, 3500.0 / Math.Max(sourceWidth, sourceHeight));
        var original = new BitmapImage();
        original.BeginInit(); original.CacheOption = BitmapCacheOption.OnLoad;
        original.UriSource = new Uri(Path.GetFullPath(path));
        original.DecodePixelWidth = Math.Max(1, (int)(sourceWidth * imageScale));
        original.EndInit(); original.Freeze();
        var bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(original,
            System.Windows.Media.PixelFormats.Gray8, null, 0);
        bitmap.Freeze();
        _width = bitmap.PixelWidth; _height = bitmap.PixelHeight;
        // 3500×3500 is 12,250,000, so this catches a decode larger than the scale aimed for.
        if ((long)_width * _height > 12_250_000)
            throw new InvalidDataException("图片超出处理上限。");
        _gray = new byte[_width * _height];
        // Stride equals _width because Gray8 has one byte per pixel.
        bitmap.CopyPixels(_gray, _width, 0);
        Photo.Source = original;
        // Canvas, overlay and photo take the decoded pixel size, so click positions read from
        // PhotoCanvas are in the same coordinates as _gray.
        PhotoCanvas.Width = Overlay.Width = Photo.Width = _width;
        PhotoCanvas.Height = Overlay.Height = Photo.Height = _height;
        // The initial zoom fits the image into the viewer, assuming at least 400×300 if the viewer
        // is not laid out yet, and is clamped to 0.1–3.
        Zoom.Value = Math.Clamp(Math.Min(Math.Max(400, PhotoScroll.ActualWidth) / _width,
            Math.Max(300, PhotoScroll.ActualHeight) / _height), .1, 3);
        // A new photo discards every earlier point.
        _corners.Clear();
        InvalidateResult();
        StatusText.Text = "";
        UpdateStep();
    }

    private void Photo_Click(object sender, MouseButtonEventArgs e)
    {
        if (_busy || _gray == null || _corners.Count >= 8) return;
        var p = e.GetPosition(PhotoCanvas);
        AddCorner(new GridPhotoPoint(p.X, p.Y));
    }

    internal void AddCorner(GridPhotoPoint p)
    {
        // Points outside the image or beyond the eighth are dropped silently.
        if (_busy || _gray == null || _corners.Count >= 8 ||
            p.X < 0 || p.Y < 0 || p.X >= _width || p.Y >= _height) return;
        _corners.Add(p);
        InvalidateResult();
        UpdateStep();
    }

    private void UpdateStep()
    {
        static string nameofCorner(int index)
        {
            string[] names = { "左上", "右上", "右下", "左下" };
            return names[index];
        }
        // Dot numbers expected at each grid corner in selection order; for size 5 they are 21, 25,
        // 5 and 1, so #1 sits bottom-left.
        int[] phaseCenter = { _size * (_size - 1) + 1, _size * _size, _size, 1 };
        StepText.Text = _gray == null ? "选择独立圆点或十字格点的照片。" :
            _corners.Count < 4 ? $"标定框：选择{nameofCorner(_corners.Count)}角（独立尺寸标准）。" :
            _corners.Count < 8 ? $"格点图：选择{nameofCorner(_corners.Count - 4)}角的 #{phaseCenter[_corners.Count - 4]} 格点。" :
            $"已选四角。识别 {_size} × {_size} 格点后核对编号。";
        // Analysis needs exactly eight points.
        AnalyzeButton.IsEnabled = !_busy && _corners.Count == 8;
        DrawOverlay();
    }

    private void UndoPoint_Click(object sender, RoutedEventArgs e)
    { if (_busy) return; if (_corners.Count > 0) _corners.RemoveAt(_corners.Count - 1); InvalidateResult(); UpdateStep(); }

    private void ResetPoints_Click(object sender, RoutedEventArgs e)
    { if (_busy) return; _corners.Clear(); InvalidateResult(); UpdateStep(); }

    /// <summary>
    /// A null ApplyButton means the element tree is still being built.
    /// </summary>
    private void Parameter_Changed(object sender, RoutedEventArgs e)
    { if (_ready && ApplyButton != null) InvalidateResult(); }

    private void Zoom_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    { if (ImageScale != null) { ImageScale.ScaleX = ImageScale.ScaleY = e.NewValue; DrawOverlay(); } }

    /// <summary>
    /// Apply needs both a detection and the operator's review tick; InvalidateResult clears both.
    /// </summary>
    private void Reviewed_Changed(object sender, RoutedEventArgs e)
    { if (ApplyButton != null) ApplyButton.IsEnabled = !_busy && _detected != null && ReviewedBox.IsChecked == true; }

    private void InvalidateResult()
    {
        _detected = null;
        Result = null;
        ApplyButton.IsEnabled = false;
        ReviewedBox.IsChecked = false;
        PointsGrid.ItemsSource = null;
        SummaryText.Text = "";
        DrawOverlay();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ChooseImageButton.IsEnabled = UndoPointButton.IsEnabled = ResetPointsButton.IsEnabled =
            FrameWidthBox.IsEnabled = FrameHeightBox.IsEnabled = PolarityBox.IsEnabled =
            ContrastBox.IsEnabled = ReviewedBox.IsEnabled = !busy;
        AnalyzeButton.IsEnabled = !busy && _corners.Count == 8;
        ApplyButton.IsEnabled = !busy && _detected != null && ReviewedBox.IsChecked == true;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e) => await AnalyzeAsync();

    internal async System.Threading.Tasks.Task AnalyzeAsync()
    {
        if (_busy || _corners.Count != 8) return;
        try
        {
            // Settings are parsed before anything is cleared, so a bad number is reported through
            // StatusText and leaves the previous detection in place.
            var settings = new GridPhotoSettings(_size, double.Parse(FrameWidthBox.Text,
                System.Globalization.CultureInfo.CurrentCulture),
                double.Parse(FrameHeightBox.Text, System.Globalization.CultureInfo.CurrentCulture),
                _corners.Take(4).ToArray(), _corners.Skip(4).ToArray(), PolarityBox.SelectedIndex == 0,
                int.Parse(ContrastBox.Text, System.Globalization.CultureInfo.CurrentCulture));
            InvalidateResult();
            SetBusy(true); StatusText.Text = "正在识别…";
            _cancellation = new System.Threading.CancellationTokenSource();
            var token = _cancellation.Token;
            // The analysis reads _gray on a worker thread; SetBusy disables choosing a new image
            // meanwhile. The token is checked again after the await so a late cancellation
            // publishes nothing.
            var measurement = await System.Threading.Tasks.Task.Run(
                () => GridPhotoMeasurer.Analyze(_gray!, _width, _height, settings, token), token);
            token.ThrowIfCancellationRequested();
            _detected = measurement;
            PointsGrid.ItemsSource = measurement.Samples;
            // Spans read Samples as a row-major size×size list, taking X across the middle row and
            // Y down the middle column; for size 5, mid is 2, X is sample 14 minus sample 10, and
            // Y is sample 22 minus sample 2.
            int mid = _size / 2;
            double spanX = measurement.Samples[mid * _size + _size - 1].MeasuredXmm
                         - measurement.Samples[mid * _size].MeasuredXmm;
            double spanY = measurement.Samples[(_size - 1) * _size + mid].MeasuredYmm
                         - measurement.Samples[mid].MeasuredYmm;
            SummaryText.Text = $"识别 {measurement.Samples.Count}/{_size * _size} 点\n实测跨度 {spanX:0.###} × {spanY:0.###} mm";
            StatusText.Text = "核对四角编号、中心和格点位置，再应用。";
            DrawOverlay();
        }
        catch (System.OperationCanceledException) { StatusText.Text = "已取消。"; }
        catch (Exception ex) { StatusText.Text = OperatorErrorText.Format(ex); }
        finally { _cancellation?.Dispose(); _cancellation = null; SetBusy(false); }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_detected == null || ReviewedBox.IsChecked != true) return;
        // Setting DialogResult closes the dialog with a true result.
        Result = _detected; DialogResult = true;
    }

    private void DrawOverlay()
    {
        if (Overlay == null) return;
        Overlay.Children.Clear();
        // Falls back to 0.3 while Zoom does not exist yet.
        double scale = Math.Max(.1, Zoom?.Value ?? .3);
        // Radius, stroke and font are divided by the zoom so markers keep roughly the same
        // on-screen size; at zoom 2 the radius is 2 image pixels.
        double r = 4 / scale;
        void Dot(double x, double y, string? text, System.Windows.Media.Brush color)
        {
            var ellipse = new System.Windows.Shapes.Ellipse { Width = 2 * r, Height = 2 * r, Stroke = color, StrokeThickness = Math.Max(1.5 / scale, .8 / scale) };
            Canvas.SetLeft(ellipse, x - r); Canvas.SetTop(ellipse, y - r); Overlay.Children.Add(ellipse);
            if (text == null) return;
            var t = new TextBlock { Text = text, Foreground = color, Background = System.Windows.Media.Brushes.White,
                FontSize = Math.Max(4.0, 12.0 / scale) };
            Canvas.SetLeft(t, x + r); Canvas.SetTop(t, y + r); Overlay.Children.Add(t);
        }
        // Frame points are labelled 框1–框4 in orange-red and grid points 图1–图4 in blue.
        for (int i = 0; i < _corners.Count; i++) Dot(_corners[i].X, _corners[i].Y, $"{(i < 4 ? "框" : "图")}{i % 4 + 1}",
            i < 4 ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.DodgerBlue);
        // Above size 9, only the four corner dots and the centre dot are numbered; for size 11
        // those are 1, 11, 111, 121 and 61.
        if (_detected != null)
            foreach (var s in _detected.Samples)
                Dot(s.PixelX, s.PixelY,
                    _size <= 9 || s.Index == 1 || s.Index == _size || s.Index == _size * _size ||
                    s.Index == _size * (_size - 1) + 1 || s.Index == (_size * _size + 1) / 2 ? s.Index.ToString() : null,
                    System.Windows.Media.Brushes.LimeGreen);
    }
}
