/*
 * Converts a raster image into vector curve paths sized in millimetres, as either closed outlines
 * or skeleton centerlines. An image is decoded with alpha and bit depth kept, reduced to 8-bit BGR
 * (flattening transparency, mirroring, brightening) and passed through ImageProcessor.Execute. It
 * is then grayscaled, optionally upscaled and blurred, and thresholded into a foreground mask
 * whose polarity is chosen automatically. After small blobs are removed and a complexity check
 * passes, the mask is traced either as a contour hierarchy or as a thinned skeleton. Every traced
 * point is mapped back to source pixels, flipped so Y grows upward, scaled to millimetres and
 * fitted by RasterCurveFitter, within fixed budgets on edges, contour points, candidates, paths
 * and segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using OpenCvSharp;
using Mat = OpenCvSharp.Mat;
using OpenCvSharp.XImgProc;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 将导入图片转换为可编辑向量路径。
/// </summary>
public static partial class ImageVectorTracer
{
    /// <summary>
    /// Horizontal plus vertical 0/non-0 changes allowed in the mask before tracing is refused as
    /// too complex.
    /// </summary>
    private const long MaxBinaryEdgeTransitions = 1_000_000;
    /// <summary>
    /// Contours that survive the area and full-frame filters, counted before fitting.
    /// </summary>
    private const int MaxCandidateContours = 4096;
    /// <summary>
    /// Sum of unapproximated contour points over all contours, checked before any fitting starts.
    /// </summary>
    private const long MaxRawContourPoints = 1_000_000;
    /// <summary>
    /// Output budgets enforced per fitted path by _AddFittedPathWithinBudget; exceeding either
    /// throws rather than truncating.
    /// </summary>
    private const int MaxOutputPaths = 4096;
    private const int MaxOutputSegments = 8192;

    public static ImageVectorTraceResult TraceFile(
        string filePath,
        double physicalWidthMm,
        double physicalHeightMm,
        ImageProcessParams processing,
        ImageVectorTraceOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the file system is touched and again after decoding,
        // which can be slow for large images.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException("Image file not found.", filePath);
        }

        // Unchanged keeps the alpha channel and 16-bit depth, so PrepareSourceForVectorTrace can
        // flatten transparency and rescale depth itself.
        using var source = Cv2.ImRead(filePath, ImreadModes.Unchanged);
        if (source.Empty())
        {
            throw new InvalidDataException("Image file could not be decoded: " + filePath);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return Trace(source, physicalWidthMm, physicalHeightMm, processing, options, cancellationToken);
    }

    public static ImageVectorTraceResult Trace(
        Mat source,
        double physicalWidthMm,
        double physicalHeightMm,
        ImageProcessParams processing,
        ImageVectorTraceOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (source == null || source.Empty()) throw new ArgumentException("Source image is empty.", nameof(source));
        // Only the magnitude of the physical size is used later, so a negative size is accepted;
        // zero, near-zero below 0.001 mm, NaN and infinity are rejected.
        if (!double.IsFinite(physicalWidthMm) || Math.Abs(physicalWidthMm) < 0.001) throw new ArgumentOutOfRangeException(nameof(physicalWidthMm));
        if (!double.IsFinite(physicalHeightMm) || Math.Abs(physicalHeightMm) < 0.001) throw new ArgumentOutOfRangeException(nameof(physicalHeightMm));

        var normalized = (options ?? new ImageVectorTraceOptions()).Normalized();
        var safeParams = processing ?? new ImageProcessParams();
        int sourceWidth = source.Width;
        int sourceHeight = source.Height;
        // The scale is chosen from the original size before any processing, so output coordinates
        // can always be divided back to source pixels.
        int workingScale = _SelectWorkingScale(sourceWidth, sourceHeight, normalized);
        using var primitiveSource = PrepareSourceForVectorTrace(source, normalized);
        cancellationToken.ThrowIfCancellationRequested();
        // The prepared Mat is disposed at scope end; ImageProcessor.Execute must return a separate
        // Mat, which is disposed separately.
        using var processed = ImageProcessor.Execute(primitiveSource, safeParams);
        cancellationToken.ThrowIfCancellationRequested();

        using var gray = new Mat();
        // The processor output may have 1, 3 or 4 channels; anything other than 1 or 4 is treated
        // as BGR.
        if (processed.Channels() == 1) processed.CopyTo(gray);
        else if (processed.Channels() == 4) Cv2.CvtColor(processed, gray, ColorConversionCodes.BGRA2GRAY);
        else Cv2.CvtColor(processed, gray, ColorConversionCodes.BGR2GRAY);

        using var working = new Mat();
        if (workingScale > 1)
        {
            // Cubic interpolation upsampling gives the threshold sub-pixel-like edges, so traced
            // contours are less stair-stepped after dividing by the scale.
            Cv2.Resize(gray, working, new Size(sourceWidth * workingScale, sourceHeight * workingScale), interpolation: InterpolationFlags.Cubic);
        }
        else
        {
            gray.CopyTo(working);
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var smoothed = new Mat();
        // Upscaled images are always blurred, even with NoiseRemoval 0, to soften interpolation
        // ringing. Sigma runs from 0.45 at NoiseRemoval 0 to 1.0 at 100, with a fixed 3x3 kernel.
        if (normalized.NoiseRemoval > 0 || workingScale > 1)
        {
            double sigma = 0.45 + normalized.NoiseRemoval / 100.0 * 0.55;
            Cv2.GaussianBlur(working, smoothed, new Size(3, 3), sigma, 0, BorderTypes.Reflect101);
        }
        else
        {
            working.CopyTo(smoothed);
        }

        cancellationToken.ThrowIfCancellationRequested();
        using var mask = _BuildForegroundMask(smoothed, normalized);
        cancellationToken.ThrowIfCancellationRequested();
        if (mask.Empty())
        {
            // An empty mask yields an Outline result with no paths and zero pixel counts,
            // regardless of the requested mode.
            return new ImageVectorTraceResult(new List<CurvePath>(), ImageVectorTraceMode.Outline, sourceWidth, sourceHeight, workingScale, 0, 0);
        }

        // Area is in working pixels, so it grows with the square of the scale. Example: scale 2,
        // NoiseRemoval 0 gives round(4*0.5)=2; NoiseRemoval 36 gives round(4*2.5)=10.
        int minimumComponentArea = Math.Max(2, (int)Math.Round(workingScale * workingScale * (0.5 + normalized.NoiseRemoval / 18.0)));
        _RemoveSmallForegroundComponents(mask, minimumComponentArea);
        // The complexity check runs after blob removal so speckle that is about to be discarded
        // does not count toward the limit.
        _ThrowIfBinaryMaskTooComplex(mask, cancellationToken);
        int foregroundPixels = Cv2.CountNonZero(mask);
        var mode = _SelectMode(normalized);
        // Millimetres per source pixel; the working scale is removed from points before these
        // factors are applied.
        double pixelToMmX = Math.Abs(physicalWidthMm) / sourceWidth;
        double pixelToMmY = Math.Abs(physicalHeightMm) / sourceHeight;
        // Higher Detail lowers the tolerance and higher Smoothing raises it. Example: Detail 100,
        // Smoothing 0 gives 0.20; Detail 50, Smoothing 50 gives 0.2+0.6+0.3=1.1, so with 0.1 mm
        // per pixel the fitter receives 0.11 mm.
        double fitToleranceMm = 0.20 + (100 - normalized.Detail) * 0.012 + normalized.Smoothing * 0.006;
        double cleanupToleranceMm = Math.Max(pixelToMmX, pixelToMmY) * fitToleranceMm;

        if (mode == ImageVectorTraceMode.Centerline)
        {
            using var skeleton = new Mat();
            // Guo-Hall thinning reduces each stroke to a one-pixel-wide skeleton, which is then
            // pruned and walked into polylines.
            CvXImgProc.Thinning(mask, skeleton, ThinningTypes.GUOHALL);
            // Spur length is in working pixels. Example: scale 2, NoiseRemoval 0 gives 1;
            // NoiseRemoval 30 gives round(2*2)=4.
            int prunePixels = Math.Max(1, (int)Math.Round(workingScale * (0.5 + normalized.NoiseRemoval / 30.0)));
            _PruneShortSpurs(skeleton, prunePixels);
            cancellationToken.ThrowIfCancellationRequested();
            int skeletonPixels = Cv2.CountNonZero(skeleton);
            var centerlinePaths = _BuildCenterlinePaths(skeleton, sourceHeight, workingScale, pixelToMmX, pixelToMmY, cleanupToleranceMm, normalized, cancellationToken);
            return new ImageVectorTraceResult(centerlinePaths, mode, sourceWidth, sourceHeight, workingScale, foregroundPixels, skeletonPixels);
        }

        var outlinePaths = _BuildOutlinePaths(mask, sourceHeight, workingScale, pixelToMmX, pixelToMmY, cleanupToleranceMm, normalized, cancellationToken);
        return new ImageVectorTraceResult(outlinePaths, mode, sourceWidth, sourceHeight, workingScale, foregroundPixels, 0);
    }

    private static ImageVectorTraceMode _SelectMode(ImageVectorTraceOptions options)
    {
        // Auto currently resolves to Outline; any explicit mode is returned unchanged.
        if (options.Mode != ImageVectorTraceMode.Auto) return options.Mode;
        return ImageVectorTraceMode.Outline;
    }

    private static int _SelectWorkingScale(int width, int height, ImageVectorTraceOptions options)
    {
        if (!options.UpscaleSmallImages) return 1;
        // Images whose short side is under 96 pixels start at 4x, others at 2x; the loop halves
        // the scale until the pixel budget fits. Example: 80x60 at 4x is 76,800 pixels; if
        // MaxWorkingPixels were 50,000 it drops to 2x (19,200).
        int scale = Math.Min(width, height) < 96 ? 4 : 2;
        while (scale > 1 && (long)width * height * scale * scale > options.MaxWorkingPixels) scale /= 2;
        return Math.Max(1, scale);
    }

    private static void _ThrowIfBinaryMaskTooComplex(Mat? mask, CancellationToken cancellationToken)
    {
        if (mask == null || mask.Empty()) return;
        int width = mask.Width;
        // Two reusable row buffers are swapped after each row, so previous always holds the row
        // above without reallocating.
        byte[] previous = new byte[width];
        byte[] current = new byte[width];
        long transitions = 0;
        for (int y = 0; y < mask.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Copies width bytes per row, relying on the mask being single-channel 8-bit.
            System.Runtime.InteropServices.Marshal.Copy(mask.Ptr(y), current, 0, width);
            // Counts changes between horizontally adjacent pixels in the current row, comparing
            // only zero versus non-zero.
            for (int x = 1; x < width; x++)
            {
                if ((current[x] == 0) != (current[x - 1] == 0) && ++transitions > MaxBinaryEdgeTransitions)
                {
                    throw new InvalidOperationException("Image vector trace is too complex: binary edge transitions exceed 1,000,000.");
                }
            }
            // Vertical changes need a row above, so the first row contributes only horizontal
            // transitions.
            if (y > 0)
            {
                for (int x = 0; x < width; x++)
                {
                    if ((current[x] == 0) != (previous[x] == 0) && ++transitions > MaxBinaryEdgeTransitions)
                    {
                        throw new InvalidOperationException("Image vector trace is too complex: binary edge transitions exceed 1,000,000.");
                    }
                }
            }
            (previous, current) = (current, previous);
        }
    }

    private static void _AddFittedPathWithinBudget(
        List<CurvePath> paths,
        CurvePath? path,
        ref int totalSegments)
    {
        // Null or segment-less fit results are dropped silently and do not consume budget.
        if (path?.Segments == null || path.Segments.Count == 0) return;
        if (paths.Count >= MaxOutputPaths)
            throw new InvalidOperationException("Image vector trace is too complex: output paths exceed 4,096.");
        // Comparing against the remaining budget instead of adding avoids overflow. Example: 8,000
        // segments used, a 200-segment path exceeds the 192 left and throws.
        if (path.Segments.Count > MaxOutputSegments - totalSegments)
            throw new InvalidOperationException("Image vector trace is too complex: output segments exceed 8,192.");

        paths.Add(path);
        totalSegments += path.Segments.Count;
    }

    internal static Mat PrepareSourceForVectorTrace(
        Mat source,
        ImageVectorTraceOptions? options = null)
    {
        if (source == null || source.Empty()) throw new ArgumentException("Source image is empty.", nameof(source));
        // ElemSize1 is bytes per channel, so only 8-bit and 16-bit channels are accepted; float
        // and 32-bit images throw.
        long elementDepth = source.ElemSize1();
        if (elementDepth != 1 && elementDepth != 2)
        {
            throw new NotSupportedException($"Unsupported vector trace image channel depth: {elementDepth * 8} bit.");
        }

        int channels = source.Channels();
        Mat bgr;
        // Four-channel images are treated as BGRA and two-channel images as gray plus alpha; both
        // are flattened by alpha before tracing.
        if (channels == 4 || channels == 2)
        {
            Mat? bgraOwned = null;
            try
            {
                Mat bgra;
                if (channels == 4)
                {
                    bgra = source;
                }
                else
                {
                    using var gray = new Mat();
                    using var alpha = new Mat();
                    Cv2.ExtractChannel(source, gray, 0);
                    Cv2.ExtractChannel(source, alpha, 1);
                    bgraOwned = new Mat();
                    // The gray channel is repeated into B, G and R so the two-channel case can
                    // share the BGRA flattening path.
                    Cv2.Merge(new[] { gray, gray, gray, alpha }, bgraOwned);
                    bgra = bgraOwned;
                }

                using var composited = _FlattenBgraForVectorTrace(bgra);
                // The flattened result is cloned because composited is disposed when the using
                // scope ends.
                bgr = composited.Clone();
            }
            finally
            {
                // Only the expanded Mat was created here; in the four-channel case bgra is the
                // caller's source and must not be disposed.
                if (channels == 2) bgraOwned?.Dispose();
            }
        }
        else if (channels == 3)
        {
            // Cloned so the returned Mat never aliases the caller's image, since later flips and
            // brightening modify it in place.
            bgr = source.Clone();
        }
        else if (channels == 1)
        {
            bgr = new Mat();
            Cv2.CvtColor(source, bgr, ColorConversionCodes.GRAY2BGR);
        }
        else
        {
            // Other channel counts keep only channel 0 as a gray image.
            using var firstChannel = new Mat();
            Cv2.ExtractChannel(source, firstChannel, 0);
            bgr = new Mat();
            Cv2.CvtColor(firstChannel, bgr, ColorConversionCodes.GRAY2BGR);
        }

        Mat primitive;
        if (elementDepth == 1)
        {
            primitive = bgr;
        }
        else
        {
            // The 16-bit BGR intermediate is disposed once its 8-bit conversion exists; in the
            // 8-bit case bgr itself becomes the returned Mat.
            using (bgr)
            {
                primitive = new Mat();
                // 16 位图像在向量化前转换回图像管线统一使用的 8 位图级。
                bgr.ConvertTo(primitive, MatType.CV_8UC3, 255.0 / 65535.0);
            }
        }

        try
        {
            var normalized = (options ?? new ImageVectorTraceOptions()).Normalized();
            // 镜像在位图阶段完成，后续轮廓与骨架分析沿用翻转后的方向。
            if (normalized.MirrorX && normalized.MirrorY) Cv2.Flip(primitive, primitive, FlipMode.XY);
            else if (normalized.MirrorX) Cv2.Flip(primitive, primitive, FlipMode.X);
            else if (normalized.MirrorY) Cv2.Flip(primitive, primitive, FlipMode.Y);
            // Linear gain 1.15 plus offset 18 on 8-bit data, saturating at 255. Example: 100
            // becomes 133, and 210 clamps to 255.
            if (normalized.Brighten) primitive.ConvertTo(primitive, -1, 1.15, 18);
            // The caller owns the returned Mat and must dispose it.
            return primitive;
        }
        catch
        {
            // On failure the Mat is released here before rethrowing, since the caller never
            // receives it.
            primitive.Dispose();
            throw;
        }
    }

    /// <summary>
    /// 将 BGRA 图像按 alpha 压平到白色背景；若不透明区域几乎全为浅色，
    /// 则直接以 alpha 形状作为深色前景。
    /// </summary>
    private static Mat _FlattenBgraForVectorTrace(Mat bgra)
    {
        // Thresholds are scaled to the channel range. Example: for 16-bit, 8 becomes 2056 and 248
        // becomes 63736.
        double channelMax = bgra.ElemSize1() == 2 ? 65535.0 : 255.0;
        double darkThreshold = Math.Round(8.0 * channelMax / 255.0);
        double lightThreshold = Math.Round(248.0 * channelMax / 255.0);
        using var straight = new Mat();
        using var alpha = new Mat();
        Cv2.CvtColor(bgra, straight, ColorConversionCodes.BGRA2BGR);
        Cv2.ExtractChannel(bgra, alpha, 3);

        using var opaque = new Mat();
        // Pixels with alpha at or above the dark threshold count as opaque.
        Cv2.Compare(alpha, Scalar.All(darkThreshold), opaque, CmpTypes.GE);
        int opaqueCount = Cv2.CountNonZero(opaque);
        using var hasTransparency = new Mat();
        Cv2.Compare(alpha, Scalar.All(darkThreshold), hasTransparency, CmpTypes.LE);
        bool hasExistingTransparency = Cv2.CountNonZero(hasTransparency) > 0;
        bool hasLightMaterial = false;
        // The light-material test runs only when the image has both transparent and opaque pixels.
        if (hasExistingTransparency && opaqueCount > 0)
        {
            using var darkInk = new Mat();
            using var lightMask = new Mat();
            using var inkWithoutMaterial = new Mat();
            // Despite its name, this mask marks pixels whose three channels are all at or above
            // the light threshold.
            Cv2.InRange(
                straight,
                new Scalar(lightThreshold, lightThreshold, lightThreshold),
                new Scalar(channelMax, channelMax, channelMax),
                darkInk);
            // The complement holds non-light pixels; intersecting it with opaque leaves visible
            // content that is not near-white.
            Cv2.BitwiseNot(darkInk, lightMask);
            Cv2.BitwiseAnd(lightMask, opaque, inkWithoutMaterial);
            int inkWithoutMaterialCount = Cv2.CountNonZero(inkWithoutMaterial);
            // Allows one non-light opaque pixel per thousand opaque pixels. Example: 50,000 opaque
            // pixels tolerate up to 50.
            int darkMaterialCeilingCount = opaqueCount / 1000;
            hasLightMaterial = inkWithoutMaterialCount <= darkMaterialCeilingCount;
        }

        using var inverseAlpha = new Mat();
        Cv2.BitwiseNot(alpha, inverseAlpha);
        var background = new Mat();
        // With no opaque pixels, or light content on transparency, the inverted alpha is returned,
        // so opaque areas become dark foreground on a white background.
        if (opaqueCount == 0 || hasLightMaterial)
        {
            Cv2.CvtColor(inverseAlpha, background, ColorConversionCodes.GRAY2BGR);
            return background;
        }

        using var grayAlpha = new Mat();
        using var grayBackground = new Mat();
        using var foregroundWeight = new Mat();
        Cv2.CvtColor(alpha, grayAlpha, ColorConversionCodes.GRAY2BGR);
        Cv2.CvtColor(inverseAlpha, grayBackground, ColorConversionCodes.GRAY2BGR);
        // V_out = V_src * A/255 + 255 * (255 - A) / 255；三个通道共享 alpha 权重。
        Cv2.Multiply(straight, grayAlpha, foregroundWeight, 1.0 / channelMax);
        Cv2.Add(foregroundWeight, grayBackground, background);
        // The caller owns the returned Mat.
        return background;
    }

    private static Mat _BuildForegroundMask(Mat gray, ImageVectorTraceOptions options)
    {
        using var binary = new Mat();
        // Adaptive thresholding needs at least 3x3 pixels; smaller images fall through to Otsu
        // even when Adaptive was requested.
        if (options.ThresholdMethod == ThresholdMethod.Adaptive && gray.Width >= 3 && gray.Height >= 3)
        {
            int shortSide = Math.Min(gray.Width, gray.Height);
            // The block size must be odd and no larger than the image, so an even short side is
            // reduced by one and the requested size is forced odd with a minimum of 3.
            if ((shortSide & 1) == 0) shortSide--;
            int blockSize = Math.Max(3, options.AdaptiveBlockSize | 1);
            blockSize = Math.Min(blockSize, shortSide);
            // All three threshold branches use BinaryInv, so dark pixels start as candidate
            // foreground.
            Cv2.AdaptiveThreshold(gray, binary, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, blockSize, options.AdaptiveC);
        }
        else if (options.ThresholdMethod == ThresholdMethod.Fixed)
        {
            Cv2.Threshold(gray, binary, options.Threshold, 255, ThresholdTypes.BinaryInv);
        }
        else
        {
            Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
        }

        using var invertedCandidate = new Mat();
        Cv2.BitwiseNot(binary, invertedCandidate);
        int nonZero = Cv2.CountNonZero(binary);
        int invertedNonZero = Cv2.CountNonZero(invertedCandidate);
        long pixelArea = (long)gray.Width * gray.Height;
        // When the two polarities differ by at least 10% of the area, the sparser one is taken as
        // foreground. Example: 100x100 image with 3,000 versus 7,000 pixels picks the 3,000 side.
        if (Math.Abs((long)nonZero - invertedNonZero) >= pixelArea * 0.1)
            return nonZero <= invertedNonZero ? binary.Clone() : invertedCandidate.Clone();

        // For near-balanced masks, the polarity with fewer border pixels is taken as foreground,
        // since background usually touches the frame.
        int borderNonZero = _CountForegroundOnBorder(binary);
        int invertedBorderNonZero = _CountForegroundOnBorder(invertedCandidate);
        if (borderNonZero != invertedBorderNonZero)
            return borderNonZero < invertedBorderNonZero ? binary.Clone() : invertedCandidate.Clone();
        // Ties on both tests fall back to the sparser polarity. Clones let the returned mask
        // outlive the local Mats.
        return nonZero <= invertedNonZero ? binary.Clone() : invertedCandidate.Clone();
    }

    private static int _CountForegroundOnBorder(Mat mask)
    {
        int count;
        // Corner pixels lie on both a row and a column, so they are counted twice; only the
        // comparison between polarities matters.
        using (var firstRow = mask.Row(0)) count = Cv2.CountNonZero(firstRow);
        if (mask.Height > 1)
        {
            using var lastRow = mask.Row(mask.Height - 1);
            count += Cv2.CountNonZero(lastRow);
        }
        using var firstColumn = mask.Col(0);
        count += Cv2.CountNonZero(firstColumn);
        if (mask.Width > 1)
        {
            using var lastColumn = mask.Col(mask.Width - 1);
            count += Cv2.CountNonZero(lastColumn);
        }
        return count;
    }

    private static void _RemoveSmallForegroundComponents(Mat mask, int minArea)
    {
        // A minimum area of 1 or less could remove nothing, so labelling is skipped.
        if (minArea <= 1 || mask.Empty()) return;
        using var labels = new Mat();
        using var stats = new Mat();
        using var centroids = new Mat();
        int count = Cv2.ConnectedComponentsWithStats(mask, labels, stats, centroids, PixelConnectivity.Connectivity8, MatType.CV_32S);
        // Label 0 is the background; a count of 1 means no foreground components.
        if (count <= 1) return;

        var keep = new bool[count];
        bool removesAny = false;
        for (int i = 1; i < count; i++)
        {
            // Column 4 of the stats matrix is the component area in pixels under 8-connectivity.
            int area = stats.At<int>(i, 4);
            keep[i] = area >= minArea;
            removesAny |= !keep[i];
        }
        // If every component is kept, the mask is left untouched and the per-pixel rewrite is
        // skipped.
        if (!removesAny) return;

        var labelRow = new int[mask.Width];
        var maskRow = new byte[mask.Width];
        for (int y = 0; y < mask.Height; y++)
        {
            // Labels are 32-bit integers, so each row is copied as Width ints while mask rows are
            // Width bytes.
            System.Runtime.InteropServices.Marshal.Copy(labels.Ptr(y), labelRow, 0, labelRow.Length);
            System.Runtime.InteropServices.Marshal.Copy(mask.Ptr(y), maskRow, 0, maskRow.Length);
            for (int x = 0; x < mask.Width; x++)
            {
                int label = labelRow[x];
                if (label > 0 && !keep[label]) maskRow[x] = 0;
            }
            // Modified rows are written back in place, so the caller's mask is changed directly.
            System.Runtime.InteropServices.Marshal.Copy(maskRow, 0, mask.Ptr(y), maskRow.Length);
        }
    }

    /// <summary>
    /// A polyline in working-pixel coordinates using pixel centres, marked closed when the walk
    /// returned to its start.
    /// </summary>
    private sealed class RasterPath
    {
        internal bool IsClosed { get; set; }
        internal List<Point2d> Points { get; } = new();
    }

    private static List<CurvePath> _BuildCenterlinePaths(
        Mat skeleton,
        int sourceHeight,
        int workingScale,
        double pixelToMmX,
        double pixelToMmY,
        double fitToleranceMm,
        ImageVectorTraceOptions options,
        CancellationToken cancellationToken)
    {
        var skeletonPaths = _TraceSkeleton(skeleton, cancellationToken);
        var paths = new List<CurvePath>(skeletonPaths.Count);
        int totalSegments = 0;
        // Length is in working pixels, so short skeleton fragments below scale times (1 +
        // NoiseRemoval/20) are discarded before fitting.
        double minimumLength = workingScale * (1.0 + options.NoiseRemoval / 20.0);
        foreach (var skeletonPath in skeletonPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (skeletonPath.Points.Count < 2 || _PolylineLength(skeletonPath.Points) < minimumLength) continue;
            var points = new List<Pnt2d>(skeletonPath.Points.Count);
            foreach (var p in skeletonPath.Points)
            {
                double imageX = p.X / workingScale;
                double imageY = p.Y / workingScale;
                // Dividing by the working scale returns to source pixels; subtracting from
                // sourceHeight flips Y so the millimetre frame grows upward.
                points.Add(new Pnt2d(imageX * pixelToMmX, (sourceHeight - imageY) * pixelToMmY));
            }
            // Centerlines are fitted with a corner half-width of 0, unlike outlines.
            var path = RasterCurveFitter.Fit(points, skeletonPath.IsClosed, fitToleranceMm, options.Smoothing, options.CornerSmoothing, cancellationToken, 0.0);
            _AddFittedPathWithinBudget(paths, path, ref totalSegments);
        }
        return paths;
    }

    private static List<CurvePath> _BuildOutlinePaths(
        Mat mask,
        int sourceHeight,
        int workingScale,
        double pixelToMmX,
        double pixelToMmY,
        double fitToleranceMm,
        ImageVectorTraceOptions options,
        CancellationToken cancellationToken)
    {
        // Tree retrieval keeps the parent links used to compute nesting depth; ApproxNone keeps
        // every boundary pixel for the fitter.
        Cv2.FindContours(mask, out var contours, out var hierarchy, RetrievalModes.Tree, ContourApproximationModes.ApproxNone);
        var paths = new List<CurvePath>(Math.Min(contours?.Length ?? 0, MaxOutputPaths));
        if (contours == null) return paths;
        long rawPointCount = 0;
        // The raw point budget is checked over all contours before any fitting, polling
        // cancellation every 256 contours.
        for (int checkedCount = 0; checkedCount < contours.Length; checkedCount++)
        {
            if ((checkedCount & 255) == 0) cancellationToken.ThrowIfCancellationRequested();
            var checkedContour = contours[checkedCount];
            rawPointCount += checkedContour?.Length ?? 0;
            if (rawPointCount > MaxRawContourPoints)
            {
                throw new InvalidOperationException("Image vector trace is too complex: raw contour points exceed 1,000,000.");
            }
        }
        // Uses NoiseRemoval/20 rather than the /18 of component removal, in working-pixel area.
        double minimumArea = Math.Max(2.0, workingScale * workingScale * (0.5 + options.NoiseRemoval / 20.0));
        int candidateCount = 0;
        int totalSegments = 0;
        for (int contourIndex = 0; contourIndex < contours.Length; contourIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var contour = contours[contourIndex];
            if (contour == null || contour.Length < 3) continue;
            double area = Math.Abs(Cv2.ContourArea(contour));
            if (area < minimumArea) continue;
            var bounds = Cv2.BoundingRect(contour);
            // A contour whose bounds reach within a pixel or two of every mask edge is treated as
            // the frame itself and skipped.
            if (bounds.X <= 1 && bounds.Y <= 1 && bounds.Width >= mask.Width - 2 && bounds.Height >= mask.Height - 2) continue;
            if (++candidateCount > MaxCandidateContours)
            {
                throw new InvalidOperationException("Image vector trace is too complex: candidate contours exceed 4,096.");
            }

            // Depth counts ancestors in the hierarchy; it stays 0 if the hierarchy is missing or
            // does not match the contour count.
            int depth = 0;
            if (hierarchy != null && hierarchy.Length == contours.Length)
            {
                int parent = hierarchy[contourIndex].Parent;
                while (parent >= 0)
                {
                    depth++;
                    parent = hierarchy[parent].Parent;
                }
            }

            var worldPoints = new List<Pnt2d>(contour.Length);
            foreach (var point in contour)
            {
                double imageX = point.X / (double)workingScale;
                double imageY = point.Y / (double)workingScale;
                worldPoints.Add(new Pnt2d(imageX * pixelToMmX, (sourceHeight - imageY) * pixelToMmY));
            }

            // Even depths (outer boundaries) are made to have positive signed area and odd depths
            // (holes) negative, reversing points as needed, so nesting alternates orientation.
            bool expectedClockwise = depth % 2 == 0;
            bool clockwise = _SignedArea(worldPoints) > 0;
            if (expectedClockwise != clockwise) worldPoints.Reverse();

            // A corner half-width is given only at scale 1 or 2. Example: Smoothing 50 gives
            // 60/130 ≈ 0.46; it reaches the clamp of 1.0 near Smoothing 108.
            double cornerHalfWidth = workingScale <= 2
                ? Math.Clamp(options.Smoothing * 1.2 / 130.0, 0.0, 1.0)
                : 0.0;
            var path = RasterCurveFitter.Fit(worldPoints, true, fitToleranceMm, options.Smoothing, options.CornerSmoothing, cancellationToken, cornerHalfWidth);
            _AddFittedPathWithinBudget(paths, path, ref totalSegments);
        }
        return paths;
    }

    private static RasterPath _WalkSkeletonEdge(
        byte[] pixels,
        byte[] degrees,
        int width,
        int height,
        int start,
        int next,
        HashSet<ulong> visitedEdges,
        bool stopAtNode,
        CancellationToken cancellationToken)
    {
        var raw = new RasterPath();
        raw.Points.Add(_ToPoint(start, width));

        int previous = start;
        int current = next;
        visitedEdges.Add(_EdgeKey(previous, current));
        // The guard caps the walk at twice the pixel count; cancellation is polled every 1024
        // steps.
        int guard = pixels.Length * 2;
        Span<int> neighbors = stackalloc int[8];
        while (guard-- > 0)
        {
            if ((guard & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            // Reaching the start pixel again closes the path without adding the start point twice.
            if (current == start)
            {
                raw.IsClosed = true;
                break;
            }
            raw.Points.Add(_ToPoint(current, width));
            // With stopAtNode, the walk ends at any pixel whose degree is not 2, i.e. an endpoint
            // or junction, after adding it.
            if (stopAtNode && degrees[current] != 2) break;

            int count = _CollectNeighbors(pixels, width, height, current, neighbors);
            int choice = -1;
            for (int i = 0; i < count; i++)
            {
                int neighbor = neighbors[i];
                // The first neighbour that is neither the pixel just left nor reached by an
                // already-visited edge is taken, in the row-major neighbour order.
                if (neighbor == previous || visitedEdges.Contains(_EdgeKey(current, neighbor))) continue;
                choice = neighbor;
                break;
            }
            if (choice < 0) break;
            previous = current;
            current = choice;
            visitedEdges.Add(_EdgeKey(previous, current));
        }

        return raw;
    }

    private static int _CollectNeighbors(byte[] pixels, int width, int height, int index, Span<int> output)
    {
        // Indices are row-major, index = y * width + x.
        int x0 = index % width;
        int y0 = index / width;
        int count = 0;
        for (int dy = -1; dy <= 1; dy++)
        {
            int y = y0 + dy;
            if (y < 0 || y >= height) continue;
            for (int dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                int x = x0 + dx;
                if (x < 0 || x >= width) continue;
                int candidate = y * width + x;
                if (pixels[candidate] == 0) continue;
                // Example: from (5,5), diagonal (6,6) is skipped when (6,5) or (5,6) is set.
                if (dx != 0 && dy != 0)
                {
                    int horizontal = y0 * width + x;
                    int vertical = y * width + x0;
                    // 对角邻点若已可经水平或垂直邻点到达，则跳过，避免拐角处产生多余分支。
                    if (pixels[horizontal] != 0 || pixels[vertical] != 0) continue;
                }
                // At most eight neighbours are written, matching the eight-slot span from the
                // caller.
                output[count++] = candidate;
            }
        }
        return count;
    }

    private static Point2d _ToPoint(int index, int width)
    {
        // Adding 0.5 places the point at the pixel centre rather than its corner.
        return new Point2d((index % width) + 0.5, (index / width) + 0.5);
    }

    private static ulong _EdgeKey(int first, int second)
    {
        // Ordering the pair makes the key independent of direction, so a walk cannot traverse the
        // same edge back the other way.
        uint a = (uint)Math.Min(first, second);
        uint b = (uint)Math.Max(first, second);
        return ((ulong)a << 32) | b;
    }

    private static double _PolylineLength(IReadOnlyList<Point2d> points)
    {
        double total = 0;
        for (int i = 1; i < points.Count; i++)
        {
            double dx = points[i].X - points[i - 1].X;
            double dy = points[i].Y - points[i - 1].Y;
            total += Math.Sqrt(dx * dx + dy * dy);
        }
        return total;
    }

    private static double _SignedArea(IReadOnlyList<Pnt2d> points)
    {
        double area = 0;
        // Shoelace formula with wrap-around from the last point to the first; an empty list gives
        // 0.
        for (int i = 0; i < points.Count; i++)
        {
            var current = points[i];
            var next = points[(i + 1) % points.Count];
            area += current.X * next.Y - next.X * current.Y;
        }
        return area * 0.5;
    }
}
