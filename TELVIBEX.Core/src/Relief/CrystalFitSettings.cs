/*
 * Holds serializable crystal box dimensions and a margin, and fits a model into that box in place.
 * Both Fit overloads first call Validate and then scan every vertex for a finite axis-aligned
 * bounding box. They pick one uniform scale from the tightest axis and rewrite each vertex so the
 * box center lands at X=0, Y=0, Z=SizeZ/2. The caller's list is mutated and the scale is returned.
 * AutoFit and AutoFitOpticalHeight are stored but not read here.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief
{
    /// <summary>Crystal dimensions and margin used to fit a source model.</summary>
    [SerializeType]
    public sealed class CrystalFitSettings
    {
        [SerializeMember] public double SizeX { get; set; }
        [SerializeMember] public double SizeY { get; set; }
        [SerializeMember] public double SizeZ { get; set; }
        /// <summary>
        /// Clearance kept on both sides of every axis, so the usable length on an axis is its size
        /// minus twice this value.
        /// </summary>
        [SerializeMember] public double Margin { get; set; } = 2.0;
        [SerializeMember] public bool AutoFit { get; set; } = true;

        /// <summary>
        /// Nullable, so a document can leave this unset as distinct from false.
        /// </summary>
        [SerializeMember] public bool? AutoFitOpticalHeight { get; set; }

        public void Validate()
        {
            // Rejects NaN or infinite values, a negative margin, and any size with no room left
            // after both margins; SizeX=4 with Margin=2 fails because 4 <= 4.
            if (!double.IsFinite(SizeX) || !double.IsFinite(SizeY) || !double.IsFinite(SizeZ)
                || !double.IsFinite(Margin) || Margin < 0 ||
                SizeX <= 2 * Margin || SizeY <= 2 * Margin || SizeZ <= 2 * Margin)
                throw new ArgumentException(Tr.T("CrystalFit_InvalidDimensions"));
        }

        /// <summary>
        /// Uniformly scales and centers a source point cloud into the crystal box.
        /// </summary>
        public double Fit(List<Pnt> points)
        {
            Validate();
            if (points == null || points.Count == 0)
                throw new ArgumentException(Tr.T("CrystalFit_InvalidModel"));

            // Extremes start at opposite infinities so the first point sets both min and max.
            double xmin = double.PositiveInfinity, ymin = xmin, zmin = xmin;
            double xmax = double.NegativeInfinity, ymax = xmax, zmax = xmax;
            foreach (Pnt p in points)
            {
                // A non-finite coordinate aborts before any point changes, because rewriting
                // happens in a later loop.
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                    throw new ArgumentException(Tr.T("CrystalFit_InvalidModel"));
                xmin = Math.Min(xmin, p.X); xmax = Math.Max(xmax, p.X);
                ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
                zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z);
            }
            double dx = xmax - xmin, dy = ymax - ymin, dz = zmax - zmin;
            // A zero span on an axis yields infinity, so that axis never wins the Min below.
            double Ratio(double crystal, double span) =>
                span > 0 ? (crystal - 2 * Margin) / span : double.PositiveInfinity;
            // The smallest ratio makes the model fit on every axis. Sizes 50x50x80, margin 2 and
            // spans 10x20x5 give 4.6, 2.3 and 15.2, so scale is 2.3.
            double scale = Math.Min(Ratio(SizeX, dx), Math.Min(Ratio(SizeY, dy), Ratio(SizeZ, dz)));
            // Infinite only when all spans are zero, that is when every point coincides.
            if (!double.IsFinite(scale) || scale <= 0)
                throw new ArgumentException(Tr.T("CrystalFit_InvalidModel"));
            double cx = xmin + dx * 0.5, cy = ymin + dy * 0.5, cz = zmin + dz * 0.5;
            for (int i = 0; i < points.Count; ++i)
            {
                Pnt p = points[i];
                // When Z limits the scale, Z then runs from exactly Margin to SizeZ-Margin;
                // otherwise it is centered on SizeZ/2.
                points[i] = new Pnt((p.X - cx) * scale, (p.Y - cy) * scale,
                    (p.Z - cz) * scale + SizeZ * 0.5);
            }
            return scale;
        }

        /// <summary>Uniformly scales and centers a triangle mesh into the crystal box.</summary>
        public double Fit(List<(Pnt P1, Pnt P2, Pnt P3)> triangles)
        {
            Validate();
            // An empty list reports a missing-triangles error rather than the generic
            // invalid-model message.
            if (triangles == null || triangles.Count == 0)
                throw new ArgumentException(Tr.T("ReliefImport_Error_StlNoTriangles"));

            double xmin = double.PositiveInfinity, ymin = xmin, zmin = xmin;
            double xmax = double.NegativeInfinity, ymax = xmax, zmax = xmax;
            // Captures and updates the six extremes, so a shared vertex is simply visited once per
            // triangle that uses it.
            void Include(Pnt p)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                    throw new ArgumentException(Tr.T("CrystalFit_InvalidModel"));
                xmin = Math.Min(xmin, p.X); xmax = Math.Max(xmax, p.X);
                ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
                zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z);
            }
            foreach ((Pnt a, Pnt b, Pnt c) in triangles) { Include(a); Include(b); Include(c); }
            double dx = xmax - xmin, dy = ymax - ymin, dz = zmax - zmin;
            double Ratio(double crystal, double span) =>
                span > 0 ? (crystal - 2 * Margin) / span : double.PositiveInfinity;
            double scale = Math.Min(Ratio(SizeX, dx), Math.Min(Ratio(SizeY, dy), Ratio(SizeZ, dz)));
            if (!double.IsFinite(scale) || scale <= 0)
                throw new ArgumentException(Tr.T("CrystalFit_InvalidModel"));
            double cx = xmin + dx * 0.5, cy = ymin + dy * 0.5, cz = zmin + dz * 0.5;
            // Same mapping as the point overload, applied to all three vertices so winding order
            // is kept.
            Pnt Transform(Pnt p) => new Pnt(
                (p.X - cx) * scale, (p.Y - cy) * scale, (p.Z - cz) * scale + SizeZ * 0.5);
            for (int i = 0; i < triangles.Count; ++i)
            {
                (Pnt a, Pnt b, Pnt c) = triangles[i];
                // Tuples are values, so the whole triangle is replaced.
                triangles[i] = (Transform(a), Transform(b), Transform(c));
            }
            return scale;
        }
    }
}
