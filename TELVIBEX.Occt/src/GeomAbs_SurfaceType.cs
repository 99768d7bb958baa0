namespace TELVIBEX.Occt
{
    /// <summary>
    /// Plane is 0, so a default value reads as Plane. OffsetSurface is 9 here, while OffsetCurve is
    /// 7 in GeomAbs_CurveType; the two types do not correspond by number.
    /// </summary>
    public enum GeomAbs_SurfaceType : int
    {
        /// <summary>General Plane</summary>
        Plane = 0,
        /// <summary>General Cylinder</summary>
        Cylinder = 1,
        /// <summary>General Cone</summary>
        Cone = 2,
        /// <summary>General Sphere</summary>
        Sphere = 3,
        /// <summary>General Torus</summary>
        Torus = 4,
        /// <summary>Bezier Surface</summary>
        BezierSurface = 5,
        /// <summary>BSpline Surface</summary>
        BSplineSurface = 6,
        /// <summary>Surface of Revolution</summary>
        SurfaceOfRevolution = 7,
        /// <summary>Surface of Extrusion</summary>
        SurfaceOfExtrusion = 8,
        /// <summary>Offset surface</summary>
        OffsetSurface = 9,
        /// <summary>Other surface</summary>
        OtherSurface = 10,           

        // The same values under the kernel's prefixed names, which callers also use.
        GeomAbs_Plane = Plane,
        GeomAbs_Cylinder = Cylinder,
        GeomAbs_Cone = Cone,
        GeomAbs_Sphere = Sphere,
        GeomAbs_Torus = Torus,
        GeomAbs_BezierSurface = BezierSurface,
        GeomAbs_BSplineSurface = BSplineSurface,
        GeomAbs_SurfaceOfRevolution = SurfaceOfRevolution,
        GeomAbs_SurfaceOfExtrusion = SurfaceOfExtrusion,
        GeomAbs_OffsetSurface = OffsetSurface,
        GeomAbs_OtherSurface = OtherSurface,
    }
}
