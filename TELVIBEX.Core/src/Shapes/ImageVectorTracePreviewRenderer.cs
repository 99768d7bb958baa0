/*
 * Produces preview bitmaps for image tracing. RenderOriginal shows the source after trace
 * preparation and image processing. RenderVector draws traced curve paths on a white canvas. Both
 * size the output from the physical millimetre dimensions, so the preview keeps that aspect ratio.
 * Both finish by copying the OpenCV Mat into a tightly packed BGRA byte array wrapped in a preview
 * frame, and cancellation is checked between the costly steps.
 */
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 不可变图像轨迹化结果
    /// </summary>
    public sealed class ImageVectorTraceResult
    {
        internal ImageVectorTraceResult(
            List<CurvePath> paths,
            ImageVectorTraceMode selectedMode,
            int sourceWidth,
            int sourceHeight,
            int workingScale,
            int foregroundPixelCount,
            int skeletonPixelCount)
        {
            // A null list becomes an empty one, so Paths, SegmentCount and NodeCount can enumerate
            // without null checks on the list itself.
            Paths = paths ?? new List<CurvePath>();
            SelectedMode = selectedMode;
            SourceWidth = sourceWidth;
            SourceHeight = sourceHeight;
            WorkingScale = workingScale;
            ForegroundPixelCount = foregroundPixelCount;
            SkeletonPixelCount = skeletonPixelCount;
        }

        public IReadOnlyList<CurvePath> Paths { get; }

        public ImageVectorTraceMode SelectedMode { get; }

        public int SourceWidth { get; }

        public int SourceHeight { get; }

        public int WorkingScale { get; }

        public int ForegroundPixelCount { get; }

        public int SkeletonPixelCount { get; }

        public int SegmentCount
        {
            get
            {
                var total = 0;
                foreach (var path in Paths)
                    total += path?.Segments?.Count ?? 0;
                return total;
            }
        }

        /// <summary>
        /// A closed path with n segments has n nodes because its last segment ends on the first
        /// node, while an open path has n + 1; for example, an open path of 3 segments counts 4.
        /// Paths with no segments add nothing.
        /// </summary>
        public int NodeCount
        {
            get
            {
                var total = 0;
                foreach (var path in Paths)
                {
                    var count = path?.Segments?.Count ?? 0;
                    if (count == 0)
                        continue;
                    total += path!.IsClosed ? count : count + 1;
                }
                return total;
            }
        }
    }

    /// <summary>
    /// 图像轨迹化预览帧：BGRA 字节数据。
    /// </summary>
    internal sealed class ImageVectorTracePreviewFrame
    {
        internal ImageVectorTracePreviewFrame(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            // Four bytes per pixel with no row padding; checked arithmetic throws
            // OverflowException instead of wrapping on huge sizes.
            Stride = checked(width * 4);
            Pixels = pixels ?? throw new ArgumentNullException(nameof(pixels));
            // The buffer must match exactly; for example, 100 x 50 pixels needs 20,000 bytes.
            if (pixels.Length != checked(Stride * height))
                throw new ArgumentException("Preview pixel buffer has an invalid length.", nameof(pixels));
        }

        internal int Width { get; }

        internal int Height { get; }

        internal int Stride { get; }

        internal byte[] Pixels { get; }
    }

    internal static class ImageVectorTracePreviewRenderer
    {
        internal static ImageVectorTracePreviewFrame RenderOriginal(
            Mat source,
            double physicalWidthMm,
            double physicalHeightMm,
            ImageProcessParams? processing = null,
            ImageVectorTraceOptions? traceOptions = null,
            int maxWidth = 520,
            int maxHeight = 420,
            CancellationToken cancellationToken = default)
        {
            if (source == null || source.Empty())
                throw new ArgumentException("Source image is empty.", nameof(source));

            // Sizing runs first, so invalid physical dimensions throw before any image work
            // starts.
            var size = CalculatePreviewSize(physicalWidthMm, physicalHeightMm, maxWidth, maxHeight);
            cancellationToken.ThrowIfCancellationRequested();

            using var preparedSource = ImageVectorTracer.PrepareSourceForVectorTrace(source, traceOptions);
            cancellationToken.ThrowIfCancellationRequested();
            using var processed = ImageProcessor.Execute(preparedSource, processing ?? new ImageProcessParams());
            cancellationToken.ThrowIfCancellationRequested();
            using var resized = new Mat();
            // Area interpolation is used when shrinking along either axis, and cubic interpolation
            // when the image is enlarged on both.
            var interpolation = size.Width < processed.Width || size.Height < processed.Height
                ? InterpolationFlags.Area
                : InterpolationFlags.Cubic;
            Cv2.Resize(processed, resized, size, 0, 0, interpolation);
            cancellationToken.ThrowIfCancellationRequested();
            return CopyAsBgra(resized);
        }

        /// <summary>
        /// 将 Curve 路径经 <see cref="ManagedCurveTessellator"/> 离散后绘制到预览缓冲。
        /// </summary>
        internal static ImageVectorTracePreviewFrame RenderVector(
            ImageVectorTraceResult result,
            double physicalWidthMm,
            double physicalHeightMm,
            int maxWidth = 520,
            int maxHeight = 420,
            CancellationToken cancellationToken = default)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            var size = CalculatePreviewSize(physicalWidthMm, physicalHeightMm, maxWidth, maxHeight);
            // The canvas is opaque white BGRA, and it is returned unchanged when there are no
            // paths.
            using var canvas = new Mat(size.Height, size.Width, MatType.CV_8UC4, new Scalar(255, 255, 255, 255));
            if (result.Paths.Count == 0)
                return CopyAsBgra(canvas);

            var physicalWidthAbs = Math.Abs(physicalWidthMm);
            var physicalHeightAbs = Math.Abs(physicalHeightMm);
            // The tessellation tolerance is one fifth of the millimetres per pixel on the coarser
            // axis; 100 mm across 500 px gives 0.2 mm/px, so the tolerance is 0.04 mm.
            var pixelTrack = Math.Max(physicalWidthAbs / Math.Max(1, size.Width), physicalHeightAbs / Math.Max(1, size.Height)) * 0.2;
            var totalSegments = 0;
            foreach (var path in result.Paths)
                if (path?.Segments != null)
                    totalSegments += path.Segments.Count;

            // The per-path segment budget uses integer division and is clamped to 16..1024; 10
            // paths with 1,000 segments in total give 249,990 / 1,000 = 249.
            var segmentsPerPathBudget = totalSegments > 0
                ? Math.Clamp((250_000 - Math.Min(result.Paths.Count, 250_000)) / totalSegments, 16, 1024)
                : 16;

            // The tolerance is floored at 1e-6 so a degenerate pixel size never passes zero.
            var polylines = ManagedCurveTessellator.Build(
                result.Paths,
                Math.Max(pixelTrack, 1.0e-6),
                segmentsPerPathBudget,
                false,
                1.0e-7);
            var pixelPolylines = new List<Point[]>(polylines.Count);
            foreach (var polyline in polylines)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null polylines and polylines with a single point are skipped because they cannot
                // form a line.
                if (polyline == null || polyline.Length < 2)
                    continue;

                var point = new Point[polyline.Length];
                for (var index = 0; index < polyline.Length; index++)
                {
                    var sample = polyline[index];
                    // Millimetres map linearly onto 0..size-1. Y is flipped so that physical y = 0
                    // lands on the bottom row, size.Height - 1, and y equal to the full height
                    // lands on row 0. Clamping pins out-of-range samples to the border.
                    var x = (int)Math.Round(sample.X / physicalWidthAbs * (size.Width - 1));
                    var y = (int)Math.Round((physicalHeightAbs - sample.Y) / physicalHeightAbs * (size.Height - 1));
                    point[index] = new Point(Math.Clamp(x, 0, size.Width - 1), Math.Clamp(y, 0, size.Height - 1));
                }
                pixelPolylines.Add(point);
            }

            if (pixelPolylines.Count > 0)
            {
                // Every polyline is drawn open, two pixels thick and anti-aliased, in an opaque
                // dark colour given in BGRA order.
                Cv2.Polylines(
                    canvas,
                    pixelPolylines,
                    false,
                    new Scalar(39, 31, 17, 255),
                    2,
                    LineTypes.AntiAlias);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return CopyAsBgra(canvas);
        }

        /// <summary>
        /// Fits the physical aspect ratio into the clamped box using one uniform scale. For 200 x
        /// 100 mm in a 520 x 420 box, the scale is min(2.6, 4.2) = 2.6, giving 520 x 260. Sizes
        /// below 0.001 mm or non-finite values throw, and each side is at least 1 pixel.
        /// </summary>
        internal static Size CalculatePreviewSize(double physicalWidthMm, double physicalHeightMm, int maxWidth, int maxHeight)
        {
            var widthMm = Math.Abs(physicalWidthMm);
            var heightMm = Math.Abs(physicalHeightMm);
            if (!double.IsFinite(widthMm) || widthMm < 1e-3) throw new ArgumentOutOfRangeException(nameof(physicalWidthMm));
            if (!double.IsFinite(heightMm) || heightMm < 1e-3) throw new ArgumentOutOfRangeException(nameof(physicalHeightMm));
            // Requested limits outside 32..2048 are pulled into that range rather than rejected.
            maxWidth = Math.Clamp(maxWidth, 32, 2048);
            maxHeight = Math.Clamp(maxHeight, 32, 2048);
            var scale = Math.Min(maxWidth / widthMm, maxHeight / heightMm);
            var width = Math.Clamp((int)Math.Round(widthMm * scale), 1, maxWidth);
            var height = Math.Clamp((int)Math.Round(heightMm * scale), 1, maxHeight);
            return new Size(width, height);
        }

        private static ImageVectorTracePreviewFrame CopyAsBgra(Mat source)
        {
            using var converted = new Mat();
            // Grey and BGR inputs gain an opaque alpha channel, four-channel input is copied as
            // is, and any other channel count throws.
            switch (source.Channels())
            {
                case 1:
                    Cv2.CvtColor(source, converted, ColorConversionCodes.GRAY2BGRA);
                    break;
                case 3:
                    Cv2.CvtColor(source, converted, ColorConversionCodes.BGR2BGRA);
                    break;
                case 4:
                    source.CopyTo(converted);
                    break;
                default:
                    throw new InvalidOperationException("Preview source uses an unsupported channel count.");
            }

            var stride = checked(converted.Width * 4);
            var pixels = new byte[checked(stride * converted.Height)];
            for (var row = 0; row < converted.Height; row++)
            {
                // Rows are copied one at a time because a Mat row can be padded beyond width * 4
                // bytes; this packs them back to back to match the frame's Stride.
                Marshal.Copy(converted.Ptr(row), pixels, row * stride, stride);
            }

            return new ImageVectorTracePreviewFrame(converted.Width, converted.Height, pixels);
        }
    }
}
