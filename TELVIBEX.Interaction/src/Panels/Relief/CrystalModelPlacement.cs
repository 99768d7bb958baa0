/*
 * Moves one or more bodies as a group so the center of their combined world bounding box lands at
 * X and Y zero and at half the crystal height. It then reports whether that box fits the crystal
 * less its margin on every side. Bounds come from a mesh's local box pushed through the body
 * transformation, or from an Open CASCADE box around the transformed BRep. A body without bounds,
 * or crystal settings that fail validation, makes the call return false before any body moves.
 */
using TELVIBEX.Occt;
using System;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using System.Collections.Generic;
using static System.Math;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>Result of centering a model in the crystal: its center before and after, its size and whether it fits the usable volume.</summary>
public readonly record struct CrystalModelPlacementResult(
    Pnt PreviousCenter,
    Pnt CrystalCenter,
    double SizeX,
    double SizeY,
    double SizeZ,
    bool FitsUsableVolume)
{ }

/// <summary>Centers bodies in the crystal using their world bounds.</summary>
public static class CrystalModelPlacement
{
    public static bool TryCenter(Body? body, CrystalFitSettings? crystal, out CrystalModelPlacementResult result)
        => TryCenter((IReadOnlyList<Body>)(body == null ? Array.Empty<Body>() : new[] { body }), crystal, out result);

    internal static bool TryCenter(IReadOnlyList<Body> bodies, CrystalFitSettings? crystal, out CrystalModelPlacementResult result)
    {
        result = default;
        if (bodies.Count == 0 || crystal == null) return false;
        try { crystal.Validate(); } catch (ArgumentException) { return false; }

        // before and after hold the minimum and maximum corners of the union of all bodies; every
        // body's bounds are read before any move, so one failure leaves all positions untouched.
        if (!TryGetWorldBounds(bodies[0], out var before0, out var before1))
            return false;
        var before = before0;
        var after = before1;
        for (var i = 1; i < bodies.Count; i++)
        {
            if (!TryGetWorldBounds(bodies[i], out var currentMin, out var currentMax)) return false;
            before = new Pnt(Min(before.X, currentMin.X), Min(before.Y, currentMin.Y), Min(before.Z, currentMin.Z));
            after = new Pnt(Max(after.X, currentMax.X), Max(after.Y, currentMax.Y), Max(after.Z, currentMax.Z));
        }
        var previous = new Pnt((before.X + after.X) * .5, (before.Y + after.Y) * .5, (before.Z + after.Z) * .5);
        var target = new Pnt(0, 0, crystal.SizeZ * .5);
        var translation = new Vec(target.X - previous.X, target.Y - previous.Y, target.Z - previous.Z);
        // The same vector moves every body, keeping their layout relative to each other.
        foreach (var body in bodies) body.Position = body.Position.Translated(translation);

        var sx = after.X - before.X;
        var sy = after.Y - before.Y;
        var sz = after.Z - before.Z;
        // Usable size is the crystal size less a margin at each end, and 1e-6 absorbs rounding:
        // with SizeX 50 and Margin 2 the usable X is 46, and a model 46.0000005 wide still fits.
        var ux = crystal.SizeX - 2 * crystal.Margin;
        var uy = crystal.SizeY - 2 * crystal.Margin;
        var uz = crystal.SizeZ - 2 * crystal.Margin;
        result = new CrystalModelPlacementResult(previous, target, sx, sy, sz,
            sx <= ux + 1e-6 && sy <= uy + 1e-6 && sz <= uz + 1e-6);
        return true;
    }

    /// <summary>Returns transformed world bounds from the existing mesh bounds and transformation path.</summary>
    public static bool TryGetWorldBounds(Body? body, out Pnt min, out Pnt max)
    {
        min = max = Pnt.Origin;
        if (body?.Shape is MeshShape mesh && mesh.TryGetLocalBounds(
            out var lx0, out var lx1, out var ly0, out var ly1, out var lz0, out var lz1))
        {
            var transform = body.GetTransformation();
            var minimumX = double.PositiveInfinity; var minimumY = double.PositiveInfinity; var minimumZ = double.PositiveInfinity;
            var maximumX = double.NegativeInfinity; var maximumY = double.NegativeInfinity; var maximumZ = double.NegativeInfinity;
            // Bits 0, 1 and 2 of i pick the low or high X, Y and Z, giving the eight box corners;
            // the extremes of the transformed corners form an axis-aligned box that still holds a
            // rotated model.
            for (var i = 0; i < 8; i++)
            {
                var point = new Pnt((i & 1) == 0 ? lx0 : lx1, (i & 2) == 0 ? ly0 : ly1, (i & 4) == 0 ? lz0 : lz1).Transformed(transform);
                minimumX = Min(minimumX, point.X); maximumX = Max(maximumX, point.X);
                minimumY = Min(minimumY, point.Y); maximumY = Max(maximumY, point.Y);
                minimumZ = Min(minimumZ, point.Z); maximumZ = Max(maximumZ, point.Z);
            }
            min = new Pnt(minimumX, minimumY, minimumZ); max = new Pnt(maximumX, maximumY, maximumZ);
            return true;
        }
        // Shapes other than meshes, or meshes without local bounds, fall back to the transformed
        // BRep; any exception there counts as no bounds.
        try
        {
            var shape = body?.GetTransformedBRep(); if (shape == null || shape.IsNull()) return false;
            using var box = new Bnd_Box(); BRepBndLib.Add(shape, box); if (box.IsVoid()) return false;
            min = box.CornerMin(); max = box.CornerMax(); return true;
        }
        catch { return false; }
    }
}
