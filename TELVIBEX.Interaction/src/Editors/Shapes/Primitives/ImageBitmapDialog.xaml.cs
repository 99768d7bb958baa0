/*
 * Lets the user toggle mirroring, inverting, grayscale and brightening on an ImageGeneratedShape
 * while a preview image stays in step. Each checkbox change is written straight onto the shape,
 * and a short dispatcher timer then reloads the preview from the shape's EffectiveTexturePath. The
 * shape's starting values are saved in the constructor. OnClosed writes them back unless the
 * dialog was confirmed, so the live edits only stick when OK is pressed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    /// <summary>
    /// 图像位图对话框：镜像 / 反色 / 灰度 / 提亮。
    /// 所有控件变化实时刷新预览位图；点「确定」保存修改，点「取消」还原开对话框时的状态。
    /// </summary>
    public partial class ImageBitmapDialog : Window
    {
        private readonly ImageGeneratedShape _Shape;
        private readonly DispatcherTimer _PreviewTimer;
        /// <summary>
        /// Stays false until the constructor has loaded the checkboxes, so change events raised by
        /// those assignments do not write onto the shape; it is set false again on close.
        /// </summary>
        private bool _AcceptInput;

        // 备份用于「取消」还原
        private readonly bool _OrigMirrorX;
        private readonly bool _OrigMirrorY;
        private readonly bool _OrigInvert;
        private readonly bool _OrigGrayscale;
        private readonly bool _OrigBrighten;

        public ImageBitmapDialog(ImageGeneratedShape shape)
        {
            _Shape = shape ?? throw new ArgumentNullException(nameof(shape));
            _OrigMirrorX = shape.MirrorX;
            _OrigMirrorY = shape.MirrorY;
            _OrigInvert = shape.Invert;
            _OrigGrayscale = shape.UseGrayscale;
            _OrigBrighten = shape.Brighten;

            InitializeComponent();

            // 加载当前状态到 UI
            ChkMirrorX.IsChecked = _OrigMirrorX;
            ChkMirrorY.IsChecked = _OrigMirrorY;
            ChkInvert.IsChecked = _OrigInvert;
            ChkGrayscale.IsChecked = _OrigGrayscale;
            ChkBrighten.IsChecked = _OrigBrighten;

            // 实时预览定时器（防抖）
            _PreviewTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(16),
            };
            // The timer debounces: a burst of changes within 16 ms starts it once and yields a
            // single refresh.
            _PreviewTimer.Tick += _OnPreviewTick;

            _AcceptInput = true;
            // Draws the first preview directly, without waiting for a timer tick.
            _RefreshPreview();
        }

        // ====== 事件处理 ======

        private void OnAnyChanged(object sender, RoutedEventArgs e)
        {
            if (!_AcceptInput)
                return;

            // All five flags are copied on every change, not just the one from the control that
            // raised the event.
            _Shape.MirrorX = ChkMirrorX.IsChecked == true;
            _Shape.MirrorY = ChkMirrorY.IsChecked == true;
            _Shape.Invert = ChkInvert.IsChecked == true;
            _Shape.UseGrayscale = ChkGrayscale.IsChecked == true;
            _Shape.Brighten = ChkBrighten.IsChecked == true;

            // Restarting a running timer would keep delaying the refresh, so only a stopped timer
            // is started.
            if (!_PreviewTimer.IsEnabled)
            {
                _PreviewTimer.Start();
            }
        }

        private void _OnPreviewTick(object? sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per burst instead of repeating every 16 ms.
            _PreviewTimer.Stop();
            if (_AcceptInput)
            {
                _RefreshPreview();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _AcceptInput = false;
            // Stopping and unhooking the timer keeps a pending tick from touching the preview
            // after the window is closed.
            _PreviewTimer.Stop();
            _PreviewTimer.Tick -= _OnPreviewTick;
            // Any close that was not confirmed writes back the values captured in the constructor.
            if (DialogResult != true)
            {
                _Shape.MirrorX = _OrigMirrorX;
                _Shape.MirrorY = _OrigMirrorY;
                _Shape.Invert = _OrigInvert;
                _Shape.UseGrayscale = _OrigGrayscale;
                _Shape.Brighten = _OrigBrighten;
            }
            base.OnClosed(e);
        }

        // ====== 预览 ======

        private void _RefreshPreview()
        {
            var path = _Shape.EffectiveTexturePath;
            // A missing or nonexistent file clears the preview instead of throwing.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                PreviewImage.Source = null;
                return;
            }

            try
            {
                // 关键：BitmapImage 必须把整个 PNG 字节拷进内存（MemoryStream） + BitmapCacheOnLoad
                using var ms = new MemoryStream(File.ReadAllBytes(path));
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap stays valid after
                // the MemoryStream is disposed and the file itself is never held open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // Freezing makes the bitmap immutable before it is set as the Image source.
                bmp.Freeze();
                PreviewImage.Source = bmp;
            }
            catch
            {
                // Any read or decode error blanks the preview, and the dialog stays usable.
                PreviewImage.Source = null;
            }
        }

        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting true before Close keeps OnClosed from restoring the saved values.
            DialogResult = true;
            Close();
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            // OnClosed writes back the values captured in the constructor.
            DialogResult = false;
            Close();
        }
    }
}
