/*
 * Turns a grayscale photo into dot-mode laser point clouds. Pixels are block-averaged onto a grid
 * whose cell size is the dot pitch, each cell gets an ink level from black/white points, gamma and
 * gain, and error-diffusion dithering picks which cells become dots. The 2D path (file, bounded
 * bytes, OpenCV decode, 8-bit gray plane plus optional alpha plane, Slice2D) validates every
 * option, honours cancellation and size limits, and returns at most one layer. The older
 * Slice/SliceImageFile path clamps options instead, returns empty lists on bad input, and can
 * split dots into depth layers by tone. In both paths dots are reordered by the chosen mode and
 * turned into millimetre coordinates centred on the object, optionally with a gray value per dot
 * for power modulation.
 */
using System.Runtime.InteropServices;
using OpenCvSharp;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using Mat = OpenCvSharp.Mat;
using TELVIBEX.Resources.Localization;
using System.Threading;

namespace TELVIBEX.Core.Relief;
/// <summary>照片 → 点云激光切片。输出全部为 IsPointCloud 的 LaserTrack，
/// 每层一个 ReliefLayer（按深度分层）。
/// 坐标约定：X 向右，Y 向上，原点为物体中心；返回的 Pnt.Z 恒为 0。
/// 深度半色调：PhotoPointCloudOptions.AdjustPowerByGray = true 时将 gray 写入 LaserTrack.PointGrayscales，
/// 并附带 LaserTrack.GrayscalePowerTable。</summary>
public static class PhotoPointCloudSlicer
{
    /// <summary>
    /// Upper bound that PhotoPointCloudOptions.MaxGridCells may not exceed; _Validate2DInput
    /// rejects larger settings.
    /// </summary>
    private const int _HardMaxGridCells = 8_000_000;
    /// <summary>
    /// Upper bound that PhotoPointCloudOptions.MaxOutputDots may not exceed; the effective dot
    /// limit is further capped at the grid cell count.
    /// </summary>
    private const int _HardMaxOutputDots = 4_000_000;
    /// <summary>
    /// Decoded width × height above this is rejected right after ImDecode, before any plane is
    /// converted or copied.
    /// </summary>
    private const long _HardMaxSourcePixels = 50_000_000L;
    /// <summary>
    /// 256 MiB cap on encoded input, checked before the file buffer is allocated and before any
    /// decode.
    /// </summary>
    private const long _HardMaxEncodedBytes = 256L * 1024L * 1024L;

    /// <summary>灰度字节缓冲进，返回单层 LaserTrack 列表（2D 半色调照片点云）。
    /// 亮度模型：因子 = ((tone - Black)/(White - Black)) ^ Gamma × DensityGain；阈值/空间抖动输出点。</summary>
    public static List<ReliefLayer> Slice2D(byte[] gray, int w, int h, PhotoPointCloudOptions o, CancellationToken cancellationToken = default)
        => Slice2D(gray, null, w, h, o, cancellationToken);

    /// <summary>灰度 + alpha：alpha 为 null 时与无 alpha 版本一致；
    /// alpha 非 null 时按 alpha 加权求平均 tone，并以平均 alpha 门控（AlphaCutoff）和缩放着墨。</summary>
    public static List<ReliefLayer> Slice2D(byte[] gray, byte[]? alpha, int w, int h, PhotoPointCloudOptions o, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null options object falls back to defaults, which are still run through the full
        // validation on the next line.
        o ??= new PhotoPointCloudOptions();
        // Validation throws on any bad dimension or option and yields the physical size, the grid
        // size and the dot cap used below.
        _Validate2DInput(gray, alpha, w, h, o, out double widthMm, out double heightMm, out int gw, out int gh, out int maxDots);

        // Progress units: gh rows of downsampling, gh rows of dithering, and one final step. For
        // example gh = 375 gives 751 units.
        int totalProgress = checked(gh * 2 + 1);
        o.Progress?.Invoke(0, totalProgress);
        cancellationToken.ThrowIfCancellationRequested();

        // checked guards the product, although validation has already limited it to MaxGridCells.
        int cells = checked(gw * gh);
        var ink = new float[cells];
        var active = new bool[cells];
        // Per-cell tone bytes are only kept when per-dot power modulation is requested; otherwise
        // every dot's Gray stays 0.
        byte[]? gridTone = o.AdjustPowerByGray ? new byte[cells] : null;
        _Downsample2D(gray, alpha, w, h, gw, gh, o, ink, active, gridTone, cancellationToken, totalProgress);
        cancellationToken.ThrowIfCancellationRequested();

        // 误差扩散（蛇形）——抖动状态继续使用累积 ink，但只在 active 网格生成输出点。
        var err = new float[cells];
        // The error buffer starts as the ink levels; quantisation error is added to it as cells
        // are visited.
        Array.Copy(ink, err, cells);
        // Initial capacity guesses about a quarter of the cells inked, but never more than the dot
        // cap and never fewer than 16.
        var dots = new List<_GridDot>(Math.Min(maxDots, Math.Max(16, cells / 4)));
        for (int gy = 0; gy < gh; gy++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Serpentine scan: even rows run left to right and odd rows right to left, and step
            // mirrors the kernel so error always flows ahead of the scan.
            bool fwd = (gy & 1) == 0;
            int step = fwd ? 1 : -1;
            for (int i0 = 0; i0 < gw; i0++)
            {
                int gx = fwd ? i0 : gw - 1 - i0;
                int idx0 = gy * gw + gx;
                // Cells rejected by downsampling (below MinInkThreshold, below AlphaCutoff, or
                // zero ink) neither emit dots nor pass error on, and _DiffuseMasked never adds
                // error into them.
                if (!active[idx0]) continue;
                float s = err[idx0];
                // Fixed 0.5 threshold. The residual e is s when no dot is made and s − 1 when one
                // is, so an ink level of 0.25 spreads roughly a quarter dot's worth onto its
                // neighbours.
                bool ink1 = s >= 0.5f;
                float e = (s - (ink1 ? 1f : 0f));
                if (ink1)
                {
                    // Exceeding the dot cap aborts the whole slice instead of truncating the
                    // output.
                    if (dots.Count >= maxDots)
                        throw new InvalidOperationException(string.Format(Tr.T("PhotoCore_Error_DotCountLimit"), maxDots));
                    dots.Add(new _GridDot { X = gx, Y = gy, Gray = gridTone != null ? gridTone[idx0] : (byte)0 });
                }
                // Twelve-neighbour kernel over the current row and the next two rows. The weights
                // 7+5+3+5+7+5+3+1+3+5+3+1 add up to 48, so all error landing on active, in-range
                // cells is conserved.
                _DiffuseMasked(err, active, gw, gh, gx + step,       gy, e * 7f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx + step * 2,   gy, e * 5f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx - step * 2,   gy + 1, e * 3f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx - step,       gy + 1, e * 5f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx,              gy + 1, e * 7f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx + step,       gy + 1, e * 5f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx + step * 2,   gy + 1, e * 3f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx - step * 2,   gy + 2, e * 1f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx - step,       gy + 2, e * 3f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx,              gy + 2, e * 5f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx + step,       gy + 2, e * 3f / 48f);
                _DiffuseMasked(err, active, gw, gh, gx + step * 2,   gy + 2, e * 1f / 48f);
            }
            // Reports the second half of the progress range, following the gh units reported by
            // _Downsample2D.
            o.Progress?.Invoke(gh + gy + 1, totalProgress);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // No dots at all produces an empty list rather than a layer holding an empty track.
        if (dots.Count == 0)
        {
            o.Progress?.Invoke(totalProgress, totalProgress);
            return new List<ReliefLayer>();
        }

        // Reorders in place. Mode 0 keeps the serpentine emission order, mode 1 interleaves 5×5
        // phases, and mode 2 shuffles with the seed.
        _OrderGridDots(dots, o.DotOrderMode, o.DotSeed, cancellationToken);
        var track = new LaserTrack
        {
            IsClosed = false,
            IsPointCloud = true,
            IsDotMode = true,
            DotDurationMs = o.DotDurationMs,
            MarkSpeed = o.MarkSpeed,
            Points = new List<Pnt>(dots.Count),
        };
        var powerTablePoints = o.AdjustPowerByGray ? new List<byte>(dots.Count) : null;
        for (int i = 0; i < dots.Count; i++)
        {
            // Cancellation is polled once every 4096 dots to keep the per-dot loop cheap.
            if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var d = dots[i];
            // Grid centre to millimetres, origin at the object centre and Y up. With widthMm 100
            // and gw 500, gx 0 maps to −49.9 and gx 499 to 49.9; gy 0 gives the topmost, positive
            // Y.
            double cx = (d.X + 0.5) / gw * widthMm - widthMm / 2.0;
            double cy = (0.5 - (d.Y + 0.5) / gh) * heightMm;
            track.Points.Add(new Pnt(cx, cy, 0.0));
            // Gray values stay index-aligned with Points because both lists are filled in the same
            // loop.
            powerTablePoints?.Add(d.Gray);
        }
        if (o.AdjustPowerByGray)
        {
            track.AdjustPowerByGray = true;
            track.PointGrayscales = powerTablePoints;
            // Each call builds a fresh 256-entry table mapping gray 0 to power 100 and gray 255 to
            // power 0.
            track.GrayscalePowerTable = _LinearGrayPowerTable();
        }
        cancellationToken.ThrowIfCancellationRequested();

        // The 2D result is a single layer at Z 0, with index 0.
        var layer = new ReliefLayer { Index = 0, ZMm = 0.0 };
        layer.Tracks.Add(track);
        o.Progress?.Invoke(totalProgress, totalProgress);
        return new List<ReliefLayer> { layer };
    }

    /// <summary>Reads a bounded original byte stream from disk. This is the workflow-safe API input boundary.</summary>
    public static byte[] ReadEncodedImageFile(string imagePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(imagePath)) throw new ArgumentException(Tr.T("PhotoCore_Error_ImagePathRequired"), nameof(imagePath));
        if (!File.Exists(imagePath)) throw new FileNotFoundException(Tr.T("PhotoCore_Error_ImageNotFound"), imagePath);
        // The file is opened read-only while still letting other processes write or delete it.
        using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long fileLength = stream.Length;
        // An empty file or one over 256 MiB is rejected before any allocation; the message reports
        // the cap in MiB.
        if (fileLength <= 0L || fileLength > _HardMaxEncodedBytes) throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_EncodedSizeLimit"), _HardMaxEncodedBytes / (1024L * 1024L)));
        var result = new byte[checked((int)fileLength)];
        int offset = 0;
        // A single Read may return fewer bytes than asked, so the loop keeps reading until the
        // buffer is full.
        while (offset < result.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = stream.Read(result, offset, result.Length - offset);
            // If the stream ends before the length measured earlier has been read, the call throws
            // instead of returning a partly filled buffer.
            if (read <= 0) throw new EndOfStreamException(Tr.T("PhotoCore_Error_UnexpectedEnd"));
            offset += read;
        }
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>Reads encoded source dimensions without converting the image or retaining pixel data after disposal.</summary>
    public static (int Width, int Height) ReadEncodedImageSize(string imagePath, CancellationToken cancellationToken = default)
        => ReadEncodedImageSize(ReadEncodedImageFile(imagePath, cancellationToken), cancellationToken);

    /// <summary>Reads encoded source dimensions without converting the image or retaining pixel data after disposal.</summary>
    public static (int Width, int Height) ReadEncodedImageSize(byte[] encoded, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Applies the same encoded-size check as SliceImageBytes2D, so a buffer accepted here also
        // passes that check there.
        if (encoded is null || encoded.Length <= 0L || encoded.Length > _HardMaxEncodedBytes)
            throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_EncodedSizeLimit"), _HardMaxEncodedBytes / (1024L * 1024L)));
        // The image is fully decoded with its original depth and channels; the Mat is disposed
        // when the method returns.
        using var source = Cv2.ImDecode(encoded, ImreadModes.Unchanged);
        if (source.Empty()) throw new InvalidDataException(Tr.T("PhotoCore_Error_DecodeFailed"));
        if (source.Width <= 0 || source.Height <= 0 || (long)source.Width * source.Height > _HardMaxSourcePixels)
            throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_PixelDimensionsLimit"), _HardMaxSourcePixels));
        long elementSize = source.ElemSize1();
        // Only 1- or 2-byte channel elements are accepted, the same depths SliceImageBytes2D can
        // convert to 8 bits.
        if (elementSize is not 1 and not 2) throw new InvalidDataException(Tr.T("PhotoCore_Error_IntegerDepthOnly"));
        int channels = source.Channels();
        // Channel counts 1 to 4 mirror the cases SliceImageBytes2D handles.
        if (channels is < 1 or > 4) throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_ChannelCountUnsupported"), channels));
        cancellationToken.ThrowIfCancellationRequested();
        return (source.Width, source.Height);
    }

    /// <summary>
    /// File entry point: the bounded read, then the same path as for in-memory encoded bytes.
    /// </summary>
    public static List<ReliefLayer> SliceImageFile2D(string imagePath, PhotoPointCloudOptions o, CancellationToken cancellationToken = default)
        => SliceImageBytes2D(ReadEncodedImageFile(imagePath, cancellationToken), o, cancellationToken);

    /// <summary>
    /// Decodes an encoded image, reduces it to an 8-bit gray plane plus an optional 8-bit alpha
    /// plane, and passes both to Slice2D at the source resolution.
    /// </summary>
    public static List<ReliefLayer> SliceImageBytes2D(byte[] encoded, PhotoPointCloudOptions o, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (encoded is null || encoded.Length <= 0L || encoded.Length > _HardMaxEncodedBytes)
            throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_EncodedSizeLimit"), _HardMaxEncodedBytes / (1024L * 1024L)));
        using var source = Cv2.ImDecode(encoded, ImreadModes.Unchanged);
        if (source.Empty()) throw new InvalidDataException(Tr.T("PhotoCore_Error_DecodeFailed"));
        if (source.Width <= 0 || source.Height <= 0 || (long)source.Width * source.Height > _HardMaxSourcePixels)
            throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_PixelCountLimit"), _HardMaxSourcePixels));
        using var original8 = new Mat();
        long dataElementSize = source.ElemSize1();
        // 2-byte samples are scaled by 255/65535, so 65535 becomes 255. OpenCV's ConvertTo uses
        // only the depth of the target type, so the channel count is kept for the switch below.
        if (dataElementSize == 1) source.CopyTo(original8);
        else if (dataElementSize == 2) source.ConvertTo(original8, MatType.CV_8UC1, 255.0 / 65535.0);
        else throw new InvalidDataException(Tr.T("PhotoCore_Error_IntegerDepthOnly"));
        cancellationToken.ThrowIfCancellationRequested();
        int channels = original8.Channels();
        using var gray8 = new Mat();
        // alpha8 exists only for the 2- and 4-channel cases, so it is disposed in the finally
        // block instead of through a using declaration.
        Mat? alpha8 = null;
        try
        {
            switch (channels)
            {
                case 1:
                    original8.CopyTo(gray8);
                    break;
                // Two channels are read as gray plus alpha, taken from channels 0 and 1.
                case 2:
                    alpha8 = new Mat();
                    Cv2.ExtractChannel(original8, gray8, 0);
                    Cv2.ExtractChannel(original8, alpha8, 1);
                    break;
                case 3:
                    Cv2.CvtColor(original8, gray8, ColorConversionCodes.BGR2GRAY);
                    break;
                // Four channels are read as BGRA; gray comes from the colour conversion and alpha
                // from channel 3.
                case 4:
                    alpha8 = new Mat();
                    Cv2.CvtColor(original8, gray8, ColorConversionCodes.BGRA2GRAY);
                    Cv2.ExtractChannel(original8, alpha8, 3);
                    break;
                default:
                    throw new InvalidDataException(string.Format(Tr.T("PhotoCore_Error_ChannelCountUnsupported"), channels));
            }
            // Copies the planes out of native memory into managed arrays of length width × height,
            // which is what Slice2D expects.
            byte[] gray = _Copy8BitPlane(gray8, cancellationToken);
            byte[]? alpha = alpha8 is null ? null : _Copy8BitPlane(alpha8, cancellationToken);
            return Slice2D(gray, alpha, original8.Width, original8.Height, o, cancellationToken);
        }
        finally { alpha8?.Dispose(); }
    }
    /// <summary>灰度字节缓冲（Chroma8，长度 w*h）进，返回层列表（点云）。
    /// 亮度模型：因子 = ((tone - Black)/(White - Black)) ^ Gamma × DensityGain；阈值/空间抖动输出点。</summary>
    public static List<ReliefLayer> Slice(byte[] gray, int w, int h, PhotoPointCloudOptions o)
    {
        var list = new List<ReliefLayer>();
        // This path returns an empty list for null data, images narrower or shorter than 2 pixels,
        // or too short a buffer, instead of throwing.
        if (gray == null || w <= 1 || h <= 1 || gray.Length < (long)w * h) return list;
        o ??= new PhotoPointCloudOptions();

        // Options are clamped here rather than validated: width and pitch are at least 0.001 mm,
        // and the grid is at least 2 × 2.
        double widthMm = Math.Max(0.001, o.WidthMm);
        double heightMm = widthMm * h / w;
        double pitch = Math.Max(0.001, o.DotPitchMm);
        int gw = Math.Max(2, (int)Math.Round(widthMm / pitch));
        int gh = Math.Max(2, (int)Math.Round(heightMm / pitch));

        // ---- 1) 块平均下采样 + 伽玛 + 密度 ----
        var ink = new float[gw * gh];    // [0,1] 油墨
        var tone = new float[gw * gh];   // 原始 tone
        _Downsample(gray, w, h, gw, gh, o, ink, tone);

        // Depth layering only applies when DepthMm is positive and more than one layer is
        // requested; otherwise everything lands in layer 0 at Z 0.
        bool useDepth = o.DepthMm > 1e-6 && o.DepthLayers > 1;
        int nLayers = useDepth ? o.DepthLayers : 1;

        // ---- 2) FS 抖动（蛇形）----
        var err = new float[gw * gh];
        // Classic four-neighbour Floyd–Steinberg (7, 3, 5, 1 over 16) on a serpentine scan. Unlike
        // Slice2D, every cell takes part and error can flow into cells with zero ink.
        Array.Copy(ink, err, ink.Length);
        var active = new bool[gw * gh];
        for (int gy = 0; gy < gh; gy++)
        {
            bool fwd = (gy & 1) == 0;
            for (int i = 0; i < gw; i++)
            {
                int gx = fwd ? i : gw - 1 - i;
                int idx = gy * gw + gx;
                float s = err[idx];
                bool ink1 =(s >= 0.5f);
                // Here active marks cells that received a dot, not cells eligible for one.
                active[idx] = ink1;
                float e = s - (ink1 ? 1f : 0f);
                int step = fwd ? 1 : -1;
                _Diffuse(err, gw, gh, gx + step,     gy,   e * 7f / 16f);
                _Diffuse(err, gw, gh, gx - step,     gy+1, e * 3f / 16f);
                _Diffuse(err, gw, gh, gx,            gy+1, e * 5f / 16f);
                _Diffuse(err, gw, gh, gx + step,     gy+1, e * 1f / 16f);
            }
            // Progress total is gh + nLayers: one unit per dithered row, then one per output
            // layer.
            o.Progress?.Invoke(gy + 1, gh + nLayers);
        }

        // ---- 3) 深度分层（按 tone，tone 小=暗=更下沉，可反转）----
        var all = new List<_Dot>(gw * gh / 4);
        for (int gy = 0; gy < gh; gy++)
        for (int gx = 0; gx < gw; gx++)
        {
            int idx = gy * gw + gx;
            if (!active[idx]) continue;
            float t = tone[idx];
            int L;
            if (useDepth)
            {
                // By default darker tone gives a higher value and so a deeper layer; DepthInvert
                // flips this.
                double v = o.DepthInvert ? t : 1d - t;
                // Example with 4 layers: tone 0.3 gives 0.7 and layer 2. Tone 0 gives 4.0, which
                // is clamped to layer 3.
                L = (int)(v * nLayers);
                if (L >= nLayers) L = nLayers - 1;
                if (L < 0) L = 0;
            }
            else L = 0;
            // Gray stores the block's mean tone, 0 to 255, for per-dot power lookup.
            all.Add(new _Dot { X = gx, Y = gy, Layer = L, Gray = (byte)Math.Round(t * 255.0) });
        }
        if (all.Count == 0) return list;

        var buckets = new List<_Dot>[nLayers];
        for (int L = 0; L < nLayers; L++) buckets[L] = new List<_Dot>();
        foreach (var d in all) buckets[d.Layer].Add(d);

        // A single power table array is shared by every track this call returns.
        byte[] powerTable = o.AdjustPowerByGray ? _LinearGrayPowerTable() : null;
        // 每层一条 track
        for (int L = 0; L < nLayers; L++)
        {
            var bucket = buckets[L];
            // Empty layers are skipped, so layer indices stay contiguous even when depth slots are
            // missing.
            if (bucket.Count == 0) continue;

            // Each layer gets its own seed (DotSeed + L), so their orders differ.
            _OrderDots(bucket, o.DotOrderMode, o.DotSeed + L);
            // Z is the centre of the layer's depth slot. With 4 layers, layer 2 sits at −0.625 ×
            // DepthMm.
            double z = useDepth ? -((L + 0.5) / nLayers) * o.DepthMm : 0.0;

            var track = new LaserTrack
            {
                IsClosed = false,
                IsPointCloud = true,
                IsDotMode = true,
                DotDurationMs = o.DotDurationMs,
                MarkSpeed = o.MarkSpeed,
                Points = new System.Collections.Generic.List<Pnt>(bucket.Count),
            };
            var pointPower = o.AdjustPowerByGray ? new List<byte>(bucket.Count) : null;
            foreach (var d in bucket)
            {
                track.Points.Add(new Pnt(_GridX((int)d.X, gw, widthMm), _GridY((int)d.Y, gh, heightMm), 0.0));
                pointPower?.Add(d.Gray);
            }
            if (o.AdjustPowerByGray)
            {
                track.AdjustPowerByGray = true;
                track.PointGrayscales = pointPower;
                track.GrayscalePowerTable = powerTable;
            }

            // Index counts only emitted layers, while ZMm keeps the depth slot's position.
            var lay = new ReliefLayer { Index = list.Count, ZMm = z };
            lay.Tracks.Add(track);
            list.Add(lay);
            o.Progress?.Invoke(gh + L + 1, gh + nLayers);
        }
        return list;
    }

    /// <summary>读图文件并按当前激光切片逻辑生成深度点云离散点层列表。</summary>
    public static List<ReliefLayer> SliceImageFile(string imagePath, PhotoPointCloudOptions o)
    {
        // A missing or unreadable file gives an empty list instead of an exception.
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return new List<ReliefLayer>();
        using var mat = Cv2.ImRead(imagePath, ImreadModes.Grayscale);
        if (mat.Empty()) return new List<ReliefLayer>();
        int w = mat.Width, h = mat.Height;
        long cells = (long)w * h;
        // The byte count must fit a single array, so anything above int.MaxValue is refused.
        if (cells <= 0 || cells > int.MaxValue) return new List<ReliefLayer>();
        var gray = new byte[cells];
        // Copies w × h bytes starting at the Mat's data pointer into the managed buffer handed to
        // Slice.
        Marshal.Copy(mat.Data, gray, 0, gray.Length);
        return Slice(gray, w, h, o);
    }
    // --------------------------------------------------------- 点结构与 2D 下采样
    private struct _Dot { public double X, Y; public int Layer; public byte Gray; }
    /// <summary>
    /// Dot record for the 2D path: integer grid cell and tone byte (0 unless power modulation is
    /// on).
    /// </summary>
    private struct _GridDot { public int X, Y; public byte Gray; }

    /// <summary>
    /// Throws on any invalid input and otherwise computes the physical height, grid size and
    /// effective dot cap. Example: 4000×3000 px at WidthMm 100 and pitch 0.2 gives height 75 mm and
    /// a 500×375 grid (187 500 cells); maxDots is the smaller of MaxOutputDots and 187 500.
    /// </summary>
    private static void _Validate2DInput(byte[] gray, byte[]? alpha, int w, int h, PhotoPointCloudOptions o, out double widthMm, out double heightMm, out int gw, out int gh, out int maxDots)
    {
        // Every floating-point option must be finite; NaN or infinity is rejected before any range
        // test.
        static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        if (gray == null) throw new ArgumentNullException(nameof(gray));
        if (w <= 0) throw new ArgumentOutOfRangeException(nameof(w), Tr.T("PhotoCore_Error_WidthPositive"));
        if (h <= 0) throw new ArgumentOutOfRangeException(nameof(h), Tr.T("PhotoCore_Error_HeightPositive"));
        long expected = checked((long)w * h);
        if (expected > gray.Length) throw new ArgumentException(Tr.T("PhotoCore_Error_GrayDataLength"), nameof(gray));
        if (alpha != null && expected > alpha.Length) throw new ArgumentException(Tr.T("PhotoCore_Error_AlphaDataLength"), nameof(alpha));
        if (!Finite(o.WidthMm) || o.WidthMm <= 0) throw new ArgumentOutOfRangeException(nameof(o.WidthMm), Tr.T("PhotoCore_Error_PhysicalWidthPositive"));
        if (!Finite(o.DotPitchMm) || o.DotPitchMm <= 0) throw new ArgumentOutOfRangeException(nameof(o.DotPitchMm), Tr.T("PhotoCore_Error_DotPitchPositive"));
        if (!Finite(o.BlackPoint) || o.BlackPoint < 0 || o.BlackPoint >= 1) throw new ArgumentOutOfRangeException(nameof(o.BlackPoint), Tr.T("PhotoCore_Error_BlackPointRange"));
        // WhitePoint must be strictly above BlackPoint, so the divisor (white − black) in
        // _Downsample2D is never zero.
        if (!Finite(o.WhitePoint) || o.WhitePoint <= o.BlackPoint || o.WhitePoint > 1) throw new ArgumentOutOfRangeException(nameof(o.WhitePoint), Tr.T("PhotoCore_Error_WhitePointRange"));
        if (!Finite(o.Gamma) || o.Gamma <= 0) throw new ArgumentOutOfRangeException(nameof(o.Gamma), Tr.T("PhotoCore_Error_GammaPositive"));
        if (!Finite(o.MinInkThreshold) || o.MinInkThreshold < 0 || o.MinInkThreshold > 1) throw new ArgumentOutOfRangeException(nameof(o.MinInkThreshold), Tr.T("PhotoCore_Error_MinInkRange"));
        if (!Finite(o.DensityGain) || o.DensityGain < 0) throw new ArgumentOutOfRangeException(nameof(o.DensityGain), Tr.T("PhotoCore_Error_DensityGainNonNegative"));
        if (!Finite(o.AlphaCutoff) || o.AlphaCutoff < 0 || o.AlphaCutoff > 1) throw new ArgumentOutOfRangeException(nameof(o.AlphaCutoff), Tr.T("PhotoCore_Error_AlphaCutoffRange"));
        if (!Finite(o.DotDurationMs) || o.DotDurationMs < 0) throw new ArgumentOutOfRangeException(nameof(o.DotDurationMs), Tr.T("PhotoCore_Error_DotDurationNonNegative"));
        if (!Finite(o.MarkSpeed) || o.MarkSpeed < 0) throw new ArgumentOutOfRangeException(nameof(o.MarkSpeed), Tr.T("PhotoCore_Error_MarkSpeedNonNegative"));
        // Only order modes 0, 1 and 2 are accepted.
        if (o.DotOrderMode < 0 || o.DotOrderMode > 2) throw new ArgumentOutOfRangeException(nameof(o.DotOrderMode), Tr.T("PhotoCore_Error_DotOrderRange"));
        if (o.MaxGridCells <= 0 || o.MaxGridCells > _HardMaxGridCells) throw new ArgumentOutOfRangeException(nameof(o.MaxGridCells), string.Format(Tr.T("PhotoCore_Error_GridLimitRange"), _HardMaxGridCells));
        if (o.MaxOutputDots <= 0 || o.MaxOutputDots > _HardMaxOutputDots) throw new ArgumentOutOfRangeException(nameof(o.MaxOutputDots), string.Format(Tr.T("PhotoCore_Error_OutputDotLimitRange"), _HardMaxOutputDots));
        widthMm = o.WidthMm;
        heightMm = widthMm * ((double)h / w);
        if (!Finite(heightMm) || heightMm <= 0) throw new ArgumentOutOfRangeException(nameof(o.WidthMm), Tr.T("PhotoCore_Error_CalculatedHeightInvalid"));
        // Each grid axis has at least one cell, even when the pitch is larger than the object.
        double rw = Math.Max(1, Math.Round(widthMm / o.DotPitchMm));
        double rh = Math.Max(1, Math.Round(heightMm / o.DotPitchMm));
        if (!Finite(rw) || !Finite(rh) || rw > int.MaxValue || rh > int.MaxValue) throw new InvalidOperationException(Tr.T("PhotoCore_Error_GridSizeTooLarge"));
        gw = (int)rw; gh = (int)rh;
        long cells = checked((long)gw * gh);
        if (cells > o.MaxGridCells)
        {
            // The suggested pitch is the one at which a square grid over the same area would just
            // fit the cell limit.
            double suggestedMm = Math.Sqrt(widthMm * heightMm / o.MaxGridCells);
            throw new InvalidOperationException(string.Format(Tr.T("PhotoCore_Error_CandidateGridLimit"), cells, o.MaxGridCells, suggestedMm));
        }
        // The dot cap never exceeds the cell count, since each cell can produce at most one dot.
        maxDots = Math.Min(o.MaxOutputDots, (int)cells);
    }

    /// <summary>
    /// Averages each grid cell's pixel block into a mean tone, maps it to an ink level, and marks
    /// which cells are eligible for dots. It reports progress on the first gh units.
    /// </summary>
    private static void _Downsample2D(
        byte[] gray, byte[]? alpha, int w, int h, int gw, int gh,
        PhotoPointCloudOptions o, float[] ink, bool[] active, byte[]? tone, CancellationToken cancellationToken, int totalProgress)
    {
        double black = o.BlackPoint;
        double white = o.WhitePoint;
        double gamma = o.Gamma;
        double gain = o.DensityGain;
        double minInk = o.MinInkThreshold;
        double alphaCut = o.AlphaCutoff;
        for (int gy = 0; gy < gh; gy++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Block edges come from integer proportional division, computed in long to avoid
            // overflow. If the grid is finer than the image, the block is widened to one pixel.
            // Example: h 3, gh 5, gy 0 gives rows 0 to 1.
            int y0 = (int)((long)gy * h / gh), y1 = (int)((long)(gy + 1) * h / gh);
            if (y1 <= y0) y1 = y0 + 1;
            for (int gx = 0; gx < gw; gx++)
            {
                int x0 = (int)((long)gx * w / gw), x1 = (int)((long)(gx + 1) * w / gw);
                if (x1 <= x0) x1 = x0 + 1;
                long sum = 0, sumA = 0, ink8 = 0;
                int n = 0;
                for (int y = y0; y < y1; y++)
                {
                    int row = y * w;
                    for (int x = x0; x < x1; x++)
                    {
                        int p = row + x;
                        int gv = gray[p];
                        // Without alpha this is a plain average. With alpha, gray is weighted by
                        // alpha, so transparent pixels do not pull the tone.
                        if (alpha == null) { sum += gv; }
                        else
                        {
                            int a = alpha[p];
                            sumA += a;
                            ink8 += (long)gv * a;
                        }
                        n++;
                    }
                }
                double avgA, meanTone;
                if (alpha == null)
                {
                    avgA = 1.0;
                    meanTone = n > 0 ? sum / (255.0 * n) : 0;
                }
                else
                {
                    avgA = n > 0 ? (double)sumA / (255.0 * n) : 0;
                    // A fully transparent block has sumA 0, which gives tone 0 and avgA 0; the ink
                    // is then zeroed and the cell becomes inactive.
                    meanTone = sumA > 0 ? (double)ink8 / (255.0 * sumA) : 0;
                }
                int di = gy * gw + gx;
                // Stores the clamped mean tone before inversion and gain, as a byte for per-dot
                // power lookup.
                if (tone != null) tone[di] = (byte)Math.Round(Math.Max(0.0, Math.Min(1.0, meanTone)) * 255.0);
                // Example: tone 0.6, black 0.1, white 0.9 gives f 0.625; gamma 2 gives 0.390625;
                // with gain 1 and full opacity that is the ink level (0.609 if InvertGray is set).
                double f = (meanTone - black) / (white - black);
                if (f < 0) f = 0; else if (f > 1) f = 1;
                f = Math.Pow(f, gamma);
                if (o.InvertGray) f = 1.0 - f;
                f *= gain;
                // Partial transparency thins the ink in proportion to the block's average alpha.
                f *= avgA;
                if (f > 1) f = 1;
                // A cell is eligible only if it is opaque enough, its ink is above
                // MinInkThreshold, and the ink is strictly positive.
                bool useGrid = avgA >= alphaCut && f > minInk && f > 0;
                active[di] = useGrid;
                ink[di] = useGrid ? (float)f : 0f;
            }
            o.Progress?.Invoke(gy + 1, totalProgress);
        }
    }
    /// <summary>
    /// Adds error to a neighbour only if it lies inside the grid and is active. The unsigned casts
    /// also reject negative coordinates.
    /// </summary>
    private static void _DiffuseMasked(float[] err, bool[] active, int gw, int gh, int x, int y, float e)
    {
        if ((uint)x >= (uint)gw || (uint)y >= (uint)gh) return;
        int i = y * gw + x;
        if (!active[i]) return;
        err[i] += e;
    }
    private static void _OrderGridDots(List<_GridDot> dots, int mode, int seed, CancellationToken cancellationToken)
    {
        // Fewer than 3 dots, or mode 0, keeps the emission order unchanged.
        if (dots.Count < 3 || mode == 0) return;
        if (mode == 2)
        {
            // The LCG state is forced odd and then drives a Fisher–Yates shuffle, so a given seed
            // always gives the same order.
            uint state = (uint)seed | 1u;
            for (int i = dots.Count - 1; i > 0; i--)
            {
                if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                state = unchecked(state * 1664525u + 1013904223u);
                int other = (int)(state % (uint)(i + 1));
                (dots[i], dots[other]) = (dots[other], dots[i]);
            }
            return;
        }
        // Mode 1: dots are grouped into 25 phases by (Y mod 5, X mod 5), and each phase keeps its
        // serpentine emission order.
        const int Size = 5;
        var buckets = new List<_GridDot>[Size * Size];
        for (int i = 0; i < dots.Count; i++)
        {
            if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var d = dots[i];
            int phase = (d.Y % Size) * Size + (d.X % Size);
            (buckets[phase] ??= new List<_GridDot>()).Add(d);
        }
        var ordered = new List<_GridDot>(dots.Count);
        var used = new bool[Size * Size];
        // The seed picks which phase the search starts from.
        int start = (int)((uint)seed % (Size * Size));
        bool hasStart = false;
        _GridDot startDot = default;
        for (int step = 0; step < Size * Size; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int bestPhase = -1;
            bool bestFromEnd = false;
            double bestDistance = double.MinValue;
            for (int offset = 0; offset < Size * Size; offset++)
            {
                int candidate = (start + offset) % (Size * Size);
                var bucket = buckets[candidate];
                if (used[candidate] || bucket == null || bucket.Count == 0) continue;
                // The first phase taken is the first non-empty one found scanning from the seed's
                // phase.
                if (!hasStart)
                {
                    bestPhase = candidate; bestFromEnd = false; break;
                }
                double startD = _GridDistanceSquared(startDot, bucket[0]);
                double endD = _GridDistanceSquared(startDot, bucket[bucket.Count - 1]);
                // Every later pick is the unused phase whose farther end lies farthest from the
                // last dot placed, so consecutive phases begin well apart. Strictly greater means
                // ties go to the earliest candidate in scan order.
                double d = Math.Max(startD, endD);
                if (d > bestDistance) { bestDistance = d; bestPhase = candidate; bestFromEnd = endD > startD; }
            }
            if (bestPhase < 0) break;
            used[bestPhase] = true;
            var chosen = buckets[bestPhase];
            // When the far end is the bucket's last dot, the bucket is walked in reverse so it
            // starts at that far end.
            if (bestFromEnd)
                for (int i = chosen.Count - 1; i >= 0; i--)
                {
                    if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                    ordered.Add(chosen[i]);
                }
            else
                for (int i = 0; i < chosen.Count; i++)
                {
                    if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                    ordered.Add(chosen[i]);
                }
            startDot = ordered[ordered.Count - 1];
            hasStart = true;
            // Moves the scan start 7 phases along; after the first pick this only changes how ties
            // are broken.
            start = (bestPhase + 7) % (Size * Size);
        }
        // Each dot must appear exactly once in the new order before the list is replaced.
        if (ordered.Count != dots.Count) throw new InvalidOperationException(Tr.T("PhotoCore_Error_ReorderIntegrity"));
        dots.Clear();
        dots.AddRange(ordered);
    }
    /// <summary>
    /// Squared distance in grid cells; it is only used for comparisons, so the square root is
    /// skipped.
    /// </summary>
    private static double _GridDistanceSquared(_GridDot a, _GridDot b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }
    private static byte[] _Copy8BitPlane(Mat mat, CancellationToken cancellationToken)
    {
        // Accepts only non-empty single-channel 8-bit planes.
        if (mat is null || mat.Empty() || mat.Channels() != 1 || mat.ElemSize1() != 1) throw new InvalidDataException(Tr.T("PhotoCore_Error_InternalPlane8Bit"));
        var result = new byte[checked(mat.Width * mat.Height)];
        for (int y = 0; y < mat.Height; y++)
        {
            if ((y & 31) == 0) cancellationToken.ThrowIfCancellationRequested();
            // Copies row by row through each row's pointer, so padding at the end of a row is
            // never copied.
            Marshal.Copy(mat.Ptr(y), result, y * mat.Width, mat.Width);
        }
        return result;
    }
    /// <summary>
    /// The depth path's downsampling: the same block averaging as _Downsample2D, but options are
    /// clamped instead of validated, and the tone is kept as a float from 0 to 1.
    /// </summary>
    private static void _Downsample(byte[] gray, int w, int h, int gw, int gh,
                                    PhotoPointCloudOptions o, float[] ink, float[] tone)
    {
        double black = Math.Max(0, Math.Min(1, o.BlackPoint));
        // White is kept at least 0.001 above black, so the division below never divides by zero.
        double white = Math.Max(black + 1e-3, Math.Min(1, o.WhitePoint));
        double gamma = Math.Max(1e-3, o.Gamma);
        double gain = Math.Max(0, o.DensityGain);
        double minInk = Math.Max(0, Math.Min(1, o.MinInkThreshold));

        for (int gy = 0; gy < gh; gy++)
        {
            int y0 = (int)((long)gy * h / gh), y1 = (int)((long)(gy + 1) * h / gh);
            if (y1 <= y0) y1 = y0 + 1;
            for (int gx = 0; gx < gw; gx++)
            {
                int x0 = (int)((long)gx * w / gw), x1 = (int)((long)(gx + 1) * w / gw);
                if (x1 <= x0) x1 = x0 + 1;
                long sum = 0; int n = 0;
                for (int y = y0; y < y1; y++)
                {
                    int row = y * w;
                    for (int x = x0; x < x1; x++) { sum += gray[row + x]; n++; }
                }
                double meanTone = n > 0 ? sum / (255.0 * n) : 0;
                int idx = gy * gw + gx;
                tone[idx] = (float)meanTone;

                double f = (meanTone - black) / (white - black);
                if (f < 0) f = 0; else if (f > 1) f = 1;
                f = Math.Pow(f, gamma);
                double ink01 = o.InvertGray ? (1.0 - f) : f;
                ink01 *= gain;
                // The MinInkThreshold cut is applied after gain and before the ink is clamped to
                // 1.
                if (ink01 < minInk) ink01 = 0;
                if (ink01 > 1) ink01 = 1;
                ink[idx] = (float)ink01;
            }
        }
    }

    /// <summary>
    /// Bounds-checked error addition with no activity mask, used by Slice's Floyd–Steinberg pass.
    /// </summary>
    private static void _Diffuse(float[] err, int gw, int gh, int x, int y, float e)
    {
        if ((uint)x >= (uint)gw || (uint)y >= (uint)gh) return;
        err[y * gw + x] += e;
    }

    // --------------------------------------------------------- 模式排序
    private static void _OrderDots(List<_Dot> list, int mode, int seed)
    {
        int n = list.Count;
        if (n < 3 || mode == 0) return;

        // Mode 1 visits indices with a stride coprime to n, starting at seed mod n, which is a
        // permutation. Example n 10, stride 7, start 0: 0, 7, 4, 1, 8, 5, 2, 9, 6, 3.
        if (mode == 1)
        {
            int stride = _CoprimeStride(n);
            var ordered = new List<_Dot>(n);
            long idx = (uint)seed % (uint)n;
            for (int i = 0; i < n; i++)
            {
                ordered.Add(list[(int)idx]);
                idx = (idx + stride) % n;
            }
            list.Clear(); list.AddRange(ordered);   // n 次总访问，保证覆盖
            return;
        }

        // Any mode other than 0 or 1 uses the same seeded LCG Fisher–Yates shuffle as the 2D path.
        uint state = (uint)seed | 1u;  // 其余模式：Fisher-Yates 洗牌
        for (int i = n - 1; i > 0; i--)
        {
            state = unchecked(state * 1664525u + 1013904223u);
            int j = (int)(state % (uint)(i + 1));
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>
    /// Searches outward from about 0.618 × n for a stride between 2 and n − 1 that is coprime to n.
    /// Example: n 10 starts at 6, which is rejected, and returns 7.
    /// </summary>
    private static int _CoprimeStride(int n)
    {
        // 黄金比例 n*0.618 起点，上下交替试到与 n 互素（stride=1 兜底恒互素）
        int s = (int)(n * 0.6180339887);
        if (s < 2) s = 2;
        for (int k = 0; k < n; k++)
        {
            int a = s + k;
            if (a < n && _Gcd(a, n) == 1) return a;
            int b = s - k;
            if (b > 1 && _Gcd(b, n) == 1) return b;
        }
        // Reached only when no such stride exists; stride 1 is always coprime and just keeps the
        // existing order.
        return 1;
    }

    /// <summary>
    /// Euclid's algorithm; callers pass only positive values.
    /// </summary>
    private static int _Gcd(int a, int b) { while (b != 0) { int t = b; b = a % b; a = t; } return a; }

    /// <summary>线性反转映射：gray 0(黑/深) → 功率 100；gray 255(白/浅) → 功率 0。</summary>
    private static byte[] _LinearGrayPowerTable()
    {
        var t = new byte[256];
        for (int g = 0; g < 256; g++)
            t[g] = (byte)(100 - (g * 100 / 255));
        return t;
    }

    // ---------------------------------------------------- 网格中心 mm 坐标
    private static double _GridX(int gx, int gw, double widthMm) => (gx + 0.5) / gw * widthMm - widthMm / 2.0;
    /// <summary>
    /// Flips Y so that grid row 0, the top image row, becomes the largest positive Y.
    /// </summary>
    private static double _GridY(int gy, int gh, double heightMm) => (0.5 - (gy + 0.5) / gh) * heightMm;

}
