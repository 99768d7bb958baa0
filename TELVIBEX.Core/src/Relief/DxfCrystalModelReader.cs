/*
 * Parses an ASCII DXF file into a crystal model that holds either triangles or loose 3D points.
 * Read walks the file as code/value line pairs and collects each entity's values in an Entity
 * until the next code 0 arrives. FlushEntity then commits that entity: POINT entities go to the
 * point list, 3DFACE entities become triangles, and POLYLINE/VERTEX records build a Polyface.
 * FlushPolyface turns the Polyface's faces into triangles at SEQEND, at the next POLYLINE or at
 * the end of the file. Only entities inside the ENTITIES section are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>Source crystal geometry shared by point-cloud and scan-path generators.</summary>
    public static class DxfCrystalModelReader
    {
        /// <summary>
        /// The LAS reader applies this same point ceiling. The triangle limit also caps the number
        /// of polyface face records.
        /// </summary>
        public const int MaximumPointCount = 2000000;
        public const int MaximumTriangleCount = 2000000;

        public static DxfCrystalModel Read(
            string path,
            Action<long, long> progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("DXF path is required.", nameof(path));
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("DXF file was not found.", path);
            if (info.Length > 256L * 1024 * 1024) throw new InvalidDataException("DXF exceeds the x86 source limit (256 MB).");

            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The first 22 bytes are checked for the binary sentinel, which is 18 characters long,
            // so a shorter read cannot match. The stream is then rewound so the text reader starts
            // at byte 0.
            Span<byte> signature = stackalloc byte[22];
            int signatureCount = file.Read(signature);
            file.Position = 0;
            if (signatureCount >= 18 &&
                Encoding.ASCII.GetString(signature[..signatureCount]).StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
                throw new InvalidDataException("Binary DXF is not supported by the crystal importer. Save it as ASCII DXF first.");

            // The reader uses a 64 KiB buffer and detects a byte-order mark, falling back to
            // Encoding.Default. leaveOpen keeps file readable for progress positions.
            using var reader = new StreamReader(file, Encoding.Default, true, 1 << 16, true);
            var result = new DxfCrystalModel();
            var entity = new Entity();
            Polyface? polyface = null;
            // inSection is true only between a SECTION marker and the code 2 pair that names it.
            // inEntities stays true until ENDSEC.
            bool inEntities = false, inSection = false;
            long pairCount = 0;
            progress?.Invoke(0, info.Length);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? codeLine = reader.ReadLine();
                if (codeLine is null) break;
                string? valueLine = reader.ReadLine();
                // Lines are consumed strictly in pairs, so a final code with no value line fails
                // the whole read.
                if (valueLine is null) throw new InvalidDataException("DXF ended in the middle of a group-code pair.");
                pairCount++;
                // A code line that is not an integer drops the whole pair, which keeps the reader
                // aligned on the next pair.
                if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) continue;
                string value = valueLine.Trim();

                if (code == 0)
                {
                    // Code 0 ends the previous entity, so its values are committed before a new
                    // Entity replaces it. For SEQEND, the last VERTEX is flushed first and only
                    // then is the polyface closed.
                    FlushEntity(entity, ref polyface, result);
                    entity = new Entity { Type = value.ToUpperInvariant() };
                    if (entity.Type == "SECTION") inSection = true;
                    else if (entity.Type == "ENDSEC") { inEntities = false; inSection = false; }
                    else if (entity.Type == "SEQEND") FlushPolyface(ref polyface, result);
                }
                else if (inSection && code == 2)
                {
                    // Any other section name turns inEntities off, so geometry in those sections
                    // is ignored.
                    inEntities = string.Equals(value, "ENTITIES", StringComparison.OrdinalIgnoreCase);
                    inSection = false;
                }
                else if (inEntities)
                {
                    // An entity counts as part of ENTITIES only once it receives a non-zero pair
                    // there. An entity that gets no values is never committed.
                    entity.InEntities = true;
                    ReadEntityValue(entity, code, value);
                }

                // Progress fires every 4096 pairs. file.Position can run ahead of the parse by up
                // to one reader buffer, so it is clamped to the file length.
                if ((pairCount & 0xFFF) == 0)
                    progress?.Invoke(Math.Min(info.Length, file.Position), info.Length);
            }

            FlushEntity(entity, ref polyface, result);
            FlushPolyface(ref polyface, result);
            progress?.Invoke(info.Length, info.Length);
            // When a mesh was found, the points are dropped, so the result never holds both.
            if (result.Triangles.Count > 0) result.Points.Clear();
            if (result.Triangles.Count == 0 && result.Points.Count == 0)
                throw new InvalidDataException("DXF does not contain 3D POINT entities or a POLYLINE polyface mesh.");
            return result;
        }

        /// <summary>
        /// Code 70 holds the flag word and codes 71–74 hold face indices. Codes 10–13, 20–23 and
        /// 30–33 give X, Y and Z for up to four corners.
        /// </summary>
        private static void ReadEntityValue(Entity entity, int code, string value)
        {
            // On failure, int.TryParse writes 0, so an unreadable 70 clears the flags.
            if (code == 70) { int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out entity.Flags); return; }
            if (code is >= 71 and <= 74)
            { int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out entity.Indices[code - 71]); return; }

            // Corner n occupies slots 3n to 3n+2. For example, code 21 (Y of the second corner)
            // maps to slot 4.
            int slot = code switch
            { 10 => 0, 20 => 1, 30 => 2, 11 => 3, 21 => 4, 31 => 5, 12 => 6, 22 => 7, 32 => 8, 13 => 9, 23 => 10, 33 => 11, _ => -1 };
            // An unparseable or infinite value leaves the slot unchanged, usually null, which
            // makes TryPoint reject that corner.
            if (slot >= 0 && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double coordinate) &&
                double.IsFinite(coordinate))
                entity.Coordinates[slot] = coordinate;
        }

        private static void FlushEntity(Entity entity, ref Polyface? polyface, DxfCrystalModel result)
        {
            if (!entity.InEntities) return;
            switch (entity.Type)
            {
                case "POLYLINE":
                    FlushPolyface(ref polyface, result);
                    // Flag 64 marks a polyface mesh. Any other polyline gets a disabled Polyface,
                    // so its vertices are skipped.
                    polyface = new Polyface { Enabled = (entity.Flags & 64) != 0 };
                    break;
                case "VERTEX" when polyface?.Enabled == true:
                    // Vertex flag 128 without 64 marks a face record that carries indices. Any
                    // other vertex with full coordinates is a mesh position.
                    if ((entity.Flags & 128) != 0 && (entity.Flags & 64) == 0)
                    {
                        // A zero index means an unused corner, so the face 1,2,3,0 keeps three
                        // indices.
                        var indices = NonZeroIndices(entity.Indices);
                        if (indices.Length >= 3)
                        {
                            if (polyface.Faces.Count >= MaximumTriangleCount)
                                throw new InvalidDataException($"DXF polyface record count exceeds the x86 limit ({MaximumTriangleCount:N0}).");
                            polyface.Faces.Add(indices);
                        }
                    }
                    else if (TryPoint(entity.Coordinates, 0, out Pnt meshPoint))
                    {
                        if (polyface.Vertices.Count >= 3000000)
                            throw new InvalidDataException($"DXF vertex count exceeds the x86 limit ({3000000:N0}).");
                        polyface.Vertices.Add(meshPoint);
                    }
                    break;
                case "POINT" when TryPoint(entity.Coordinates, 0, out Pnt point):
                    if (result.Points.Count >= MaximumPointCount)
                        throw new InvalidDataException($"DXF point count exceeds the x86 limit ({MaximumPointCount:N0}).");
                    result.Points.Add(point);
                    break;
                case "3DFACE":
                    Add3dFace(entity.Coordinates, result.Triangles);
                    break;
            }
        }

        /// <summary>
        /// Builds triangles from the face records, then always resets polyface to null so that
        /// later VERTEX records cannot attach to it.
        /// </summary>
        private static void FlushPolyface(ref Polyface? polyface, DxfCrystalModel result)
        {
            if (polyface?.Enabled == true && polyface.Vertices.Count > 0)
            {
                foreach (int[] indices in polyface.Faces)
                {
                    var face = new List<Pnt>(4);
                    foreach (int signedIndex in indices)
                    {
                        // Indices are 1-based and their sign is dropped, so -3 and 3 both select
                        // Vertices[2]. Widening to long keeps Math.Abs from overflowing on
                        // int.MinValue.
                        long index = Math.Abs((long)signedIndex) - 1;
                        // A single index outside the vertex list discards the whole face.
                        if (index < 0 || index >= polyface.Vertices.Count) { face.Clear(); break; }
                        Pnt vertex = polyface.Vertices[(int)index];
                        // Consecutive repeated corners collapse, so the quad 1,2,3,3 becomes the
                        // triangle 1,2,3.
                        if (face.Count == 0 || !Same(face[^1], vertex)) face.Add(vertex);
                    }
                    if (face.Count < 3) continue;
                    AddTriangle(result.Triangles, face[0], face[1], face[2]);
                    // A quad is split into the fan (0,1,2) and (0,2,3). The second triangle is
                    // skipped when the fourth corner equals the first.
                    if (face.Count >= 4 && !Same(face[0], face[3]))
                        AddTriangle(result.Triangles, face[0], face[2], face[3]);
                }
            }
            polyface = null;
        }

        private static void Add3dFace(double?[] coordinates, List<(Pnt A, Pnt B, Pnt C)> triangles)
        {
            // The first three corners must be complete and the fourth is optional. When the fourth
            // repeats the third, only one triangle is added.
            if (!TryPoint(coordinates, 0, out Pnt a) || !TryPoint(coordinates, 3, out Pnt b) || !TryPoint(coordinates, 6, out Pnt third)) return;
            AddTriangle(triangles, a, b, third);
            if (TryPoint(coordinates, 9, out Pnt fourth) && !Same(third, fourth) && !Same(a, fourth))
                AddTriangle(triangles, a, third, fourth);
        }

        private static void AddTriangle(List<(Pnt, Pnt, Pnt)> triangles, Pnt a, Pnt b, Pnt c)
        {
            // A triangle with two coincident corners is dropped silently and does not count toward
            // the limit.
            if (Same(a, b) || Same(b, c) || Same(a, c)) return;
            if (triangles.Count >= MaximumTriangleCount)
                throw new InvalidDataException($"DXF face count exceeds the x86 limit ({MaximumTriangleCount:N0}).");
            triangles.Add((a, b, c));
        }

        private static bool TryPoint(double?[] values, int offset, out Pnt point)
        {
            point = default;
            if (!values[offset].HasValue || !values[offset + 1].HasValue || !values[offset + 2].HasValue) return false;
            point = new Pnt(values[offset]!.Value, values[offset + 1]!.Value, values[offset + 2]!.Value);
            return true;
        }

        private static int[] NonZeroIndices(int[] indices)
        {
            var result = new List<int>(4);
            foreach (int index in indices) if (index != 0) result.Add(index);
            return result.ToArray();
        }

        /// <summary>
        /// Uses an absolute per-axis tolerance of 1e-12, regardless of model scale.
        /// </summary>
        private static bool Same(Pnt a, Pnt b) =>
            Math.Abs(a.X - b.X) < 1e-12 && Math.Abs(a.Y - b.Y) < 1e-12 && Math.Abs(a.Z - b.Z) < 1e-12;

        /// <summary>
        /// Holds one entity's values between code 0 markers. Null coordinates separate "not given"
        /// from zero, and a zero index means an unused corner.
        /// </summary>
        private sealed class Entity
        {
            internal bool InEntities;
            internal int Flags;
            internal string Type = string.Empty;
            internal readonly double?[] Coordinates = new double?[12];
            internal readonly int[] Indices = new int[4];
        }

        private sealed class Polyface
        {
            internal bool Enabled;
            internal readonly List<Pnt> Vertices = new();
            internal readonly List<int[]> Faces = new();
        }
    }
}
