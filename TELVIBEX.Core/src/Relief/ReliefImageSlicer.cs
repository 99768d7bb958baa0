/*
 * Cuts a grayscale image into depth layers of horizontal laser hatch lines. Layer i of N marks
 * each pixel whose darkness (brightness with InvertGray) is at least (i+0.5)/N, at z =
 * -((i+0.5)/N)*TotalDepthMm, so darker pixels are burned in more layers. SliceImageFileLazy
 * decodes a file and passes pixels to SliceLazy, which yields layers one at a time; Slice and
 * SliceImageFile collect them into lists. Each run of marked pixels in a scanned row becomes one
 * two-point track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using OpenCvSharp;

namespace TELVIBEX.Core.Relief
{
    public sealed class ReliefImageOptions
    {
        public double WidthMm      = 80;
        public double TotalDepthMm = 2.0;
        public int    Layers       = 16;
        public double HatchMm      = 0.05;
        public double MarkSpeed    = 1000;
        public bool   CenterXY     = true;
        public bool   InvertGray;
        /// <summary>
        /// When set, each layer's WorldZMm is this value plus its negative ZMm.
        /// </summary>
        public double? WorldTopZMm;
    }

    /// 把一張灰階圖依「深度層」逐層生成 X 方向來回掃描的填充線
    /// (預設黑=深;第 i 層 z=-((i+0.5)/N)・D)。
    public static class ReliefImageSlicer
    {
        public static List<ReliefLayer> Slice(byte[] gray, int w, int h, ReliefImageOptions o)
            => SliceLazy(gray, w, h, o).ToList();

        public static List<ReliefLayer> SliceImageFile(string imagePath, ReliefImageOptions o)
            => SliceImageFileLazy(imagePath, o).ToList();

        /// <summary>Reads one image as grayscale and yields its depth layers
        /// one at a time.</summary>
        public static IEnumerable<ReliefLayer> SliceImageFileLazy(
            string imagePath,
            ReliefImageOptions o,
            CancellationToken ct = default)
        {
            // As an iterator, this check and the decode run only when enumeration starts, not at
            // the call.
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath)) yield break;
            using var image = Cv2.ImRead(imagePath, ImreadModes.Grayscale);
            if (image.Empty()) yield break;
            int width = image.Width;
            int height = image.Height;
            long pixels = (long)width * height;
            // Images with more than int.MaxValue pixels cannot fit one array and yield nothing.
            var gray = new byte[pixels <= int.MaxValue ? (int)pixels : 0];
            if (gray.Length == 0) yield break;
            System.Runtime.InteropServices.Marshal.Copy(
                image.Data, gray, 0, gray.Length);
            foreach (var layer in SliceLazy(gray, width, height, o, ct))
                yield return layer;
        }

        public static IEnumerable<ReliefLayer> SliceLazy(
            byte[] gray, int w, int h, ReliefImageOptions o,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            if (gray == null || w <= 1 || h <= 1 || gray.Length < (long)w * h) yield break;
            o ??= new ReliefImageOptions();
            double widthMm = Math.Max(0.001, o.WidthMm);
            double heightMm = widthMm * h / w;
            double ox = o.CenterXY ? 0 : widthMm / 2;
            double oy = o.CenterXY ? 0 : heightMm / 2;
            // Rows are stepped so hatch lines lie about HatchMm apart; e.g. 80 mm over 400 pixels
            // is 0.2 mm per row, so HatchMm 0.4 steps 2 rows, and any hatch finer than a pixel
            // rounds to 1.
            int superSampleRows = Math.Max(1, (int)Math.Round(o.HatchMm / (heightMm / h)));
            int layerCount = Math.Max(1, o.Layers);
            // Counts scanned rows across all layers without reset, so the alternating direction
            // carries over between layers.
            int lineIndex = 0;
            int generatedLayer = 0;
            for (int layer = 0; layer < layerCount; layer++)
            {
                // E.g. 16 layers, 2 mm depth: layer 0 has threshold 0.03125 at z = -0.0625 mm; a
                // gray of 128 (darkness about 0.498) is marked only in layers 0–7.
                double threshold = (layer + 0.5) / layerCount;
                double zMm = -threshold * o.TotalDepthMm;
                var generated = new ReliefLayer
                {
                    Index = generatedLayer,
                    ZMm = zMm,
                    WorldZMm = o.WorldTopZMm is { } top ? top + zMm : (double?)null
                };
                for (int row = 0; row < h; row += superSampleRows)
                {
                    ct.ThrowIfCancellationRequested();
                    double y = (0.5 - (double)row / (h - 1)) * heightMm + oy;
                    int runStart = -1;
                    int rowOffset = row * w;
                    for (int column = 0; column < w; column++)
                    {
                        double intensity = gray[rowOffset + column] / 255.0;
                        bool marked = (o.InvertGray ? intensity : 1 - intensity) >= threshold;
                        if (marked && runStart < 0) runStart = column;
                        else if (!marked && runStart >= 0)
                        {
                            // A run ends at the last marked column; a lone marked pixel gives
                            // equal ends and _AddRun drops it.
                            _AddRun(generated,
                                ox + runStart / (double)(w - 1) * widthMm - widthMm / 2,
                                ox + (column - 1) / (double)(w - 1) * widthMm - widthMm / 2,
                                y, o.MarkSpeed, (lineIndex & 1) == 1);
                            runStart = -1;
                        }
                    }
                    if (runStart >= 0)
                    {
                        _AddRun(generated,
                            ox + runStart / (double)(w - 1) * widthMm - widthMm / 2,
                            ox + (w - 1) / (double)(w - 1) * widthMm - widthMm / 2,
                            y, o.MarkSpeed, (lineIndex & 1) == 1);
                    }
                    lineIndex++;
                }
                // Empty layers are skipped and Index counts only yielded layers, so indices stay
                // contiguous.
                if (generated.Tracks.Count <= 0) continue;
                generatedLayer++;
                yield return generated;
            }
        }

        /// 加入一條水平掃描線;rev 時由右往左。
        private static void _AddRun(ReliefLayer L, double x0, double x1, double y, double speed, bool rev)
        {
            if (Math.Abs(x1 - x0) < 1e-9) return;
            double a = rev ? x1 : x0, b = rev ? x0 : x1;
            L.Tracks.Add(new LaserTrack
            {
                IsClosed = false, MarkSpeed = speed,
                Points = new List<Pnt> { new(a, y, 0), new(b, y, 0) }
            });
        }
    }
}
