using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Bit flags, but the composite members reuse bits. A test such as (f &amp; TextureNormal) != 0
    /// is therefore also true for TextureRGB alone.
    /// </summary>
    public enum Graphic3d_ShaderFlags : int
    {
        /// <summary>Vertex color without lighting</summary>
        VertColor = 1 << 0,
        /// <summary>Texture mapping</summary>
        TextureRGB = 1 << 1,
        /// <summary>Environment mapping. Can be use as without lighting, as with lightning</summary>
        TextureEnv = 1 << 2,
        /// <summary>Bump mapping</summary>
        TextureNormal = 1 << 1 | 1 << 2,
        /// <summary>Point, no texturing</summary>
        PointSimple = 1 << 3,
        /// <summary>Point, with sprite</summary>
        PointSprite = 1 << 4,
        /// <summary>Point, with sprite and alpha</summary>
        PointSpriteA = 1 << 3 | 1 << 4,
        /// <summary>Line stipples</summary>
        StippleLine = 1 << 5,
        /// <summary>Clipping plane support</summary>
        ClipPlanes1 = 1 << 6,
        ClipPlanes2 = 1 << 7,
        /// <summary>
        /// Both clip bits together: 64 | 128 = 192.
        /// </summary>
        ClipPlanesN = 1 << 6 | 1 << 7,
        /// <summary>Chains support</summary>
        ClipChains = 1 << 8,
        /// <summary>Thick triangle edges computed within the same pass (SSBO-s required for building fat edges on low end GPUs)</summary>
        MeshEdges = 1 << 9,
        /// <summary>Alpha test</summary>
        AlphaTest = 1 << 10,
        /// <summary>Write OIT buffers</summary>
        WriteOit = 1 << 11,
        OitDepthPeeling = 1 << 12,
        /// <summary>
        /// Equals 1 &lt;&lt; 13 (8192), one above the top flag bit (4096), so every combination of
        /// the flags is below NB.
        /// </summary>
        NB = 1 << 13,
        /// <summary>
        /// IsPoint equals PointSpriteA (24), HasTextures equals TextureNormal (6), and
        /// NeedsGeomShader equals MeshEdges (512). These are masks over existing bits, not new
        /// bits.
        /// </summary>
        IsPoint = 1 << 3 | 1 << 4,
        HasTextures = 1 << 1 | 1 << 2,
        NeedsGeomShader = 1 << 9,
    }
}
