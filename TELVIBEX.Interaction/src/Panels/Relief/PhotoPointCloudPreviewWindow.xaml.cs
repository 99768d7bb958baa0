/*
 * Renders a relief layer's flat point cloud as a white-on-black bitmap next to a downscaled copy
 * of the source photo, and shows both in one shared floating window. ShowForAsync runs
 * BuildPreviewData on a thread-pool thread. That step checks the inputs, decodes the photo, maps
 * each point to a grid cell derived from width and dot pitch, and paints a size-capped raster.
 * Both bitmaps are frozen so they can cross to the UI thread. There ShowOnUiThread reuses or
 * creates the window held in the static _current field, and Bind fills its controls. CloseCurrent
 * and the window's Closed handler clear that field, so the next show creates a fresh window.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public partial class PhotoPointCloudPreviewWindow : Window
    {
        /// <summary>
        /// Longest side of the painted point-grid raster; grids larger than this are scaled down
        /// uniformly to fit.
        /// </summary>
        private const int MaxPreviewBitmapSide = 8192;
        /// <summary>
        /// Longest side at which the original photo is decoded for display, which keeps preview
        /// memory bounded.
        /// </summary>
        private const int MaxOriginalPreviewSide = 2048;
        /// <summary>
        /// The one preview window shared by all calls; it is read and written only on the
        /// dispatcher thread, through CloseOnUiThread, ShowOnUiThread and the Closed handler.
        /// </summary>
        private static PhotoPointCloudPreviewWindow? _current;

        /// <summary>
        /// Carries everything Bind needs from the background build to the UI thread; both bitmaps
        /// are frozen before they are stored here, so another thread can use them.
        /// </summary>
        private sealed class PreviewData
        {
            public string ImagePath;
            public BitmapSource Original;
            public BitmapSource PointGrid;
            public int SourceWidth;
            public int SourceHeight;
            /// <summary>
            /// Logical grid size, one cell per dot pitch; for example, 100 mm at 0.5 mm pitch gives
            /// 200 columns.
            /// </summary>
            public int GridWidth;
            public int GridHeight;
            /// <summary>
            /// Size of the painted bitmap; it equals the grid size unless the grid exceeds
            /// MaxPreviewBitmapSide.
            /// </summary>
            public int RasterWidth;
            public int RasterHeight;
            public long PointCount;
            /// <summary>
            /// Number of distinct raster pixels lit; it can be lower than PointCount when points
            /// share a pixel.
            /// </summary>
            public long VisiblePixelCount;
            public double WidthMm;
            public double HeightMm;
            public double DotPitchMm;
        }

        public PhotoPointCloudPreviewWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the shared window from any thread; without a running Application there is nothing
        /// to close.
        /// </summary>
        public static void CloseCurrent()
        {
            static void CloseOnUiThread()
            {
                var window = _current;
                if (window is null) return;

                // Any exception from Close is swallowed, so callers of CloseCurrent never see it.
                try { window.Close(); }
                catch { /* ignore */ }

                // The Closed handler normally clears _current already; this check avoids clearing
                // a newer window that may have been assigned in between.
                if (ReferenceEquals(_current, window))
                    _current = null;
            }

            var app = Application.Current;
            if (app is null) return;

            if (app.Dispatcher.CheckAccess())
            {
                CloseOnUiThread();
            }
            else
            {
                // Background priority runs the close after pending Normal-priority dispatcher
                // work, such as a queued ShowOnUiThread.
                app.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(CloseOnUiThread));
            }
        }

        /// <summary>
        /// Builds the preview off the UI thread, then shows or refreshes the single
        /// floating preview window.  The original image is decoded at most
        /// <see cref="MaxOriginalPreviewSide"/> pixels per side and the point-grid
        /// bitmap is capped at <see cref="MaxPreviewBitmapSide"/> pixels per side.
        /// </summary>
        public static async Task ShowForAsync(
            string imagePath,
            byte[] encodedImage,
            ReliefLayer layer,
            double widthMm,
            double dotPitchMm,
            CancellationToken cancellationToken = default,
            Window? owner = null)
        {
            // Decoding and painting happen off the UI thread; because of ConfigureAwait(false) the
            // rest of the method may continue on a pool thread, which is why the window work is
            // dispatched below.
            var data = await Task.Run(
                () => BuildPreviewData(imagePath, encodedImage, layer, widthMm, dotPitchMm, cancellationToken),
                cancellationToken).ConfigureAwait(false);

            // A cancellation that arrives after the build has finished still keeps the window from
            // showing.
            cancellationToken.ThrowIfCancellationRequested();

            // Without an Application this throws. Otherwise the dispatcher call honours the token,
            // and any exception from ShowOnUiThread faults the returned task.
            await (Application.Current ?? throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_AppNotInitialized")))
                .Dispatcher.InvokeAsync(
                    () => ShowOnUiThread(data, owner),
                    System.Windows.Threading.DispatcherPriority.Normal,
                    cancellationToken);
        }

        /// <summary>
        /// Checks the inputs and decodes the photo twice, once for its pixel size and once
        /// downscaled for display. It then derives the grid from width and pitch and paints one
        /// white pixel per point. Every failure is thrown as an exception, which faults
        /// ShowForAsync.
        /// </summary>
        private static PreviewData BuildPreviewData(
            string imagePath,
            byte[] encodedImage,
            ReliefLayer layer,
            double widthMm,
            double dotPitchMm,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(imagePath))
                throw new ArgumentException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_ImagePathRequired"), nameof(imagePath));
            if (encodedImage is null || encodedImage.Length == 0)
                throw new ArgumentException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_ImageDataRequired"), nameof(encodedImage));
            if (layer is null)
                throw new ArgumentNullException(nameof(layer));
            if (!IsFinitePositive(widthMm))
                throw new ArgumentOutOfRangeException(nameof(widthMm), TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_WidthPositive"));
            if (!IsFinitePositive(dotPitchMm))
                throw new ArgumentOutOfRangeException(nameof(dotPitchMm), TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_PitchPositive"));
            // Only a layer lying at Z = 0 is accepted; the 1e-9 tolerance absorbs rounding.
            if (Math.Abs(layer.ZMm) > 1e-9)
                throw new ArgumentException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_SingleZPlane"), nameof(layer));

            int sourceWidth;
            int sourceHeight;
            // This first decode only reads the size of frame 0; the pixels are decoded separately
            // below.
            using (var inspectStream = new MemoryStream(encodedImage, writable: false))
            {
                var inspectDecoder = BitmapDecoder.Create(
                    inspectStream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default);
                if (inspectDecoder.Frames.Count == 0)
                    throw new InvalidDataException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_NoImageFrame"));

                sourceWidth = inspectDecoder.Frames[0].PixelWidth;
                sourceHeight = inspectDecoder.Frames[0].PixelHeight;
            }

            if (sourceWidth <= 0 || sourceHeight <= 0)
                throw new InvalidDataException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_InvalidPixelSize"));

            BitmapSource originalSource;
            using (var stream = new MemoryStream(encodedImage, writable: false))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads all pixels during EndInit, so the stream can be disposed when the
                // using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // Only the longer side is constrained and the other side follows the aspect ratio;
                // for example, 6000×4000 px decodes at about 2048×1365.
                if (Math.Max(sourceWidth, sourceHeight) > MaxOriginalPreviewSide)
                {
                    if (sourceWidth >= sourceHeight)
                        bitmap.DecodePixelWidth = MaxOriginalPreviewSide;
                    else
                        bitmap.DecodePixelHeight = MaxOriginalPreviewSide;
                }
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // The bitmap must be frozen before the UI thread can use it, so a bitmap that
                // cannot be frozen is rejected.
                if (!bitmap.CanFreeze)
                    throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_CannotFreeze"));
                bitmap.Freeze();
                originalSource = bitmap;
            }

            // The physical height follows the photo's aspect ratio; 100 mm wide for 4000×3000 px
            // gives 75 mm.
            double heightMm = widthMm * sourceHeight / sourceWidth;
            if (!IsFinitePositive(heightMm))
                throw new InvalidDataException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_CannotCalculateHeight"));

            // Cells per side are size divided by pitch, rounded, with a minimum of 1; 100 mm / 0.5
            // mm gives 200, and 75 mm / 0.5 mm gives 150.
            double logicalGridWidthRaw = Math.Max(1.0, Math.Round(widthMm / dotPitchMm));
            double logicalGridHeightRaw = Math.Max(1.0, Math.Round(heightMm / dotPitchMm));
            if (logicalGridWidthRaw > int.MaxValue || logicalGridHeightRaw > int.MaxValue)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_GridTooLarge"));

            int logicalGridWidth = (int)logicalGridWidthRaw;
            int logicalGridHeight = (int)logicalGridHeightRaw;
            // The long product avoids int overflow; grids above 8,000,000 cells are rejected.
            if ((long)logicalGridWidth * logicalGridHeight > 8_000_000)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_GridSafetyLimit"));

            // A uniform scale makes the longer side fit MaxPreviewBitmapSide; a 10000×500 grid
            // scales by 0.8192 to 8192×410.
            double rasterScale = Math.Min(
                1.0,
                (double)MaxPreviewBitmapSide / Math.Max(logicalGridWidth, logicalGridHeight));
            int rasterWidth = Math.Max(1, (int)Math.Round(logicalGridWidth * rasterScale));
            int rasterHeight = Math.Max(1, (int)Math.Round(logicalGridHeight * rasterScale));
            // Each Bgra32 pixel takes 4 bytes; checked makes an overflow throw instead of
            // wrapping.
            int rasterStride = checked(rasterWidth * 4);
            var raster = new byte[checked(rasterStride * rasterHeight)];

            // Opaque black background.
            for (int i = 3; i < raster.Length; i += 4)
                raster[i] = 255;

            // pointCount counts every point processed, including points that share a raster pixel.
            long pointCount = 0;
            long paintedRasterPixels = 0;
            // A null track list leaves pointCount at 0, which is rejected after the loop.
            if (layer.Tracks is not null)
            {
                foreach (var track in layer.Tracks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null or empty tracks are skipped, but any non-empty track that is not a
                    // point cloud in dot mode aborts the whole preview.
                    if (track is null || track.Points is null || track.Points.Count == 0)
                        continue;
                    if (!track.IsPointCloud || !track.IsDotMode)
                        throw new ArgumentException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_PointCloudOnly"), nameof(layer));

                    foreach (Pnt p in track.Points)
                    {
                        // Cancellation is polled once every 4096 points, which keeps the check
                        // cheap.
                        if ((pointCount & 4095) == 0)
                            cancellationToken.ThrowIfCancellationRequested();

                        pointCount++;
                        if (Math.Abs(p.Z) > 1e-9)
                            throw new ArgumentException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_NonZeroZPoint"), nameof(layer));

                        // Maps X from [-width/2, width/2] onto cell indices so that cell centres
                        // fall on whole numbers. With width 100 and 200 cells, X = -49.75 gives
                        // (0.25/100)*200 - 0.5 = 0, which is cell 0.
                        double logicalX = ((p.X + widthMm / 2.0) / widthMm) * logicalGridWidth - 0.5;
                        // Y is centred on 0 and flipped so that positive Y lands in the top rows.
                        // With height 75 and 150 rows, Y = 37.25 gives (0.5 - 0.49667)*150 - 0.5 =
                        // 0, which is row 0.
                        double logicalY = ((0.5 - p.Y / heightMm) * logicalGridHeight) - 0.5;
                        if (double.IsNaN(logicalX) || double.IsInfinity(logicalX) ||
                            double.IsNaN(logicalY) || double.IsInfinity(logicalY))
                        {
                            throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_NonFinitePoint"));
                        }

                        // Math.Round uses banker's rounding by default, so an exact .5 goes to the
                        // even cell.
                        int gridX = (int)Math.Round(logicalX);
                        int gridY = (int)Math.Round(logicalY);
                        // A point outside the grid aborts the preview rather than being clipped.
                        if (gridX < 0 || gridX >= logicalGridWidth || gridY < 0 || gridY >= logicalGridHeight)
                            throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_PointOutsideGrid"));

                        // Integer scaling from cell to raster pixel. At scale 1 this is the
                        // identity; otherwise several cells share a pixel, and Min keeps the index
                        // in range.
                        int rasterX = Math.Min(rasterWidth - 1, (int)((long)gridX * rasterWidth / logicalGridWidth));
                        int rasterY = Math.Min(rasterHeight - 1, (int)((long)gridY * rasterHeight / logicalGridHeight));
                        int offset = checked(rasterY * rasterStride + rasterX * 4);
                        // The red channel is 0 only on unpainted background, so each pixel is
                        // counted once.
                        if (raster[offset + 2] == 0)
                            paintedRasterPixels++;

                        raster[offset]     = 255; // B
                        raster[offset + 1] = 255; // G
                        raster[offset + 2] = 255; // R
                        raster[offset + 3] = 255; // A
                    }
                }
            }

            // A layer without points yields no preview at all.
            if (pointCount == 0)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_NoPreviewPoints"));

            // Without downscaling, every point must light its own pixel;
            // colliding points mean the preview does not match the grid.
            if (rasterWidth == logicalGridWidth && rasterHeight == logicalGridHeight &&
                paintedRasterPixels != pointCount)
            {
                throw new InvalidOperationException(
                    string.Format(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Error_IntegrityCheck"), pointCount, paintedRasterPixels));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // At 96 DPI, one raster pixel is one device-independent unit.
            var mapSource = BitmapSource.Create(
                rasterWidth,
                rasterHeight,
                96,
                96,
                PixelFormats.Bgra32,
                palette: null,
                raster,
                rasterStride);
            mapSource.Freeze();

            return new PreviewData
            {
                ImagePath = imagePath,
                Original = originalSource,
                PointGrid = mapSource,
                SourceWidth = sourceWidth,
                SourceHeight = sourceHeight,
                GridWidth = logicalGridWidth,
                GridHeight = logicalGridHeight,
                RasterWidth = rasterWidth,
                RasterHeight = rasterHeight,
                PointCount = pointCount,
                VisiblePixelCount = paintedRasterPixels,
                WidthMm = widthMm,
                HeightMm = heightMm,
                DotPitchMm = dotPitchMm,
            };
        }

        private static void ShowOnUiThread(PreviewData data, Window? owner)
        {
            // When the shared window can be reused, it is refreshed in place instead of opening a
            // second one.
            var window = _current;
            // A window with no presentation source, such as one already closed, cannot be reused,
            // so a new one is created.
            if (window is null || PresentationSource.FromVisual(window) is null)
            {
                window = new PhotoPointCloudPreviewWindow();
                var resolvedOwner = owner ?? Application.Current?.MainWindow;
                // The owner falls back to the application's main window; a window is never made
                // its own owner.
                if (resolvedOwner is not null && !ReferenceEquals(resolvedOwner, window))
                    window.Owner = resolvedOwner;
                // The owner's activation behaviour is copied; with no owner the window activates
                // when shown.
                window.ShowActivated = resolvedOwner?.ShowActivated ?? true;
                _current = window;
                // Clears the shared reference when this window closes, unless a newer window has
                // already replaced it.
                window.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_current, window))
                        _current = null;
                };
                // Bind runs before Show, so the first frame already has content.
                window.Bind(data);
                window.Show();
            }
            else
            {
                window.Bind(data);
                // A minimized window is restored so the refreshed preview is visible.
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                if (window.ShowActivated)
                    window.Activate();
            }
        }

        private void Bind(PreviewData data)
        {
            // Only the file name is shown, while the tooltip keeps the full path.
            var fileName = System.IO.Path.GetFileName(data.ImagePath);
            Title = string.Format(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_TitleWithFile"), fileName);
            FileNameText.Text = fileName;
            FileNameText.ToolTip = data.ImagePath;
            OriginalImage.Source = data.Original;
            PointGridImage.Source = data.PointGrid;

            // The same cached raster backs both display modes.
            PointGridActualImage.Source = data.PointGrid;

            OriginalInfoText.Text = $"{data.SourceWidth:N0} × {data.SourceHeight:N0} px";
            PointGridInfoText.Text = string.Format(
                TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_GridCount"), data.GridWidth, data.GridHeight);

            long logicalGridPixels = (long)data.GridWidth * data.GridHeight;
            // Percentage of grid cells holding a point; 12,000 points on a 200×150 grid of 30,000
            // cells gives 40.
            double pointDensity = logicalGridPixels > 0
                ? data.PointCount * 100.0 / logicalGridPixels
                : 0.0;
            StatsText.Text = string.Format(
                TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_Summary"),
                data.WidthMm,
                data.HeightMm,
                data.GridWidth,
                data.GridHeight,
                data.PointCount,
                pointDensity,
                data.DotPitchMm);

            // The note appears only when the raster was scaled down from the logical grid.
            bool hasResamplingNote = data.RasterWidth != data.GridWidth || data.RasterHeight != data.GridHeight;
            ActualPixelsButton.Content = "1:1";
            RasterNoteText.Visibility = hasResamplingNote ? Visibility.Visible : Visibility.Collapsed;
            RasterNoteText.Text = hasResamplingNote
                ? string.Format(TELVIBEX.Resources.Localization.Tr.T("PhotoPreview_RasterNote"), data.RasterWidth, data.RasterHeight)
                : string.Empty;

            // Every bind returns the view to fit mode.
            ShowFitMode();
        }

        private void OnFitClick(object sender, RoutedEventArgs e)
        {
            ShowFitMode();
        }

        /// <summary>
        /// Hides the fitted image and shows the scroller; the buttons are toggled so that only the
        /// inactive mode can be chosen.
        /// </summary>
        private void OnActualPixelsClick(object sender, RoutedEventArgs e)
        {
            PointGridImage.Visibility = Visibility.Collapsed;
            ActualPixelsScroller.Visibility = Visibility.Visible;
            FitButton.IsEnabled = true;
            ActualPixelsButton.IsEnabled = false;
        }

        /// <summary>
        /// Opposite of OnActualPixelsClick, with the buttons toggled the other way.
        /// </summary>
        private void ShowFitMode()
        {
            ActualPixelsScroller.Visibility = Visibility.Collapsed;
            PointGridImage.Visibility = Visibility.Visible;
            FitButton.IsEnabled = false;
            ActualPixelsButton.IsEnabled = true;
        }

        /// <summary>
        /// Rejects NaN, both infinities, zero and negative values.
        /// </summary>
        private static bool IsFinitePositive(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
