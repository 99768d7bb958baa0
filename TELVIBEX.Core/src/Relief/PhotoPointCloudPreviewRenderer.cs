/*
 * Draws a photo-engraving layer's millimetre dot positions into a small white-on-black grayscale
 * PNG and caches it on disk. RenderLayerToCachedPng sizes a grid with one cell per dot pitch and
 * names the file by a SHA-256 hash of the caller's identity and the sizing inputs. If a non-empty
 * file already exists, it is returned without rendering. Otherwise each track point lights its
 * nearest cell, and _WriteAtomic writes the image through a temporary file so that concurrent
 * renders of one key leave a single complete PNG.
 */
using OpenCvSharp;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Rasterizes one photoengraving layer's mm point cloud to a white-on-black
    /// PNG covering widthMm × the aspect-mapped height.
    /// </summary>
    public static class PhotoPointCloudPreviewRenderer
    {
        /// <summary>Hard limit on preview raster cells to prevent native OOM.</summary>
        private const int MaxRasterCells = 8_000_000; // ~8 MP (e.g. 2829 × 2829)

        /// <summary>Small black placeholder PNG reused when no preview applies.</summary>
        public static string GetPlaceholderPath()
        {
            var dir = _EnsureDirectory();
            var path = System.IO.Path.Combine(dir, "empty-black.png");
            // The placeholder is created once; later calls only check that the file exists.
            if (File.Exists(path)) return path;
            using var empty = new Mat(new OpenCvSharp.Size(2, 2), MatType.CV_8UC1, Scalar.All(0));
            _WriteAtomic(path, empty);
            return path;
        }

        /// <summary>
        /// Render <paramref name="layer"/>'s mm tracks (white dots on black) to a coarse preview at
        /// <paramref name="widthMm"/> × aspect-mapped height.
        /// </summary>
        public static string RenderLayerToCachedPng(
            ReliefLayer layer,
            int sourceWidth,
            int sourceHeight,
            double widthMm,
            double dotPitchMm,
            string? cacheIdentity,
            System.Threading.CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (layer is null) throw new ArgumentNullException(nameof(layer));
            if (sourceWidth <= 0 || sourceHeight <= 0) throw new ArgumentOutOfRangeException(nameof(sourceWidth));
            if (!double.IsFinite(widthMm) || widthMm <= 0d) throw new ArgumentOutOfRangeException(nameof(widthMm));
            if (!double.IsFinite(dotPitchMm) || dotPitchMm <= 0d) throw new ArgumentOutOfRangeException(nameof(dotPitchMm));

            // Height follows the source aspect ratio.
            double heightMm = widthMm * sourceHeight / sourceWidth;
            // The grid has one cell per dot pitch and at least one each way. For example, 60 mm
            // wide at 0.1 mm pitch with a 4:3 source gives 600 × 450 cells.
            int columns = checked((int)Math.Max(1d, Math.Round(widthMm / dotPitchMm)));
            int rows = checked((int)Math.Max(1d, Math.Round(heightMm / dotPitchMm)));
            long cells = (long)columns * rows;
            // The size check runs before any allocation.
            if (cells > MaxRasterCells)
                throw new InvalidOperationException(
                    string.Format(Tr.T("PhotoCore_Error_PreviewRasterLimit"), MaxRasterCells));

            const string sep = "|";
            // Only these five values form the key; the layer's tracks are not hashed, so a
            // different point set needs a different cacheIdentity to get a new image. Round-trip
            // invariant formatting makes equal doubles hash the same under any culture.
            var keyParts = new object[] { cacheIdentity ?? string.Empty, sourceWidth, sourceHeight,
                widthMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                dotPitchMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture) };
            string keySource = string.Join(sep, keyParts);
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keySource))).ToLowerInvariant();

            string dir = _EnsureDirectory();
            string pngPath = System.IO.Path.Combine(dir, hash + ".png");
            if (File.Exists(pngPath) && new FileInfo(pngPath).Length > 0)
                return pngPath;

            // One byte per cell in row-major order: 0 for empty and 0xFF for a dot.
            var cells8 = new byte[checked((int)cells)];
            long scanned = 0;
            if (layer.Tracks != null)
            {
                foreach (var track in layer.Tracks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (track?.Points is null) continue;
                    foreach (var p in track.Points)
                    {
                        if ((scanned++ & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                        // Points are centred on the origin, with X -widthMm/2 at the left edge and
                        // Y +heightMm/2 in the top row, because rows grow downward. With 600
                        // columns and widthMm 60, X = -29.95 gives (0.05/60)*600 - 0.5 = 0, which
                        // is column 0.
                        double gxD = ((p.X + widthMm * 0.5) / widthMm) * columns - 0.5;
                        double gyD = ((0.5 - p.Y / heightMm)) * rows - 0.5;
                        if (!double.IsFinite(gxD) || !double.IsFinite(gyD)) continue;
                        // Nearest grid cell, bounded by the true raster dimensions so pixels on the
                        // right/bottom edge (e.g. x_px == columns-1) are never dropped.
                        int gx = (int)Math.Round(gxD);
                        int gy = (int)Math.Round(gyD);
                        // Points outside the raster are dropped, and a repeated hit just sets the
                        // same cell again.
                        if (gx < 0 || gx >= columns || gy < 0 || gy >= rows) continue;
                        cells8[gy * columns + gx] = 0xFF;
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            using var mat = new Mat(rows, columns, MatType.CV_8UC1, Scalar.Black);
            // A freshly allocated single-channel Mat is continuous, so the byte array copies
            // straight into its rows.
            System.Runtime.InteropServices.Marshal.Copy(cells8, 0, mat.Data, cells8.Length);

            _WriteAtomic(pngPath, mat);
            cancellationToken.ThrowIfCancellationRequested();
            return pngPath;
        }

        private static string _EnsureDirectory()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = System.IO.Path.Combine(local, "TELVIBEX", "ReliefPhotoPreviews");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target and then moves it into
        /// place, so the final path never holds a partial PNG.
        /// </summary>
        private static void _WriteAtomic(string outputPath, Mat image)
        {
            // Cache is content-addressed: if a previous render already won, do not re-encode.
            if (File.Exists(outputPath)) return;

            string tmp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(outputPath)!,
                System.IO.Path.GetFileNameWithoutExtension(outputPath) + "." + Guid.NewGuid().ToString("N") + ".tmp.png");
            try
            {
                // ImWrite returning false, meaning it could not encode or write, becomes an
                // IOException.
                if (!Cv2.ImWrite(tmp, image)) throw new IOException(Tr.T("PhotoCore_Error_PreviewWriteFailed"));
                try
                {
                    File.Move(tmp, outputPath);
                }
                catch (IOException) when (File.Exists(outputPath))
                {
                    // Lost a concurrent-writer race; the winner's identical content is fine.
                }
            }
            finally
            {
                // Removes the temporary file whenever the move did not happen, for example after a
                // lost race. Cleanup errors are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best effort */ }
            }
        }
    }
}
