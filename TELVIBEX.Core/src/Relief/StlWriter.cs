using System.IO;
using System.Text;

namespace TELVIBEX.Core.Relief;

/// <summary>
/// Binary STL export. Each triangle is a tuple of three <see cref="Occt.Pnt"/> vertices (OCC coordinate
/// frame); normals are recomputed with the cross product, which renderers and CAD tools expect.
/// </summary>
public static class StlWriter
{
    /// <param name="path">Destination STL file.</param>
    /// <param name="tris">Triangle list (one tuple per face).</param>
    /// <param name="progress">Called with completed vs total triangle counts (UI may marshal to its thread).</param>
    public static void WriteBinary(string path, IReadOnlyList<(Occt.Pnt P0, Occt.Pnt P1, Occt.Pnt P2)> tris,
        Action<int, int>? progress = null)
    {
        // An empty path is also reported as ArgumentNullException.
        if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
        if (tris == null) throw new ArgumentNullException(nameof(tris));

        // Create truncates an existing file.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        using var bw = new BinaryWriter(fs);
        var header = new byte[80];
        // Standard 80-byte header; content is informational (tools are expected to ignore it).
        byte[] comment = Encoding.ASCII.GetBytes("TELVIBEX merged mesh (binary STL)");
        Array.Copy(comment, header, Math.Min(comment.Length, 80));
        bw.Write(header);
        bw.Write((uint)tris.Count);
        // Reports roughly every 2%. An empty list still writes a valid 84-byte file with count 0.
        int step = Math.Max(1, tris.Count / 50);
        if (progress != null) progress(0, tris.Count);
        for (int i = 0; i < tris.Count; i++)
        {
            var (p0, p1, p2) = tris[i];
            double ux = p1.X - p0.X, uy = p1.Y - p0.Y, uz = p1.Z - p0.Z;
            double vx = p2.X - p0.X, vy = p2.Y - p0.Y, vz = p2.Z - p0.Z;
            // The normal is (p1 − p0) × (p2 − p0), so vertices counter-clockwise seen from outside
            // give an outward normal.
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A near-zero-area triangle gets +Z instead of a NaN normal.
            if (nl > 1e-12) { nx /= nl; ny /= nl; nz /= nl; }
            else { nx = ny = 0; nz = 1; }
            bw.Write((float)nx); bw.Write((float)ny); bw.Write((float)nz);
            // Binary STL stores single precision, so coordinates lose precision here.
            bw.Write((float)p0.X); bw.Write((float)p0.Y); bw.Write((float)p0.Z);
            bw.Write((float)p1.X); bw.Write((float)p1.Y); bw.Write((float)p1.Z);
            bw.Write((float)p2.X); bw.Write((float)p2.Y); bw.Write((float)p2.Z);
            bw.Write((ushort)0); // attribute byte count (unused)
            int n = i + 1;
            if (n < tris.Count && n % step == 0) progress?.Invoke(n, tris.Count);
        }
        bw.Flush();
        progress?.Invoke(tris.Count, tris.Count);
    }
}
