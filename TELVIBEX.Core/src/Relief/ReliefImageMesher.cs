/*
 * Turns a grayscale image into a closed triangle solid for relief work. Pixels are averaged onto a
 * grid whose long side is at most maxGrid, and each sample's height is the base pad plus its 0..1
 * brightness times the depth. The plain path emits a full slab: top, four walls and a two-triangle
 * bottom. The masked path clips every cell triangle to the area brighter than a fixed level and
 * builds top, bottom and walls only there. BuildFromFile always takes the masked path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OpenCvSharp;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>影像 → 3D 紋理網格(頂部高度場 + 四周 + 底,封閉實心)。
    /// 每個像素方塊 = 2 個三角形。</summary>
    public static class ReliefImageMesher
    {
        /// <summary>
        /// Lowest height of every top vertex above z = 0, so a black sample (white when inverted)
        /// still leaves a solid of positive thickness.
        /// </summary>
        public const double BasePadMm = 0.1;   // 底面上方留的實心厚度,保證體積為正

        /// 讀影像 → 灰階 → 高度場三角形(自動下採樣到 ≤ maxGrid 控制大小,並去除黑色背景)。
        public static List<(Pnt P1, Pnt P2, Pnt P3)> BuildFromFile(string path, double widthMm,
                                                                   double depthMm, bool invert, int maxGrid = 400)
        {
            // LoadGray returns null for a missing or undecodable image, which becomes an empty
            // list here.
            var gray = LoadGray(path, out int w, out int h);
            return gray == null
                ? new List<(Pnt, Pnt, Pnt)>()
                : BuildHeightfield(gray, w, h, widthMm, depthMm, invert, maxGrid, BasePadMm, true);
        }

        /// 灰階資料 → 高度場三角形。長邊超過 maxGrid 就以區塊平均下採樣。
        /// removeBlackBackground 時改走遮罩網格,只保留亮於門檻的區域。
        public static List<(Pnt P1, Pnt P2, Pnt P3)> BuildHeightfield(byte[] gray, int w, int h,
                                                                      double widthMm, double depthMm,
                                                                      bool invert, int maxGrid = 400,
                                                                      double basePadMm = BasePadMm,
                                                                      bool removeBlackBackground = false)
        {
            var tris = new List<(Pnt, Pnt, Pnt)>();
            // A buffer shorter than w*h would be read past its end, and fewer than two samples per
            // axis form no cell, so both return an empty list.
            if (gray == null || w < 2 || h < 2 || gray.Length < w * h
                || widthMm <= 1e-6 || depthMm <= 1e-9) return tris;
            int gw, gh;
            // The longer side is capped at maxGrid and the other follows the aspect ratio, at
            // least 2; e.g. w=1000, h=500, maxGrid=400 gives gw=400, gh=round(400*500/1000)=200.
            if (w >= h)
            {
                gw = Math.Min(w, maxGrid); gh = Math.Max(2, (int)Math.Round(gw * (double)h / w));
            }
            else
            {
                gh = Math.Min(h, maxGrid); gw = Math.Max(2, (int)Math.Round(gh * (double)w / h));
            }

            var z = new double[gw * gh];
            var meanIntensity = removeBlackBackground ? new double[z.Length] : null;
            for (int gy = 0; gy < gh; gy++)
            {
                // Integer division spreads the remainder over blocks: with h=500, gh=200, row 0
                // averages pixels 0–1 and row 1 pixels 2–4; the Max keeps each block at least one
                // pixel.
                int py0 = gy * h / gh, py1 = Math.Max(py0 + 1, (gy + 1) * h / gh);
                for (int gx = 0; gx < gw; gx++)
                {
                    int px0 = gx * w / gw, px1 = Math.Max(px0 + 1, (gx + 1) * w / gw);
                    long sum = 0; int cnt = 0;
                    for (int py = py0; py < py1; py++)
                        for (int px = px0; px < px1; px++) { sum += gray[py * w + px]; cnt++; }
                    // The raw 0..255 mean is kept separately because the masked path applies its
                    // own threshold and inversion to it.
                    double v = sum / (double)cnt / 255.0;
                    if (meanIntensity != null)
                        meanIntensity[gy * gw + gx] = sum / (double)cnt;
                    if (invert) v = 1.0 - v;
                    z[gy * gw + gx] = basePadMm + v * depthMm;
                }
            }

            // Physical height follows the source pixel aspect, not the grid, so rounding gh does
            // not stretch the model.
            double heightMm = widthMm * h / w;
            // Column 0 maps to -widthMm/2 and row 0 (image top) to +heightMm/2, so the image reads
            // upright viewed from +Z.
            double X(int gx) => -widthMm / 2 + widthMm * gx / (gw - 1);
            double Y(int gy) => heightMm / 2 - heightMm * gy / (gh - 1);
            Pnt Top(int gx, int gy) => new Pnt(X(gx), Y(gy), z[gy * gw + gx]);
            Pnt Bot(int gx, int gy) => new Pnt(X(gx), Y(gy), 0);
            if (removeBlackBackground)
                return BuildMaskedHeightfield(
                    meanIntensity, gw, gh, widthMm, heightMm, depthMm, basePadMm, invert);

            // 頂面
            for (int gy = 0; gy < gh - 1; gy++)
                for (int gx = 0; gx < gw - 1; gx++)
                {
                    // Each cell splits along its top-left to bottom-right diagonal; e.g.
                    // (x0,y0),(x1,y1),(x1,y0) with y1 < y0 winds counter-clockwise from above,
                    // giving a +Z normal.
                    tris.Add((Top(gx, gy), Top(gx + 1, gy + 1), Top(gx + 1, gy)));
                    tris.Add((Top(gx, gy), Top(gx, gy + 1), Top(gx + 1, gy + 1)));
                }
            // 四個側壁
            for (int gx = 0; gx < gw - 1; gx++)
            {
                // Walls drop each border top vertex straight to z = 0; the +Y edge (gy = 0) and
                // the opposite edge use mirrored orders so both normals point out of the solid.
                tris.Add((Top(gx, 0), Top(gx + 1, 0), Bot(gx + 1, 0)));
                tris.Add((Top(gx, 0), Bot(gx + 1, 0), Bot(gx, 0)));
                tris.Add((Top(gx, gh - 1), Bot(gx + 1, gh - 1), Top(gx + 1, gh - 1)));
                tris.Add((Top(gx, gh - 1), Bot(gx, gh - 1), Bot(gx + 1, gh - 1)));
            }
            for (int gy = 0; gy < gh - 1; gy++)
            {
                tris.Add((Top(0, gy), Bot(0, gy + 1), Top(0, gy + 1)));
                tris.Add((Top(0, gy), Bot(0, gy), Bot(0, gy + 1)));
                tris.Add((Top(gw - 1, gy), Top(gw - 1, gy + 1), Bot(gw - 1, gy + 1)));
                tris.Add((Top(gw - 1, gy), Bot(gw - 1, gy + 1), Bot(gw - 1, gy)));
            }
            // 底
            tris.Add((Bot(0, 0), Bot(gw - 1, 0), Bot(gw - 1, gh - 1)));
            tris.Add((Bot(0, 0), Bot(gw - 1, gh - 1), Bot(0, gh - 1)));
            return tris;
        }

        private static List<(Pnt P1, Pnt P2, Pnt P3)> BuildMaskedHeightfield(
            double[] levels,
            int columns,
            int rows,
            double widthMm,
            double heightMm,
            double depthMm,
            double basePadMm,
            bool invert)
        {
            // Samples with a mean of 8 or less count as background, whatever invert says; zeroing
            // them in place puts every background sample at level 0 for the interpolation below.
            const double threshold = 8.0;
            for (int index = 0; index < levels.Length; index++)
                if (levels[index] <= threshold) levels[index] = 0;

            var triangles = new List<(Pnt P1, Pnt P2, Pnt P3)>();
            for (int row = 0; row < rows - 1; row++)
                for (int column = 0; column < columns - 1; column++)
                {
                    var topLeft = Sample(column, row);
                    var topRight = Sample(column + 1, row);
                    var bottomLeft = Sample(column, row + 1);
                    var bottomRight = Sample(column + 1, row + 1);
                    Emit(topLeft, bottomRight, topRight);
                    Emit(topLeft, bottomLeft, bottomRight);
                }

            return triangles;

            (double X, double Y, double Level) Sample(int x, int y)
                => (x, y, levels[y * columns + x]);
            Pnt TopPoint((double X, double Y, double Level) value)
            {
                double worldX = -widthMm / 2 + widthMm * value.X / (columns - 1);
                double worldY = heightMm / 2 - heightMm * value.Y / (rows - 1);
                double intensity = value.Level / 255.0;
                double heightByte = invert ? 1.0 - intensity : intensity;
                return new Pnt(worldX, worldY, basePadMm + heightByte * depthMm);
            }
            static Pnt Bottom(Pnt point) => new(point.X, point.Y, 0);
            // Only called on edges with one end above and one at or below the threshold, so the
            // denominator is nonzero. Example: levels 0 and 200 give (8-0)/200 = 0.04, a point 4%
            // of the way toward the brighter end. Sorting by level makes the result independent of
            // edge direction.
            static (double X, double Y, double Level) Boundary(
                (double X, double Y, double Level) first,
                (double X, double Y, double Level) second)
            {
                if (first.Level > second.Level)
                    (first, second) = (second, first);
                double fraction = (threshold - first.Level) / (second.Level - first.Level);
                return (
                    first.X + (second.X - first.X) * fraction,
                    first.Y + (second.Y - first.Y) * fraction,
                    threshold);
            }

            // Clips one triangle to the half-plane Level > threshold: each crossing edge adds its
            // interpolated point and each inside end vertex is kept, so at most four vertices
            // result. Consecutive duplicates are skipped.
            void Emit(
                (double X, double Y, double Level) a,
                (double X, double Y, double Level) b,
                (double X, double Y, double Level) c)
            {
                Span<(double X, double Y, double Level)> input = stackalloc (double, double, double)[3]
                {
                    a, b, c
                };
                Span<(double X, double Y, double Level)> polygon = stackalloc (double, double, double)[4];
                int count = 0;
                for (int index = 0; index < 3; index++)
                {
                    var from = input[index];
                    var to = input[(index + 1) % 3];
                    bool fromInside = from.Level > threshold;
                    bool toInside = to.Level > threshold;
                    if (fromInside != toInside)
                    {
                        var crossing = Boundary(from, to);
                        if (count == 0 || polygon[count - 1] != crossing) polygon[count++] = crossing;
                    }
                    if (toInside && (count == 0 || polygon[count - 1] != to)) polygon[count++] = to;
                }
                // A closing point equal to the first is dropped; fewer than three vertices means
                // no part of the triangle lies above the threshold.
                if (count > 1 && polygon[0] == polygon[count - 1]) count--;
                if (count < 3) return;

                // A triangle clipped by one half-plane stays convex, so a fan from the first
                // vertex covers it; each top triangle gets a z = 0 copy in reversed order so the
                // bottom faces down.
                var firstTop = TopPoint(polygon[0]);
                for (int index = 1; index < count - 1; index++)
                {
                    var second = TopPoint(polygon[index]);
                    var third = TopPoint(polygon[index + 1]);
                    triangles.Add((firstTop, second, third));
                    triangles.Add((Bottom(firstTop), Bottom(third), Bottom(second)));
                }

                // Walls rise only on boundary edges: both ends on the contour (Level equal to
                // threshold) or both on the same outer grid row or column. Edges shared with a
                // neighbouring cell get no wall.
                for (int index = 0; index < count; index++)
                {
                    var from = polygon[index];
                    var to = polygon[(index + 1) % count];
                    bool outline = (from.Level == threshold && to.Level == threshold)
                        || ((from.X == to.X && (from.X == 0 || from.X == columns - 1))
                            || (from.Y == to.Y && (from.Y == 0 || from.Y == rows - 1)));
                    if (!outline) continue;
                    var top0 = TopPoint(from);
                    var top1 = TopPoint(to);
                    triangles.Add((top0, Bottom(top0), Bottom(top1)));
                    triangles.Add((top0, Bottom(top1), top1));
                }
            }
        }

        /// 讀影像 → 灰階;讀不到回 null。
        public static byte[] LoadGray(string path, out int w, out int h)
        {
            w = h = 0;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using var m = Cv2.ImRead(path, ImreadModes.Grayscale);
            if (m.Empty()) return null;
            w = m.Width; h = m.Height;
            var gray = new byte[w * h];
            // Copies w*h bytes from the Mat's data pointer in one block, row after row of the
            // single-channel image.
            Marshal.Copy(m.Data, gray, 0, gray.Length);
            return gray;
        }
    }
}
