/*
 * Shows a downscaled preview of an image-generated shape's source file and hosts embedded body and
 * engraving editors for it. Initialize binds the panel, subscribes to the shape's PropertyChanged
 * and starts the first preview load. Later ImagePath changes reload the preview, and width or
 * height changes refresh the embedded body's transform values. Each load replaces a shared
 * cancellation source, so only the newest request can set the preview. The tools combo box opens a
 * modal image editor, and parameters accepted there are written back to the shape.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Auxiliary;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class ImagePropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Owned by the latest UpdateInfoAsync call; replacing or cancelling it makes any earlier
        /// load drop its result.
        /// </summary>
        private CancellationTokenSource _UpdateInfoCts;

        public ImageGeneratedShape ImageGeneratedShape { get; private set; }

        public override void Initialize(BaseObject instance)
        {
            ImageGeneratedShape = instance as ImageGeneratedShape;
            // DataContext is set before InitializeComponent so bindings in the markup resolve
            // against this panel from the first pass.
            DataContext = this;
            InitializeComponent();

            if (ImageGeneratedShape is not null)
            {
                ImageGeneratedShape.PropertyChanged += OnShapePropertyChanged;
                // Fire-and-forget: the load finishes later, and its exceptions are caught inside
                // UpdateInfoAsync.
                _ = UpdateInfoAsync(ImageGeneratedShape.ImagePath);
            }

            if (ImageGeneratedShape?.Body is not null)
            {
                EmbeddedBody?.Initialize(ImageGeneratedShape.Body);
            }

            // Removes a sibling BodyPropertyPanel; here the body is edited through EmbeddedBody
            // instead.
            RemoveSiblingPanelOfType<BodyPropertyPanel>();
            // The engraving editor receives the whole instance, not its Body.
            EmbeddedEngraving?.Initialize(instance);
        }

        public override void Cleanup()
        {
            EmbeddedBody?.Cleanup();
            EmbeddedEngraving?.Cleanup();
            // Unsubscribing keeps later shape changes from reaching a panel that has been cleaned
            // up.
            if (ImageGeneratedShape is not null)
                ImageGeneratedShape.PropertyChanged -= OnShapePropertyChanged;

            // Cancels any preview load still running so it cannot write into ImgPreview after
            // cleanup.
            _UpdateInfoCts?.Cancel();
            _UpdateInfoCts?.Dispose();
            _UpdateInfoCts = null;
        }

        private void OnShapePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ImageGeneratedShape.ImagePath))
            {
                // The reload is queued on the panel's dispatcher so ImgPreview and the
                // cancellation source are touched on the UI thread, whichever thread raised the
                // change.
                _ = Dispatcher.InvokeAsync(() => UpdateInfoAsync(ImageGeneratedShape.ImagePath));
            }
            else if (e.PropertyName == nameof(ImageGeneratedShape.PhysicalWidth) ||
                     e.PropertyName == nameof(ImageGeneratedShape.PhysicalHeight))
            {
                _ = Dispatcher.InvokeAsync(() => EmbeddedBody?.RefreshTransformValues());
            }
        }

        private async Task UpdateInfoAsync(string path)
        {
            // Cancelling first means a slower earlier load sees its token cancelled and returns
            // without setting the preview.
            _UpdateInfoCts?.Cancel();
            _UpdateInfoCts?.Dispose();
            _UpdateInfoCts = new CancellationTokenSource();
            CancellationToken ct = _UpdateInfoCts.Token;

            // A null, empty or missing path clears the preview without reading anything.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ClearInfo();
                return;
            }

            // Clears the old preview while the new file is being decoded.
            ImgPreview.Source = null;

            try
            {
                var (preview, pixelW, pixelH, dpiX, dpiY, format) = await Task.Run(() =>
                {
                    // Stops before opening the file if a newer request has already cancelled this
                    // one.
                    ct.ThrowIfCancellationRequested();
                    // FileShare.ReadWrite lets the file open even while another process holds it
                    // open for writing.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    BitmapDecoder decoder = BitmapDecoder.Create(fs,
                        BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None);

                    // With DelayCreation and no caching, the first frame's size, DPI and format
                    // are read without decoding its pixels.
                    BitmapFrame frame = decoder.Frames[0];

                    // The decoder has advanced the stream, so it is rewound for BitmapImage to
                    // read the file from the start.
                    fs.Position = 0;
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes everything during EndInit, so the stream can be disposed when
                    // the lambda returns.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // Only the width is fixed, so the aspect ratio is kept: a 1280×960 image is
                    // decoded at 320×240.
                    bi.DecodePixelWidth = 320;
                    bi.StreamSource = fs;
                    bi.EndInit();
                    // Frozen so the bitmap, created on a thread-pool thread, can be used on the UI
                    // thread.
                    bi.Freeze();

                    return (
                        (BitmapSource)bi,
                        frame.PixelWidth,
                        frame.PixelHeight,
                        frame.DpiX,
                        frame.DpiY,
                        frame.Format);
                }, ct);

                // A newer call may have cancelled this one during the await; in that case its
                // result is dropped.
                if (ct.IsCancellationRequested)
                    return;

                ImgPreview.Source = preview;
            }
            catch (OperationCanceledException)
            {
                // 忽略
            }
            catch
            {
                // 文件损坏或仍被占用：预览区保持清空
                ClearInfo();
            }
        }

        private void ClearInfo()
        {
            ImgPreview.Source = null;
        }

        /// <summary>
        /// Maps a pixel format to a localized label. 24-bit BGR and RGB share one label, and so do
        /// BGRA and premultiplied BGRA. Any other format is filled into the Image_FmtNativeBits
        /// template with the format and its bits per pixel, for example Cmyk32 with 32.
        /// </summary>
        private string GetFriendlyColorFormat(PixelFormat format)
        {
            if (format == PixelFormats.Gray8)  return Tr.T("Image_FmtGray8");
            if (format == PixelFormats.Gray16) return Tr.T("Image_FmtGray16");
            if (format == PixelFormats.BlackWhite) return Tr.T("Image_FmtBlackWhite");

            if (format == PixelFormats.Bgr24 || format == PixelFormats.Rgb24)
                return Tr.T("Image_FmtRgb24");

            if (format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32)
                return Tr.T("Image_FmtArgb32");

            if (format == PixelFormats.Indexed8) return Tr.T("Image_FmtIndexed8");
            if (format == PixelFormats.Indexed4) return Tr.T("Image_FmtIndexed4");

            return string.Format(Tr.T("Image_FmtNativeBits"), format, format.BitsPerPixel);
        }

        private void CmbTools_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ImageGeneratedShape == null) return;

            // Captured so the deferred call works on the shape selected at the time of the change.
            ImageGeneratedShape imageShape = ImageGeneratedShape;

            // Indexes 1 to 3 select an editor mode; 0 and any other index give null.
            ImageEditorWindow.EditorMode? mode = CmbTools.SelectedIndex switch
            {
                1 => ImageEditorWindow.EditorMode.ColorAdjust,
                2 => ImageEditorWindow.EditorMode.FilterAndEdge,
                3 => ImageEditorWindow.EditorMode.Artistic,
                _ => null
            };

            // 对 index=0（"-- 工具 --"）或未知 index，跳过
            if (mode is null) return;

            // 抛到调度器排队执行，避免同步阻塞 UI 线程导致控件冻结
            _ = Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    OpenEditor(imageShape, mode.Value);
                }
                finally
                {
                    // Setting the index to 0 raises SelectionChanged again, which maps to null and
                    // returns, so the combo box acts as a one-shot menu.
                    CmbTools.SelectedIndex = 0; // 恢复重置
                }
            });
        }

        private void OpenEditor(ImageGeneratedShape imageShape, ImageEditorWindow.EditorMode mode)
        {
            ImageProcessParams currentParams = imageShape.GetParams();
            // The editor starts from the shape's file path and current parameters. Its owner falls
            // back to the application's main window when this panel is not inside a window.
            var editorWindow = new ImageEditorWindow(imageShape.ImagePath, currentParams, mode)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };

            // ShowDialog blocks until the window closes. Only a true result writes FinalParams
            // back, so cancelling or closing leaves the shape unchanged.
            if (editorWindow.ShowDialog() == true)
            {
                imageShape.ApplyParams(editorWindow.FinalParams);
            }
        }
    }
}
