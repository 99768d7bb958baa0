namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// How artwork is laid onto a 3D target. The four cylinder variants are contiguous (Cylinder
    /// through CylinderZ), which the mapping page relies on; the editor names the same four by
    /// axis direction and side.
    /// </summary>
    public enum SurfaceMappingMode
    {
        /// <summary>No mapping: handled as plain projection.</summary>
        None = -1,
        Projection = 0,
        Wrap,
        Lens,
        Coat,
        TemplateCoat,
        TextureCoordinates,
        FlattenSelected,
        Planar,
        Cylinder,
        CylinderZX,
        CylinderZY,
        CylinderZ,
        CylinderVerticalOuter = Cylinder,
        CylinderVerticalInner = CylinderZX,
        CylinderHorizontalOuter = CylinderZY,
        CylinderHorizontalInner = CylinderZ,
        CylinderHorizontal = CylinderHorizontalOuter,
    }

    /// <summary>Axis a wrap or cylinder mapping runs along; Auto takes it from the target.</summary>
    public enum SurfaceMappingAxis
    {
        Auto = 0,
        X,
        Y,
        Z,
    }
}
