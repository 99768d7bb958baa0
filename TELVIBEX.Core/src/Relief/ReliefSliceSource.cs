/*
 * Stores a relief mesh as compressed bytes and slices it into stacks of planar sections. Capture
 * and FitReplacement place the mesh so that its top sits at Z 0, and record the original
 * thickness. Slice and SliceByLayerHeight decode the mesh and stretch it in Z to the requested
 * thickness. They then pass it to ReliefSlicer.CaptureStack with a custom stock outline. Each
 * section keeps its cut edges as Deflate-compressed runs of four doubles, which ReadEdges decodes
 * again.
 */
using System.Collections;
using System.IO.Compression;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief;

[SerializeType]
public sealed class ReliefSliceSource
{
    [SerializeMember] public byte[] MeshData { get; set; }
    [SerializeMember] public double ThicknessMm { get; set; }
    [SerializeMember] public double? WorldTopZMm { get; set; }

    /// <summary>
    /// Top is the mesh's highest Z unless a relief run gives a finite stock top. Bottom takes
    /// whichever is lower, the mesh or the stock bottom. Vertices are then shifted so that (cx, cy)
    /// becomes the origin and top becomes Z 0, which is the frame SliceCore expects.
    /// </summary>
    public static ReliefSliceSource Capture(
        IReadOnlyList<(Pnt, Pnt, Pnt)> triangles, ReliefSliceOptions options, double cx, double cy)
    {
        var raw = IndexedMesh.FromTriangles(triangles);
        double top = raw.Vertices.Max(p => p.Z);
        double bottom = raw.Vertices.Min(p => p.Z);
        if (options.Relief && double.IsFinite(options.StockTopZMm)) top = options.StockTopZMm;
        if (options.Relief && double.IsFinite(options.StockBottomZMm))
            bottom = Math.Min(bottom, options.StockBottomZMm);
        return new()
        {
            ThicknessMm = top - bottom,
            WorldTopZMm = top,
            MeshData = XMeshCodec.Encode(new IndexedMesh(raw.Vertices
                .Select(p => new Pnt(p.X - cx, p.Y - cy, p.Z - top)).ToArray(), raw.Indices)),
        };
    }

    /// <summary>
    /// Footprint rings are flat x, y pairs, so even positions feed xs and odd positions feed ys.
    /// The mesh bounding box is mapped linearly onto the footprint box. In Z, zmax becomes 0 and
    /// zmin becomes -thickness: with zmin 0, zmax 5 and thickness 2, z 5 maps to 0 and z 0 maps to
    /// -2. WorldTopZMm stays null here.
    /// </summary>
    public static ReliefSliceSource FitReplacement(
        IReadOnlyList<(Pnt, Pnt, Pnt)> triangles, double[][] footprint, double thickness)
    {
        var raw = IndexedMesh.FromTriangles(triangles);
        double xmin = raw.Vertices.Min(p => p.X), xmax = raw.Vertices.Max(p => p.X);
        double ymin = raw.Vertices.Min(p => p.Y), ymax = raw.Vertices.Max(p => p.Y);
        double zmin = raw.Vertices.Min(p => p.Z), zmax = raw.Vertices.Max(p => p.Z);
        double[] xs = footprint.SelectMany(r => r.Where((_, i) => i % 2 == 0)).ToArray();
        double[] ys = footprint.SelectMany(r => r.Where((_, i) => i % 2 == 1)).ToArray();
        if (xs.Length == 0 || xmax <= xmin || ymax <= ymin || zmax <= zmin)
            throw new InvalidOperationException("原图或模型没有可用的浮雕厚度。");
        double left = xs.Min(), width = xs.Max() - left, low = ys.Min(), height = ys.Max() - low;
        return new()
        {
            ThicknessMm = thickness,
            MeshData = XMeshCodec.Encode(new IndexedMesh(raw.Vertices.Select(p => new Pnt(
                left + (p.X - xmin) * width / (xmax - xmin),
                low + (p.Y - ymin) * height / (ymax - ymin),
                (p.Z - zmax) * thickness / (zmax - zmin))).ToArray(), raw.Indices)),
        };
    }

    public ReliefSliceStackData Slice(
        double thickness, int count, double[][] stock,
        Action<int, int>? progress, CancellationToken ct)
    {
        if (count <= 0) throw new ArgumentException("请输入有效的层数。");
        // Spacing is thickness/(count-1), so the planes reach both ends: thickness 4 with count 5
        // gives 1 mm. A count of 1 divides by 1 and yields a layer height equal to the thickness.
        return SliceCore(thickness, thickness / Math.Max(1, count - 1), count, stock, progress, ct);
    }

    public ReliefSliceStackData SliceByLayerHeight(
        double thickness, double layerHeight, double[][] stock,
        Action<int, int>? progress, CancellationToken ct)
        => SliceCore(thickness, layerHeight, null, stock, progress, ct);

    private ReliefSliceStackData SliceCore(
        double thickness, double layerHeight, int? count, double[][] stock,
        Action<int, int>? progress, CancellationToken ct)
    {
        if (!double.IsFinite(thickness) || thickness <= 0 ||
            !double.IsFinite(layerHeight) || layerHeight <= 0 ||
            !double.IsFinite(ThicknessMm) || ThicknessMm <= 0)
            throw new ArgumentException("请输入有效的厚度和层高。");
        // Rejects a plane count that could not fit in an int.
        if (thickness / layerHeight > int.MaxValue)
            throw new ArgumentException("层数超过图纸可表示的范围。");
        ct.ThrowIfCancellationRequested();
        var raw = XMeshCodec.Decode(MeshData);
        // Z is rescaled from the stored thickness to the requested one, for example stored 10 and
        // requested 5 gives 0.5. The stock therefore spans 0 down to -thickness, matching
        // StockTopZMm and StockBottomZMm below.
        double scale = thickness / ThicknessMm;
        var triangles = new IndexedMesh(raw.Vertices.Select(p => new Pnt(p.X, p.Y, p.Z * scale)).ToArray(),
            raw.Indices).ToTriangles();
        var options = new ReliefSliceOptions
        {
            LayerHeightMm = layerHeight, MaxLayers = count ?? int.MaxValue, Relief = true,
            FrameShape = ReliefFrameShape.Custom,
            CustomStockContours = stock, StockTopZMm = 0, StockBottomZMm = -thickness, Progress = progress,
        };
        var captured = ReliefSlicer.CaptureStack(triangles, options, ct);
        // A stack of any other size is refused instead of being returned short.
        if (count.HasValue && captured.Sections.Length != count.Value)
            throw new InvalidOperationException("未能生成指定层数，原切片保持不变。");
        // Copies the captured record, linking it back to this source and to the inputs actually
        // used.
        return captured with { Source = this, ThicknessMm = thickness, LayerHeight = layerHeight };
    }
}

internal sealed class ReliefOpenModelContourException(int layerNumber)
    : InvalidOperationException(Resources.Localization.Tr.F(
        "Relief_StackOpenModelLayer", layerNumber));

[SerializeType]
public sealed class ReliefSliceSection
{
    [SerializeMember] public int Index { get; set; }
    [SerializeMember] public double ZMm { get; set; }
    [SerializeMember] public byte[] Data { get; set; }

    public ReliefSliceSection() { }

    /// <summary>
    /// Stores closed rings of flat x, y pairs as their edges; each ring's last point joins back to
    /// its first.
    /// </summary>
    internal ReliefSliceSection(int index, double z, double[][] rings)
    {
        Index = index;
        ZMm = z;
        Data = Encode(index, z, rings.SelectMany(r => Enumerable.Range(0, r.Length / 2).Select(i =>
        {
            // Integer division drops an odd trailing value. j wraps to 0 on the last point, so
            // three points give edges 0-1, 1-2 and 2-0.
            int j = (i + 1) % (r.Length / 2);
            return new[] { r[2 * i], r[2 * i + 1], r[2 * j], r[2 * j + 1] };
        }))).Data;
    }

    internal static ReliefSliceSection Encode(int index, double z, IEnumerable<double[]> edges)
    {
        using MemoryStream memory = new();
        // leaveOpen keeps memory usable after the deflate stream is disposed. The inner using
        // block must close first so the compressed data is flushed before ToArray runs.
        using (DeflateStream zip = new(memory, CompressionLevel.Fastest, leaveOpen: true))
        using (BinaryWriter writer = new(zip))
        {
            foreach (double[] e in edges)
                foreach (double value in e) writer.Write(value);
        }
        return new ReliefSliceSection { Index = index, ZMm = z, Data = memory.ToArray() };
    }

    public IEnumerable<double[]> ReadEdges()
    {
        using MemoryStream memory = new(Data, writable: false);
        using DeflateStream zip = new(memory, CompressionMode.Decompress);
        using BinaryReader reader = new(zip);
        // Each edge is 32 bytes: four 8-byte doubles in the order x1, y1, x2, y2. The inner loop
        // keeps reading because Read may return fewer bytes than were asked for. Running out
        // exactly on a record boundary ends the sequence, while a partial record throws. Decoding
        // is lazy and starts only when the result is enumerated.
        byte[] record = new byte[32];
        while (true)
        {
            int total = 0;
            while (total < record.Length)
            {
                int read = zip.Read(record, total, record.Length - total);
                if (read == 0) break;
                total += read;
            }
            if (total == 0) yield break;
            if (total != record.Length) throw new InvalidDataException("Incomplete relief section.");
            yield return [
                BitConverter.ToDouble(record, 0), BitConverter.ToDouble(record, 8),
                BitConverter.ToDouble(record, 16), BitConverter.ToDouble(record, 24)];
        }
    }
}

public sealed record ReliefSliceStackData(
    ReliefSliceSection[] Sections, double[][] Stock, double[][] Footprint,
    double CenterX, double CenterY, double LayerHeight,
    ReliefSliceSource? Source = null, double ThicknessMm = 0,
    double? WorldTopZMm = null);
