/*
 * Computes the Z range inside a crystal where an imported model can sit for a calibrated optical
 * surface, and shrinks or shifts point or triangle models into that range. The constructor copies
 * the crystal settings and refraction index and derives the range once. Matches compares new
 * settings against that copy. Both Apply overloads measure the model's bounding box, let Compute
 * choose a uniform scale and a new Z center, and rewrite the list in place only when a change is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Occt;
using TELVIBEX.Core.Relief;
using static System.Math;

namespace TELVIBEX.Interaction.Panels.Relief;

sealed class CrystalOpticalImportFit
{
    const double InteriorAllowanceMm = 1e-6;
    readonly bool _crystalAutoFit;
    public CrystalOpticalSurfaceRecord Surface { get; }
    public double RefractionIndex { get; }
    public double SizeX { get; }
    public double SizeY { get; }
    public double SizeZ { get; }
    public double Margin { get; }
    public bool AutoFit { get; }
    public double MinimumWorldZMm { get; }
    public double MaximumWorldZMm { get; }

    public CrystalOpticalImportFit(CrystalOpticalSurfaceRecord surface, CrystalFitSettings crystal, double refractionIndex)
    {
        ArgumentNullException.ThrowIfNull(surface); ArgumentNullException.ThrowIfNull(crystal); crystal.Validate();
        if (!double.IsFinite(refractionIndex) || refractionIndex < 1) throw new ArgumentOutOfRangeException(nameof(refractionIndex));
        Surface = surface; RefractionIndex = refractionIndex; SizeX = crystal.SizeX; SizeY = crystal.SizeY; SizeZ = crystal.SizeZ;
        // AutoFitOpticalHeight overrides AutoFit when set; the crystal's own AutoFit is kept as
        // well so Matches notices a change in either.
        Margin = crystal.Margin; _crystalAutoFit = crystal.AutoFit; AutoFit = crystal.AutoFitOpticalHeight ?? crystal.AutoFit;
        // Calibrated offsets from the surface are multiplied by the refraction index and measured
        // down from the top face at SizeZ. With SizeZ 80, Margin 2, index 1.5, surface 10, minimum
        // 0 and maximum 8, the range is about 65 to 77.
        MinimumWorldZMm = Max(Max(Margin, InteriorAllowanceMm),
            SizeZ + (surface.MinimumCalibratedZMm - surface.SurfaceCalibratedZMm) * refractionIndex + InteriorAllowanceMm);
        MaximumWorldZMm = Min(Min(SizeZ - Margin, SizeZ - InteriorAllowanceMm),
            SizeZ + (surface.MaximumCalibratedZMm - surface.SurfaceCalibratedZMm) * refractionIndex - InteriorAllowanceMm);
    }

    /// <summary>
    /// Exact equality: any change to a size, the margin, either auto-fit flag or the index makes
    /// this false.
    /// </summary>
    public bool Matches(CrystalFitSettings? crystal, double refractionIndex) =>
        crystal is not null && crystal.SizeX == SizeX && crystal.SizeY == SizeY && crystal.SizeZ == SizeZ &&
        crystal.Margin == Margin && crystal.AutoFit == _crystalAutoFit && (crystal.AutoFitOpticalHeight ?? crystal.AutoFit) == AutoFit && RefractionIndex == refractionIndex;

    public CrystalOpticalImportAdjustment Apply(List<(Pnt A, Pnt B, Pnt C)> triangles)
    {
        ArgumentNullException.ThrowIfNull(triangles);
        var before = Bounds(triangles.SelectMany(t => new[] { t.A, t.B, t.C }));
        var result = Compute(before);
        if (result.Changed) for (var i = 0; i < triangles.Count; i++)
        { var t = triangles[i]; triangles[i] = (Transform(t.A, result), Transform(t.B, result), Transform(t.C, result)); }
        return result;
    }

    /// <summary>Applies the same scale/Z translation to an untriangulated point cloud.</summary>
    public CrystalOpticalImportAdjustment Apply(List<Pnt> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var result = Compute(Bounds(points));
        if (result.Changed) for (var i = 0; i < points.Count; i++) points[i] = Transform(points[i], result);
        return result;
    }

    CrystalOpticalImportAdjustment Compute(CrystalSurfaceFocusBox before)
    {
        // An empty list leaves Bounds at its infinite start values.
        if (!before.IsFinite) throw new ArgumentException("Model coordinates must be finite and nonempty.");
        var valid = double.IsFinite(MinimumWorldZMm) && double.IsFinite(MaximumWorldZMm) && MinimumWorldZMm < MaximumWorldZMm;
        var already = valid && before.MinZ >= MinimumWorldZMm && before.MaxZ <= MaximumWorldZMm;
        if (!AutoFit || !valid || already) return new CrystalOpticalImportAdjustment(before, before, 1, valid, already, false);
        var height = before.MaxZ - before.MinZ;
        var allowed = MaximumWorldZMm - MinimumWorldZMm;
        // The scale only ever shrinks; a model with zero height keeps scale 1, and a model 20 high
        // in a 12 mm range gets 0.6.
        var scale = height > 0 ? Min(1, allowed / height) : 1;
        var beforeCenter = (before.MinZ + before.MaxZ) / 2;
        // A shrunk model is centered in the working zone; otherwise it is moved only as far as needed to fit.
        var afterCenter = scale < 1 ? (MinimumWorldZMm + MaximumWorldZMm) / 2 :
            Clamp(beforeCenter, MinimumWorldZMm + height / 2, MaximumWorldZMm - height / 2);
        // X and Y shrink about their own center and are not moved, so the footprint keeps its
        // place while Z uses the same factor.
        var cx = (before.MinX + before.MaxX) / 2; var cy = (before.MinY + before.MaxY) / 2;
        var after = new CrystalSurfaceFocusBox(
            cx + (before.MinX - cx) * scale, cx + (before.MaxX - cx) * scale,
            cy + (before.MinY - cy) * scale, cy + (before.MaxY - cy) * scale,
            afterCenter - height * scale / 2, afterCenter + height * scale / 2);
        return new CrystalOpticalImportAdjustment(before, after, scale, true, true, true);
    }

    static Pnt Transform(Pnt point, CrystalOpticalImportAdjustment result)
    {
        var before = result.Before;
        var cx = (before.MinX + before.MaxX) / 2; var cy = (before.MinY + before.MaxY) / 2; var cz = (before.MinZ + before.MaxZ) / 2;
        var nz = (result.After.MinZ + result.After.MaxZ) / 2;
        // Rebuilds the centers from the stored boxes so each point moves exactly as Compute moved
        // the box.
        return new Pnt(cx + (point.X - cx) * result.Scale, cy + (point.Y - cy) * result.Scale, nz + (point.Z - cz) * result.Scale);
    }

    static CrystalSurfaceFocusBox Bounds(IEnumerable<Pnt> points)
    {
        var minX = double.PositiveInfinity; var minY = minX; var minZ = minX;
        var maxX = double.NegativeInfinity; var maxY = maxX; var maxZ = maxX;
        foreach (var p in points)
        {
            // A single non-finite coordinate rejects the whole model before any point is changed.
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) throw new ArgumentException("Model coordinates must be finite.");
            minX = Min(minX, p.X); maxX = Max(maxX, p.X); minY = Min(minY, p.Y); maxY = Max(maxY, p.Y); minZ = Min(minZ, p.Z); maxZ = Max(maxZ, p.Z);
        }
        return new CrystalSurfaceFocusBox(minX, maxX, minY, maxY, minZ, maxZ);
    }
}
