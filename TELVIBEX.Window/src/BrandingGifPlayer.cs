/*
 * Plays a GIF from disk by decoding each frame with SkiaSharp into one SKBitmap, copying its
 * pixels into a single WriteableBitmap and passing that same surface to the display callback. The
 * constructor decodes and shows frame 0, Start begins a DispatcherTimer only for animated files,
 * and each tick advances one frame and resets the interval to that frame's duration. A decoding
 * error during playback stops the timer and calls the failure callback. Dispose stops the timer
 * and frees the Skia objects.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Decode a GIF with SkiaSharp and paint it into a reusable WPF bitmap.
    /// </summary>
    internal sealed class BrandingGifPlayer : IDisposable
    {
        /// <summary>
        /// Holds a copy of the file bytes that the codec reads from, so it is disposed after the
        /// codec.
        /// </summary>
        private readonly SKData _data;
        private readonly SKCodec _codec;
        private readonly SKBitmap _bitmap;
        private readonly SKCodecFrameInfo[] _frames;
        private readonly WriteableBitmap _surface;
        private readonly DispatcherTimer _timer;
        private readonly Action<BitmapSource> _display;
        private readonly Action? _failed;
        private readonly int _frameCount;
        private int _index;

        internal BrandingGifPlayer(string path, Action<BitmapSource> display, Action? failed)
        {
            BrandingMedia.Validate(path, requireGif: true);
            _display = display;
            _failed = failed;
            try
            {
                _data = SKData.CreateCopy(File.ReadAllBytes(path));
                _codec = SKCodec.Create(_data) ?? throw new InvalidDataException("Invalid GIF.");
                _frames = _codec.FrameInfo;
                // At least 1, so the modulo in AdvanceFrame never divides by zero.
                _frameCount = Math.Max(1, _codec.FrameCount);
                _bitmap = new SKBitmap(new SKImageInfo(_codec.Info.Width, _codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                _surface = new WriteableBitmap(_bitmap.Width, _bitmap.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                _timer = new DispatcherTimer(DispatcherPriority.Render);
                _timer.Tick += Tick;
                DisplayFrame();
            }
            catch
            {
                // Fields assigned before the failure are released; Dispose null-checks because
                // later fields stay unassigned.
                Dispose();
                throw;
            }
        }

        internal void Start() { if (_frameCount > 1) _timer.Start(); }

        internal void AdvanceFrame()
        {
            // Wraps around, e.g. with 3 frames index 2 becomes 0.
            _index = (_index + 1) % _frameCount;
            DisplayFrame();
        }

        private void Tick(object? sender, EventArgs args)
        {
            // Exceptions stay out of the dispatcher loop; playback stops and the failure callback
            // runs.
            try { AdvanceFrame(); }
            catch { _timer.Stop(); _failed?.Invoke(); }
        }

        private void DisplayFrame()
        {
            // Prior frame -1 means the codec composes the requested frame on its own.
            SKCodecResult result = _codec.GetPixels(_bitmap.Info, _bitmap.GetPixels(), _bitmap.RowBytes, new SKCodecOptions(_index, -1));
            if (result != SKCodecResult.Success) throw new InvalidDataException("Invalid GIF frame: " + result);
            // Bgra8888 premultiplied matches Pbgra32, so bytes copy unchanged.
            _surface.WritePixels(new Int32Rect(0, 0, _bitmap.Width, _bitmap.Height), _bitmap.GetPixels(), _bitmap.ByteCount, _bitmap.RowBytes);
            _display(_surface);

            int duration = _index < _frames.Length ? _frames[_index].Duration : 100;
            // A missing or non-positive duration becomes 100 ms, then the value is clamped to
            // 20–10000 ms; e.g. 5 gives 20 and 30000 gives 10000.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(duration <= 0 ? 100 : duration, 20, 10000));
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= Tick;
            }
            _bitmap?.Dispose();
            _codec?.Dispose();
            _data?.Dispose();
        }
    }
}
