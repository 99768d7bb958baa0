/*
 * Turns a phone photo of a marked dot grid into calibration samples. Load decodes and downsizes
 * the picture and clears old clicks. The user then fills Corners with the four box corners, and
 * Detect fits a perspective map from those corners to millimetres, finds dark blobs, and pairs
 * each target with exactly one blob. The session overloads choose the targets and the expected
 * photo stamp, which must equal the stamp given to Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using TELVIBEX.Core.Laser.Calibration;

namespace SOLROVIA.CalibrationBench;

/// <summary>The exact picture, the four clicked corners in printed order, and the dots found
/// in it. Every input must be present — a missing dot or a corner the other way round throws
/// rather than guessing where the point was.</summary>
internal sealed class PhoneMeasurement
{
    /// <summary>
    /// Longest side of the working bitmap; e.g. a 6000×4000 photo is scaled by 4000/6000 to
    /// 4000×2667, while a 3000×2000 photo is kept as is.
    /// </summary>
    internal const int MaxPixels = 4000;
    internal BitmapSource? Bitmap { get; private set; }
    internal string? SourceHash { get; private set; }
    internal string? MarkRevision { get; private set; }

    internal void Load(string path, string taskStamp)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > 25 * 1024 * 1024)
            throw new InvalidDataException("请选择 25 MB 以内的照片。");
        var data = File.ReadAllBytes(path);
        using var stream = new MemoryStream(data);
        // OnLoad decodes everything now, so the memory stream can be disposed when Load returns;
        // only the first frame is used.
        var decoded = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad).Frames[0];
        // The long cast keeps the pixel product from overflowing int before the 60 million pixel
        // limit is checked.
        if (decoded.PixelWidth * (long)decoded.PixelHeight > 60_000_000)
            throw new InvalidDataException("照片过大，请先缩小副本。");
        var scale = Math.Min(1.0, (double)MaxPixels / Math.Max(decoded.PixelWidth, decoded.PixelHeight));
        BitmapSource frame = scale >= 1 ? decoded
            : new TransformedBitmap(decoded, new ScaleTransform(scale, scale));
        // Bgra32 fixes the byte order Detect reads (blue, green, red, alpha), and freezing the
        // bitmap lets other threads read it.
        Bitmap = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        Bitmap.Freeze();
        // The hash covers the file bytes as read, not the scaled bitmap.
        SourceHash = BenchSession.Hash(data);
        MarkRevision = taskStamp;
        // Old corners and points belong to the previous picture, so they are dropped.
        Corners.Clear();
        Points.Clear();
    }

    /// <summary>
    /// Uses the task's grid targets and PhotoStamp, and only after the measurement grid has been
    /// marked with the phone-grid method.
    /// </summary>
    internal IReadOnlyList<Mm3dGridCalibrationSample> Detect(
        BenchSession session, double referenceWidth, double referenceHeight, int threshold) =>
        session.MeasurementMarked && session.Method == BenchMethod.PhoneGrid
            ? Detect(session.Geometry.Domain.CreateGridTargets(session.Geometry.GridSize),
                session.PhotoStamp, referenceWidth, referenceHeight, threshold)
            : throw new InvalidOperationException("先打本任务的点阵，再拍照。");

    /// <summary>Measures the repeated check pattern, using a target grid derived from the just
    /// exported candidate and checking it against the candidate photo stamp.</summary>
    internal IReadOnlyList<Mm3dGridCalibrationSample> DetectCheck(
        BenchSession session, double referenceWidth, double referenceHeight, int threshold) =>
        session.CandidateMarked && session.Method == BenchMethod.PhoneGrid
            ? Detect(session.CheckTargets(), session.CheckPhotoStamp,
                referenceWidth, referenceHeight, threshold)
            : throw new InvalidOperationException("先用新校正打检查点阵，再拍照。");

    internal IReadOnlyList<Mm3dGridCalibrationSample> Detect(
        IReadOnlyList<Mm3dGridCalibrationSample> targets, string? expectedStamp,
        double referenceWidth, double referenceHeight, int threshold)
    {
        if (Bitmap is null || Corners.Count != 4)
            throw new InvalidOperationException("先导入照片，再按 左上→右上→右下→左下 点方框的四个角。");
        // A photo loaded under another stamp, or a check with no stamp at all, is refused rather
        // than measured.
        if (expectedStamp is null || MarkRevision != expectedStamp)
            throw new InvalidOperationException("这张照片不属于当前打出来的图。参数变了或重新打过，请重拍。");
        bool invalid = !double.IsFinite(referenceWidth) || !double.IsFinite(referenceHeight)
            || referenceWidth <= 0 || referenceHeight <= 0 || threshold is < 20 or > 240;
        if (invalid)
            throw new ArgumentException("方框尺寸或黑点阈值无效。");
        // For each three consecutive corners the turn, in image pixels with y pointing down, must
        // exceed 100 px²: top-left→top-right→bottom-right gives (dx,0)×(0,dy)=dx·dy, so a 10×10
        // box gives exactly 100 and fails.
        for (int i = 0; i < 4; i++)
        {
            var p0 = Corners[i];
            var p1 = Corners[(i + 1) % 4];
            var p2 = Corners[(i + 2) % 4];
            // Adjacent corners must also be in the printed direction (left→right, top→bottom)
            // and not nearly collinear; a reversed or tiny box can still have a positive area.
            if (Vector.CrossProduct(p1 - p0, p2 - p1) <= 100)
                throw new InvalidDataException("四个角的顺序不对，或方框太小。");
        }
        // Millimetre positions of the corners, centred on the box with y up, in the same order as
        // the clicks; e.g. a 40×30 box puts the top-left corner at (-20, 15).
        var target = new[]
        {
            new Point(-referenceWidth / 2, referenceHeight / 2),
            new Point(referenceWidth / 2, referenceHeight / 2),
            new Point(referenceWidth / 2, -referenceHeight / 2),
            new Point(-referenceWidth / 2, -referenceHeight / 2),
        };
        // Each corner adds two equations of the homography, with its last entry fixed to 1:
        // h0·x+h1·y+h2−h6·x·x′−h7·y·x′ = x′, and the same with h3..h5 for y′. Column 8 is the
        // right-hand side.
        var matrix = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = Corners[i].X, y = Corners[i].Y, xt = target[i].X, yt = target[i].Y;
            double[] rowX = { x, y, 1, 0, 0, 0, -xt * x, -xt * y, xt };
            double[] rowY = { 0, 0, 0, x, y, 1, -yt * x, -yt * y, yt };
            for (int c = 0; c < 9; c++)
            {
                matrix[2 * i, c] = rowX[c];
                matrix[2 * i + 1, c] = rowY[c];
            }
        }
        // Gauss-Jordan elimination with partial pivoting; afterwards column 8 holds h0..h7 in row
        // order, which Map reads.
        for (int column = 0; column < 8; column++)
        {
            int best = column;
            for (int row = column + 1; row < 8; row++)
                if (Math.Abs(matrix[row, column]) > Math.Abs(matrix[best, column])) best = row;
            // A near-zero pivot means the four corners do not fix a unique mapping.
            if (Math.Abs(matrix[best, column]) < 1e-10)
                throw new InvalidDataException("方框无法换算。");
            for (int c = column; c < 9; c++)
                (matrix[column, c], matrix[best, c]) = (matrix[best, c], matrix[column, c]);
            double divisor = matrix[column, column];
            for (int c = column; c < 9; c++) matrix[column, c] /= divisor;
            for (int row = 0; row < 8; row++)
            {
                if (row == column) continue;
                double factor = matrix[row, column];
                for (int c = column; c < 9; c++) matrix[row, c] -= factor * matrix[column, c];
            }
        }
        Point Map(double x, double y)
        {
            // The projective divisor h6·x+h7·y+1 turns a bitmap pixel position into millimetres.
            double w = matrix[6, 8] * x + matrix[7, 8] * y + 1;
            return new Point(
                (matrix[0, 8] * x + matrix[1, 8] * y + matrix[2, 8]) / w,
                (matrix[3, 8] * x + matrix[4, 8] * y + matrix[5, 8]) / w);
        }
        int width = Bitmap.PixelWidth, height = Bitmap.PixelHeight;
        var pixels = new byte[width * height * 4];
        Bitmap.CopyPixels(pixels, width * 4, 0);
        var dark = new bool[width * height];
        var seen = new bool[width * height];
        var stack = new int[width * height];
        // Luma with 0.299/0.587/0.114 weights applied to the R, G and B bytes; pixels darker than
        // threshold count as dot pixels.
        for (int i = 0; i < dark.Length; i++)
            dark[i] = pixels[i * 4] * 0.114 + pixels[i * 4 + 1] * 0.587
                + pixels[i * 4 + 2] * 0.299 < threshold;
        var blobs = new List<(Point Center, Point ImagePixel, int Pixels)>();
        // Flood fill over 4-connected dark pixels. A pixel is marked seen when it is pushed, so
        // each one enters the stack at most once and width·height entries are enough.
        for (int start = 0; start < dark.Length; start++)
        {
            if (!dark[start] || seen[start]) continue;
            int end = 0; stack[end++] = start; seen[start] = true;
            int count = 0, minX = width, maxX = 0, minY = height, maxY = 0;
            double sumX = 0, sumY = 0;
            while (end > 0)
            {
                int n = stack[--end];
                int x = n % width, y = n / width;
                count++; sumX += x; sumY += y;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                void Push(int candidate)
                {
                    if (candidate >= 0 && dark[candidate] && !seen[candidate])
                    {
                        seen[candidate] = true;
                        stack[end++] = candidate;
                    }
                }
                // A neighbour past the image edge is passed as -1, which Push ignores, so the fill
                // never wraps from one row to the next.
                Push(x > 0 ? n - 1 : -1); Push(x + 1 < width ? n + 1 : -1);
                Push(y > 0 ? n - width : -1); Push(y + 1 < height ? n + width : -1);
            }
            double spanX = maxX - minX + 1, spanY = maxY - minY + 1;
            // Blob filters: from 5 pixels up to 0.8 % of the image, a bounding box aspect between
            // 0.3 and 3, and at least 12 % of that box filled.
            if (count < 5 || count > width * height * 0.008) continue;
            if (spanX / spanY is < 0.3 or > 3) continue;
            if (count / (spanX * spanY) < 0.12) continue; // rejects dark rings/logos
            // Centroid in bitmap pixels, kept for display; Center is its mapped millimetre
            // position.
            var pixel = new Point(sumX / count, sumY / count);
            blobs.Add((Map(pixel.X, pixel.Y), pixel, count));
        }
        Points.Clear();
        var areas = new List<int>();
        // The matching radius is 0.35 of the smallest target spacing; with targets 5 mm apart a
        // blob must lie within 1.75 mm, so two neighbouring targets cannot both claim it.
        double distance = double.PositiveInfinity;
        for (int i = 0; i < targets.Count; i++)
            for (int j = i + 1; j < targets.Count; j++)
                distance = Math.Min(distance, Math.Sqrt(
                    Math.Pow(targets[i].MeasuredXmm - targets[j].MeasuredXmm, 2)
                    + Math.Pow(targets[i].MeasuredYmm - targets[j].MeasuredYmm, 2)));
        distance *= 0.35;
        foreach (var t in targets)
        {
            var near = blobs.Where(p => (p.Center - new Point(t.MeasuredXmm, t.MeasuredYmm)).Length < distance)
                .ToArray();
            // Finding no candidate, or several, throws; Points then still holds the pairs already
            // found for earlier targets.
            if (near.Length != 1)
                throw new InvalidDataException(
                    $"第 {t.Index} 点没有认出来。换个光线、调阈值或重拍；不会猜测缺失的点。");
            Points.Add((near[0].ImagePixel, new Mm3dGridCalibrationSample(t.Index, near[0].Center.X, near[0].Center.Y)));
            areas.Add(near[0].Pixels);
        }
        // Upper median of the other dots' areas; with 9 targets the eight other areas are sorted
        // and index 4 is taken. The first target's dot must be at least 1.5 times that, or all
        // points are cleared and detection fails.
        double typical = areas.Skip(1).OrderBy(a => a).ElementAt((areas.Count - 1) / 2);
        if (areas[0] < typical * 1.5)
        {
            Points.Clear();
            throw new InvalidDataException("左下角没有找到大点（1 号）。请把照片方向转正，再重新点四个角。");
        }
        return Points.Select(p => p.Sample).ToArray();
    }
    /// <summary>
    /// Clicked corners in Bitmap pixel coordinates, in the order top-left, top-right, bottom-right,
    /// bottom-left; Detect needs exactly four.
    /// </summary>
    internal List<Point> Corners { get; } = new();
        /// <summary>
        /// One entry per target, in target order: the dot's bitmap-pixel centroid and its
        /// millimetre sample.
        /// </summary>
        internal List<(Point Pixel, Mm3dGridCalibrationSample Sample)> Points { get; } = new();
}
