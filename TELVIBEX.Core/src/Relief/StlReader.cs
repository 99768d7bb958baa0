/*
 * Turns an STL file into a list of three-point triangles. ReadCore picks the binary layout when
 * the header's triangle count matches the file length and otherwise parses text. Oversized binary
 * files fail unless the model-import entry asked for planar-base compaction, which hands the open
 * stream to StlPlanarBaseCompactor. ReadBinaryTriangle is shared with that compactor. Progress
 * callbacks receive bytes processed and file length.
 */
using System.Globalization;
using System.IO;
using System.Text;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief;

/// <summary>Reads ASCII or binary STL. Returns triangles in XY Z space (OCC Pnt).</summary>
public static class StlReader
{
    public static List<(Occt.Pnt P0, Occt.Pnt P1, Occt.Pnt P2)> Read(string path) =>
        Read(path, null, int.MaxValue);

    public static List<(Occt.Pnt P0, Occt.Pnt P1, Occt.Pnt P2)> Read(string path, Action<long, long>? progress,
        int maximumTriangleCount = int.MaxValue)
        => ReadCore(path, progress, maximumTriangleCount, false);

    /// <summary>Model import path with safety limit (prevents OOM from very large STL).</summary>
    public static List<(Occt.Pnt P0, Occt.Pnt P1, Occt.Pnt P2)> ReadForModelImport(
        string path, Action<long, long>? progress = null, int maximumTriangleCount = 2_000_000)
        => ReadCore(path, progress, Math.Min(maximumTriangleCount, 2_000_000), true);

    /// <summary>
    /// compactPlanarBase is true only from ReadForModelImport, whose limit is at most 2,000,000.
    /// </summary>
    private static List<(Occt.Pnt P0, Occt.Pnt P1, Occt.Pnt P2)> ReadCore(
        string path, Action<long, long>? progress, int maximumTriangleCount, bool compactPlanarBase)
    {
        if (maximumTriangleCount <= 0) throw new ArgumentOutOfRangeException(nameof(maximumTriangleCount));
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        long total = fs.Length;
        progress?.Invoke(0, total);

        // Binary is assumed only if 84 + 50 * count equals the file length exactly; a zero count
        // or any mismatch goes to ASCII parsing.
        if (total >= 84)
        {
            var header = new byte[84];
            fs.ReadExactly(header);
            uint tri = BitConverter.ToUInt32(header, 80);
            long expected = 84L + (long)tri * 50;
            if (expected == total && tri > 0)
            {
                if (tri > (uint)maximumTriangleCount)
                {
                    // The 256 MiB cap bounds the count near 5,368,707, so the cast to int below
                    // cannot overflow.
                    if (compactPlanarBase && total <= 256L * 1024 * 1024)
                        return StlPlanarBaseCompactor.Read(fs, (int)tri, maximumTriangleCount, progress);
                    throw new InvalidDataException(Tr.T("Stl_Error_TooManyTriangles"));
                }
                return ReadBinary(fs, (int)tri, total, progress);
            }
        }

        // Rewinds past any header bytes already consumed so text parsing starts at the beginning.
        fs.Position = 0;
        return ReadAscii(fs, total, progress, maximumTriangleCount);
    }

    /// <summary>Reads mesh and removes degenerate triangles and duplicate-position seams.</summary>
    public static List<(Occt.Pnt P0, Occt.Pnt P1, Occt.Pnt P2)> ReadForImport(
        string path, out StlMeshRepairResult repair, Action<long, long>? progress = null)
    {
        // Read applies no triangle limit and no base compaction before repair.
        repair = StlMeshRepair.Repair(Read(path, progress));
        return repair.Triangles;
    }

    private static List<(Occt.Pnt, Occt.Pnt, Occt.Pnt)> ReadBinary(Stream stream, int triangleCount, long totalBytes,
        Action<long, long>? progress)
    {
        var list = new List<(Occt.Pnt, Occt.Pnt, Occt.Pnt)>(triangleCount);
        using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        int step = Math.Max(1, triangleCount / 100);
        for (int i = 0; i < triangleCount; i++)
        {
            list.Add(ReadBinaryTriangle(br));
            int n = i + 1;
            if (n == triangleCount || n % step == 0)
                progress?.Invoke(Math.Min(totalBytes, 84 + (long)n * 50), totalBytes);
        }
        return list;
    }

    /// <summary>Reads the 50-byte binary STL triangle layout after the caller has checked the total length.</summary>
    internal static (Occt.Pnt, Occt.Pnt, Occt.Pnt) ReadBinaryTriangle(BinaryReader br)
    {
        // The stored normal is skipped, so face orientation comes only from vertex order.
        for (int j = 0; j < 3; j++) br.ReadSingle();
        var p0 = ReadPoint(br);
        var p1 = ReadPoint(br);
        var p2 = ReadPoint(br);
        // The 2-byte attribute ends the 50-byte record: 12 normal + 36 vertex + 2 bytes.
        br.ReadUInt16();
        return (p0, p1, p2);
    }

    private static Occt.Pnt ReadPoint(BinaryReader br) =>
        new(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

    private static List<(Occt.Pnt, Occt.Pnt, Occt.Pnt)> ReadAscii(Stream stream, long totalBytes, Action<long, long>? progress,
        int maximumTriangleCount)
    {
        var list = new List<(Occt.Pnt, Occt.Pnt, Occt.Pnt)>();
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 1 << 20, leaveOpen: true);
        // Every three parsed vertex lines form one triangle whatever facet or loop keywords
        // surround them; state counts vertices taken so far.
        Occt.Pnt? pending = null;
        Occt.Pnt p1 = default;
        int state = 0;
        int lines = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            string t = line.Trim();
            if (t.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
            {
                var parts = t.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // A vertex line that fails to parse is skipped and does not advance state.
                if (parts.Length >= 4 &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y) &&
                    double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                {
                    var p = new Occt.Pnt(x, y, z);
                    if (state == 0) { pending = p; state = 1; }
                    else if (state == 1) { p1 = p; state = 2; }
                    else
                    {
                        // The limit is checked before each add, so the list never exceeds
                        // maximumTriangleCount.
                        if (list.Count >= maximumTriangleCount)
                            throw new InvalidDataException(Tr.T("Stl_Error_TooManyTriangles"));
                        list.Add((pending!.Value, p1, p));
                        state = 0;
                    }
                }
            }
            // Progress every 1024 lines uses the stream position, which runs ahead of parsing
            // because of buffering, hence the clamp.
            if ((++lines & 1023) == 0)
                progress?.Invoke(Math.Min(stream.Position, totalBytes), totalBytes);
        }
        progress?.Invoke(totalBytes, totalBytes);
        return list;
    }
}
