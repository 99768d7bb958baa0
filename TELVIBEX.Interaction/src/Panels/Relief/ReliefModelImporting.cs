/*
 * Loads triangle meshes for relief import and rescales them uniformly. Read resolves the path with
 * ResolveModelPath and then picks a reader by extension. STL goes straight to StlReader before any
 * size check. Every other format must stay under a byte cap: DXF point clouds and LAS are
 * rejected, MAX is converted to a temporary OBJ, and OBJ data is capped by a total triangle count.
 * TryScaleUniform scales a triangle list about its bounding-box center. The result and progress
 * classes carry the outcome and summary texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public static class ReliefMeshFileReader
{
    /// <summary>
    /// 256 MB, the value the size error prints, checked against the source file for every format
    /// except STL.
    /// </summary>
    private const long MaxFileBytes = 268435456L;
    /// <summary>
    /// Counts triangles summed over all bodies of one OBJ import, not per body.
    /// </summary>
    private const int MaxTriangles = 2000000;

    /// <summary>
    /// Returns a full path, swapping a .mtl file for the .obj of the same name, which must exist;
    /// other files are not checked for existence here.
    /// </summary>
    public static string ResolveModelPath(string filePath)
    {
        var path = Path.GetFullPath(filePath);
        if (string.Equals(Path.GetExtension(path), ".mtl", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "scene.mtl" becomes "scene.obj" in the same folder.
            path = Path.ChangeExtension(path, ".obj");
            if (!File.Exists(path))
                throw new FileNotFoundException(TELVIBEX.Resources.Localization.Tr.T("ReliefImport_MtlNeedsObj"));
        }
        var extension = Path.GetExtension(path);
        // LAS passes here so that Read can reject it with a message specific to point data.
        if (!string.Equals(extension, ".stl", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".obj", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".las", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(extension, ".max", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Tr.T("ReliefImport_MeshFormatsOnly"));
        return path;
    }

    /// <summary>
    /// The progress callback receives (done, total).
    /// </summary>
    public static List<(Pnt P1, Pnt P2, Pnt P3)> Read(string path, Action<long, long>? progress = null)
    {
        path = ResolveModelPath(path);
        var extension = Path.GetExtension(path);
        if (string.Equals(extension, ".stl", StringComparison.OrdinalIgnoreCase))
            return StlReader.Read(path, progress, int.MaxValue);
        // For MAX, the length and the later progress total come from the .max file, not from the
        // converted OBJ.
        var sourceLength = new FileInfo(path).Length;
        if (sourceLength > MaxFileBytes)
            throw new InvalidDataException($"{Tr.T("ReliefImport_MeshTooLarge")} Actual: {sourceLength / 1024.0 / 1024.0:0.0} MB; x86 limit: {MaxFileBytes / 1024 / 1024} MB / {MaxTriangles:N0} faces.");
        if (string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase))
        {
            var model = DxfCrystalModelReader.Read(path, progress, default);
            if (model.IsPointCloud) throw new InvalidDataException("DXF contains engraving points rather than a triangle mesh.");
            return model.Triangles;
        }
        if (string.Equals(extension, ".las", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("LAS contains engraving points rather than a triangle mesh.");
        if (string.Equals(extension, ".max", StringComparison.OrdinalIgnoreCase))
        {
            // The using declaration disposes the converted file only after ReadObj has returned,
            // so the parse must stay inside this block.
            using var converted = MaxSceneModelConverter.ConvertToObj(path);
            return ReadObj(converted.Path, sourceLength, progress);
        }
        return ReadObj(path, sourceLength, progress);
    }

    private static List<(Pnt P1, Pnt P2, Pnt P3)> ReadObj(string path, long sourceLength, Action<long, long>? progress)
    {
        // The minimum of 1 keeps the total nonzero for an empty file.
        var total = Math.Max(1L, sourceLength);
        // Only the start and the end are reported; the OBJ import gives no intermediate progress.
        progress?.Invoke(0, total);
        ModelImporterBase importer = new ObjExchanger();
        var result = importer.Import(new ModelImportRequest(path, null, default, null, null));
        if (!result.Success)
            throw new InvalidDataException(string.Join(Environment.NewLine, result.Diagnostics.Select(diagnostic => diagnostic.Message)));
        var output = new List<(Pnt P1, Pnt P2, Pnt P3)>();
        foreach (var body in result.Bodies)
        {
            // Bodies that are not meshes, or have no triangle list, are skipped silently, so the
            // result can be empty.
            if (body.Shape is not MeshShape mesh || mesh.Triangles == null) continue;
            // Comparing against the remaining room avoids adding counts. With 1,500,000 triangles
            // already collected, a 600,000-triangle body exceeds the remaining 500,000 and throws.
            if (mesh.Triangles.Count > MaxTriangles - output.Count)
                throw new InvalidDataException(Tr.T("ReliefImport_MeshTooLarge"));
            output.AddRange(mesh.Triangles);
        }
        progress?.Invoke(total, total);
        return output;
    }
}

public static class ReliefMeshTransform
{
    /// <summary>
    /// Returns false with a null list and a zero factor when the input is empty, the target is not
    /// a positive finite size, or the chosen extent is degenerate.
    /// </summary>
    public static bool TryScaleUniform(IReadOnlyList<(Pnt P1, Pnt P2, Pnt P3)> triangles,
        double targetSizeMm, ReliefModelScaleReference reference,
        out List<(Pnt P1, Pnt P2, Pnt P3)> scaled, out double scaleFactor)
    {
        scaled = null!;
        scaleFactor = 0.0;
        if (triangles == null || triangles.Count == 0 || !double.IsFinite(targetSizeMm) || targetSizeMm <= 1e-6)
            return false;
        // The starting extremes make the first finite point set both the minimum and the maximum
        // on each axis.
        double xmin = double.MaxValue, ymin = double.MaxValue, zmin = double.MaxValue;
        double xmax = double.MinValue, ymax = double.MinValue, zmax = double.MinValue;
        void Include(Pnt point)
        {
            // A non-finite coordinate sets xmin, ymin and zmin to NaN. Comparisons with NaN are false, so they
            // stay NaN, and every size becomes non-finite.
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)) { xmin = ymin = zmin = double.NaN; return; }
            if (point.X < xmin) xmin = point.X; if (point.X > xmax) xmax = point.X;
            if (point.Y < ymin) ymin = point.Y; if (point.Y > ymax) ymax = point.Y;
            if (point.Z < zmin) zmin = point.Z; if (point.Z > zmax) zmax = point.Z;
        }
        foreach (var triangle in triangles) { Include(triangle.P1); Include(triangle.P2); Include(triangle.P3); }
        var sizeX = xmax - xmin; var sizeY = ymax - ymin; var sizeZ = zmax - zmin;
        // An unrecognised reference gives 0, which the next check turns into false.
        var current = reference switch
        {
            ReliefModelScaleReference.Width => sizeX,
            ReliefModelScaleReference.Depth => sizeY,
            ReliefModelScaleReference.Height => sizeZ,
            ReliefModelScaleReference.Maximum => Math.Max(sizeX, Math.Max(sizeY, sizeZ)),
            _ => 0.0
        };
        if (!double.IsFinite(current) || current <= 1e-9) return false;
        var factor = targetSizeMm / current;
        if (!double.IsFinite(factor) || factor <= 1e-9) return false;
        scaleFactor = factor;
        // Scaling keeps the box center fixed. If x spans 0..10 and the target width is 20, the
        // factor is 2 and the center is 5, so 0 maps to -5 and 10 maps to 15.
        var centerX = (xmin + xmax) * 0.5; var centerY = (ymin + ymax) * 0.5; var centerZ = (zmin + zmax) * 0.5;
        Pnt Scale(Pnt point) => new(centerX + ((point.X - centerX) * factor), centerY + ((point.Y - centerY) * factor), centerZ + ((point.Z - centerZ) * factor));
        scaled = new List<(Pnt P1, Pnt P2, Pnt P3)>(triangles.Count);
        foreach (var triangle in triangles) scaled.Add((Scale(triangle.P1), Scale(triangle.P2), Scale(triangle.P3)));
        return true;
    }
}

public sealed class ReliefModelImportResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public Body? Body { get; init; }
    public int TriangleCount { get; init; }
    public int PointCount { get; init; }
    /// <summary>
    /// Any nonzero point count marks the result as a point cloud, whatever TriangleCount holds.
    /// </summary>
    public bool IsPointCloud => PointCount > 0;
        public StlMeshRepairResult? Repair { get; set; }
    public double? CrystalFitScale { get; set; }
    public string? FitSummary { get; set; }
    public string? OpticalFitSummary { get; set; }
    public string ImportSummary
    {
        get
        {
            // Joins only the summaries that are present, one per line, and gives an empty string
            // when none are present.
            return string.Join(Environment.NewLine, new[] { RepairSummary, FitSummary, OpticalFitSummary }.Where(text => !string.IsNullOrEmpty(text)));
        }
    }
    public string? RepairSummary
    {
        get
        {
            if (Repair is null) return null;
            // Returns no text when the repair changed nothing and left no open or non-manifold
            // edges.
            if (!Repair.HasChanges && Repair.RemainingBoundaryEdges <= 0 && Repair.NonManifoldEdges <= 0) return null;
            return string.Format(Tr.T("ReliefImport_RepairSummary"),
                Repair.RemovedFaces, Repair.FilledHoles, Repair.AddedFaces,
                Repair.RemainingBoundaryEdges, Repair.NonManifoldEdges);
        }
    }
}

public sealed class ReliefModelImportProgress
{
    public const int ReadingPercent = 2;
    public int Percent { get; init; }
    public string? Text { get; init; }
}
